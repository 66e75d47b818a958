using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Client for the user's own SD web UI (its /sdapi/v1 API, at the SDWebUIAddress setting). The
    /// first txt2Img for a data_id starts the job; once query_txt2Img answers "ready", txt2Img for
    /// that data_id hands back the image. Callbacks run on the thread that made this client (in the
    /// program, the UI thread), though the window render calls it from its worker thread.
    /// </summary>
    public class SDWebUIAPI
    {
        private static int lastDataId = 0;
        private readonly HttpUtils httpUtils;
        private readonly Dictionary<int, ResponseData> results = new Dictionary<int, ResponseData>();
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public SDWebUIAPI(MainWindow mainWindow) : this()
        {
        }

        /// <summary>
        /// The client needs nothing of the main window: the web UI's address comes from the settings.
        /// </summary>
        public SDWebUIAPI()
        {
            httpUtils = new HttpUtils(Config.get().SDWebUIAddress);
        }

        /// <summary>
        /// conf holds the panel's txt2img fields; with the capture, it goes to ControlNet under
        /// conf's module and model.
        /// </summary>
        public SDWebUIAPIData buildTxt2ImgData(Dictionary<string, string> conf, bool withCapture)
        {
            JObject payload = new JObject();
            foreach (var item in conf)
            {
                if (item.Key != "param_mode" && item.Key != "module" && item.Key != "model")
                {
                    payload[item.Key] = item.Value;
                }
            }
            string capture = Config.get().CropTmpImgFilePath;
            if (withCapture && File.Exists(capture))
            {
                JObject unit = new JObject
                {
                    ["input_image"] = Convert.ToBase64String(File.ReadAllBytes(capture)),
                    ["module"] = conf["module"],
                    ["model"] = conf["model"]
                };
                payload["alwayson_scripts"] = new JObject { ["controlnet"] = new JObject { ["args"] = new JArray(unit) } };
            }
            return new SDWebUIAPIData { api_name = "txt2img", data = payload.ToString(), data_id = Interlocked.Increment(ref lastDataId) };
        }

        public void txt2Img(SDWebUIAPIData data, Action<SDWebUIAPIData> callback)
        {
            ResponseData done;
            lock (results)
            {
                if (results.TryGetValue(data.data_id, out done) && done != null)
                {
                    results.Remove(data.data_id);
                }
                else
                {
                    results[data.data_id] = null;
                }
            }
            SDWebUIAPIData reply = new SDWebUIAPIData { data_id = data.data_id };
            if (done == null)
            {
                httpUtils.PostJson("/sdapi/v1/txt2img", JObject.Parse(data.data), resp =>
                {
                    lock (results)
                    {
                        results[data.data_id] = resp;
                    }
                });
                OnMain(() => callback(reply));
                return;
            }
            string image = done.isError ? null : done.GetString("images.0");
            reply.SetError(string.IsNullOrEmpty(image));
            if (!reply.IsError())
            {
                reply.setModelMsgData(new ModelMsgData
                {
                    ModelName = "SDWebUI",
                    MsgType = ModelMsgData.MsgType_ShowImage,
                    Msg = new MemoryStream(Convert.FromBase64String(image))
                });
            }
            OnMain(() => callback(reply));
        }

        /// <summary>
        /// data is the web UI's progress JSON, with "progress" from 0 to 1.
        /// </summary>
        public void get_progress(Action<SDWebUIAPIData> callback, string dataId)
        {
            Reply("/sdapi/v1/progress", null, callback);
        }

        /// <summary>
        /// data is "ready" once the job's answer has come back, else "running".
        /// </summary>
        public void query_txt2Img(int dataId, Action<SDWebUIAPIData> callback)
        {
            bool ready;
            lock (results)
            {
                ready = results.TryGetValue(dataId, out ResponseData done) && done != null;
            }
            SDWebUIAPIData reply = new SDWebUIAPIData { data_id = dataId, data = ready ? "ready" : "running" };
            OnMain(() => callback(reply));
        }

        public void interrupt(Action<SDWebUIAPIData> callback)
        {
            Reply("/sdapi/v1/interrupt", new JObject(), callback);
        }

        private void Reply(string path, JObject body, Action<SDWebUIAPIData> callback)
        {
            HttpUtils.ResponseEvent handle = resp =>
            {
                SDWebUIAPIData reply = new SDWebUIAPIData { data = resp.RawData ?? "" };
                reply.SetError(resp.isError);
                OnMain(() => callback(reply));
            };
            if (body == null)
            {
                httpUtils.Get(path, handle);
            }
            else
            {
                httpUtils.PostJson(path, body, handle);
            }
        }

        private void OnMain(Action action)
        {
            if (context != null)
            {
                context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }
    }
}
