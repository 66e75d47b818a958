/*
 * Wraps one mesh-generation endpoint. An image upload starts a job, and a status query and a
 * cancel call manage it. download then pulls the result files to disk. Every call goes through the
 * one HttpUtils bound to API_BASE and answers through callbacks, not return values. download runs
 * on a guarded background thread and fetches the output URLs one at a time, polling a flag that
 * the download callback clears. It then hands a JObject of local paths to the caller on the WPF
 * dispatcher thread.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class ReplicateMeshAPI : APIBase
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://render-service.example/api/replicatemesh";
        public ReplicateMeshAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Uploads img_file as the multipart field "img" under the ThreeD upload policy. When
        /// responseEvent is null, the reply is ignored entirely, including the error box and the
        /// abort broadcast.
        /// </summary>
        public void predictions(string img_file, ResponseEvent responseEvent)
        {
            httpUtils.UploadFile("/predictions", "img", img_file, (ResponseData responseData) =>
            {
                if (responseEvent != null)
                {
                    // An answer whose JSON field "code" equals 0 is an error, as in Tripo3dAPI;
                    // the Runpod-style APIs take any code but 1 as an error.
                    if (!responseData.IsError((ResponseData resp2) =>
                    {
                        return resp2.GetInt("code") == 0;
                    }))
                    {
                        responseEvent.Invoke(GetMsgData(responseData));
                    }
                    else
                    {
                        // In the error branch, the error flags are set on the response and a
                        // generation-abort notice tagged "ReplicateMeshAPI" goes out. The server's
                        // "msg" is then shown to the user, and responseEvent is not invoked.
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg");
                        MsgBroadcaster.GeningAbortEvent("ReplicateMeshAPI");
                        MessageBoxUtils.Error(responseData.GetErrorInfo());
                    }
                }
            },null, ImageUploadPolicies.ThreeD);
        }

        /// <summary>
        /// A "status" of 0 is an error; on failure the error fields are set but responseEvent is
        /// never invoked, so a caller waiting on it gets no reply.
        /// </summary>
        public void query(string id, ResponseEvent responseEvent = null)
        {
            var form = new Dictionary<string, string> { { "id", id } };
            httpUtils.Post("/query", form, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) =>
                {
                    return resp2.GetInt("status") == 0;
                }))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                }
                else
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                }
            });
        }

        /// <summary>
        /// Sends the given url as the form field "url". The raw response reaches responseEvent
        /// without any error check.
        /// </summary>
        public void cancelTask(string url, ResponseEvent responseEvent = null)
        {
            var form = new Dictionary<string, string> { { "url", url } };
            httpUtils.Post("/cancel_task", form, (ResponseData responseData) =>
            {
                responseEvent?.Invoke(responseData);
            });
        }

        /// <summary>
        /// save_path is joined to each URL's file name by plain concatenation, so it must end with
        /// a path separator. An entry's position in outputs decides its result key: 0 is thumb, 1
        /// is mp4, 2 is obj and 3 is mtl. Later entries download but get no key.
        /// </summary>
        public void download(JArray outputs, string save_path, Action<JObject> action = null)
        {
            ThreadUtils.StartGuarded(() =>
            {
                JObject ret = new JObject();
                if (outputs == null || outputs.Count == 0)
                {
                    action?.Invoke(ret);
                    return;
                }
                int num = outputs.Count;
                int idx = 0;
                // The loop and the download callback share isDownloading. The loop starts a new
                // file only after the callback has stored its result and cleared the flag. So at
                // most one download runs at a time, and idx still names the file being fetched
                // when the callback reads it.
                bool isDownloading = false;
                DateTime downloadStart = DateTime.Now;
                while (num > 0)
                {
                    // The whole batch has a limit of 1200 s. On timeout the loop stops, and
                    // whatever keys were filled so far are returned.
                    if ((DateTime.Now - downloadStart).TotalSeconds > 1200)
                    {
                        System.Diagnostics.Trace.WriteLine("[ReplicateMesh-download] 下载总超时(1200s),放弃剩余并回调部分结果");
                        break;
                    }
                    if (!isDownloading)
                    {
                        isDownloading = true;
                        string url = outputs[idx].ToString();
                        // Empty entries are skipped and counted as done, so their key stays absent
                        // from ret.
                        if (url == null || url.Length == 0)
                        {
                            idx++;
                            num--;
                            isDownloading = false;
                            continue;
                        }
                        string _save_path = save_path + Path.GetFileName(url);
                        httpUtils.DownloadFile(url, _save_path, (resp) =>
                        {
                            bool hasError = resp.IsError();
                            if (idx == 0)
                            {
                                ret["thumb"] = hasError ? "error" : _save_path;
                            }
                            if (idx == 1)
                            {
                                ret["mp4"] = hasError ? "error" : _save_path;
                            }
                            if (idx == 2)
                            {
                                ret["obj"] = hasError ? "error" : _save_path;
                            }
                            if (idx == 3)
                            {
                                ret["mtl"] = hasError ? "error" : _save_path;
                            }
                            idx++;
                            num--;
                            isDownloading = false;
                        });
                    }
                    Thread.Sleep(500);
                }
                // The thumbnail is renamed after the obj file. For example, thumb out\a.png with
                // obj out\model.obj becomes out\model.obj.png. If a key is missing or the move
                // throws, the exception is only traced and action still receives ret.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var ss = ret["thumb"].ToString();
                        var vv = Path.GetFileName(ret["obj"].ToString());
                        var ext = Path.GetExtension(ss);
                        var nss = Path.GetDirectoryName(ss) + "\\" + vv + ext;
                        File.Move(ss, nss);
                        ret["thumb"] = nss;
                        
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.Message);
                    }
                    action?.Invoke(ret);
                });
            },"ReplicateMesh-download");
        }
    }
}
