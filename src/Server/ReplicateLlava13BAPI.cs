/*
 * Uploads an image to a remote prediction endpoint to get a text prompt that describes it, then
 * polls for the result. predictions starts the job. query polls by id, calling itself again every
 * second while the status is "starting", and sends progress text through the message broadcaster.
 * Callbacks are handed to the main thread. getOutput joins the returned text pieces into one
 * string.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using AIDesktopTools.Interfaces;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Extends;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AIDesktopTools.Server
{
    //用于生成图片提示词的
    public class ReplicateLlava13BAPI
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://api.example/api/winimage2prompt";

        public ReplicateLlava13BAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// The upload is sent under the "img" field. When ignoreToken is true it passes
        /// string.Empty in the token slot, otherwise null. The raw response is traced before the
        /// callback runs.
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent, bool ignoreToken = false)
        {
            httpUtils.UploadFile("/predictions", "img", img_file, responseData =>
            {
                System.Diagnostics.Trace.WriteLine(responseData.RawData);
                if(responseEvent != null)
                    responseEvent.Invoke(responseData);

            }, ignoreToken ? string.Empty : null, ImageUploadPolicies.Analysis);
        }



        /// <summary>
        /// Joins every element of msg.output with no separator, so ["a ", "cat"] gives "a cat". A
        /// missing or empty array gives an empty string.
        /// </summary>
        public string getOutput(ResponseData resp)
        {
            string rstText = "";
            var output = resp.GetArray("msg.output");
            if(output != null)
            {
                if (output.Count > 0)
                {
                    for (var i = 0; i < output.Count; ++i)
                    {
                        rstText += output[i].ToString();
                    }
                }
            }
            
            return rstText;
        }

        /// <summary>
        /// Runs on a pool thread. Any status other than "succeeded" takes the first branch.
        /// "starting" waits 1 s, queries again and reports a queue message without calling back.
        /// "processing" sends a status message, then calls back. "failed" and "canceled" set
        /// isError before the callback.
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Task.Run(() =>
            {
                var param = new Dictionary<string, string>
                {
                    { "id", id }
                };
                httpUtils.Post("/query", param, (responseData) =>
                {
                    if (responseData.IsError(delegate (ResponseData resp2)
                    {
                        return !resp2.GetString("msg.status").Equals("succeeded");
                    }))
                    {
                        string status = responseData.GetString("msg.status");
                        if (status.Equals("starting"))
                        {
                            System.Threading.Thread.Sleep(1000);
                            query(id, responseEvent);
                            sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                            return;
                        }
                        else if (status.Equals("processing"))
                        {
                            sendStatus("生成中，请稍后...");
                        }
                        else if(status.Equals("failed"))
                        {
                            sendStatus("生成失败，请稍后重试");
                            responseData.isError = true;
                            responseData.ErrorInfo = responseData.GetString("msg.error");
                        }
                        else if(status.Equals("canceled"))
                        {
                            sendStatus("任务已经取消了");
                            responseData.isError = true;
                            responseData.ErrorInfo = "任务已经取消了";
                        }
                        // This branch invokes the callback on the main thread, as success does.
                        SysUtils.RunOnMain(() =>
                        {
                            responseEvent?.Invoke(responseData);
                        });
                    }
                    else
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            responseEvent?.Invoke(responseData);
                        });
                    }

                }, null);
            });
        }

        public void GetStream(string stream_url)
        {
            HttpStreamTagData dat = new HttpStreamTagData();
            dat.Name = "ReplicateLlava13BAPI";
            // The stream is treated as finished when this marker line arrives.
            dat.EndFlag = "event: done";//结束
            httpUtils.GetStream(stream_url, dat, null);
        }

        /// <summary>
        /// Wraps the text in a status item tagged with this API's name and broadcasts it as an
        /// UpdateGeningStatus action.
        /// </summary>
        public void sendStatus(string msg)
        {
            GeningStatusData status_data = new GeningStatusData();
            status_data.api_name = "ReplicateLlava13BAPI";
            status_data.status = msg;
            MsgBroadcastData bc = new MsgBroadcastData();
            bc.Action = MsgBroadcastAction.UpdateGeningStatus;
            bc.ObjectData = status_data;
            MsgBroadcaster.UpdateGeningStatus(bc);
        }
    }
}
