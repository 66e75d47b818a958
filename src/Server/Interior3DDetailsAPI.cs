/*
 * Submits interior 3D detail render jobs and polls their status until each job ends. Predictions
 * adds the user token and a wildcard upload policy, logs the outgoing fields and posts the form.
 * Query posts the job id; for the starting and processing statuses it sleeps three seconds inside
 * a guarded delegate and calls itself again. Progress goes out through SendStatus broadcasts, and
 * a shared queryCount caps polling at 120 calls until ResetQueryCount clears it. There is no
 * cancellation, so a chain runs until a terminal status, an empty reply or the limit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using AIDesktopTools.Utils;
using AIDesktopTools.Extends;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using System.Diagnostics;

namespace AIDesktopTools.Server
{
    public class Interior3DDetailsAPI
    {
        private const string API_BASE = "https://obnorex.example/api/winbflabs";
        private HttpUtils httpUtils;

        /// <summary>
        /// Shared by every Query chain on this instance and never reset by Query itself.
        /// </summary>
        private int queryCount = 0;
        /// <summary>
        /// 120 polls with a 3-second sleep between them comes to about six minutes plus request
        /// time.
        /// </summary>
        private const int MAX_QUERY_TIMES = 120;

        public Interior3DDetailsAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Only zeroes the counter, so a chain that is already running keeps polling.
        /// </summary>
        public void ResetQueryCount()
        {
            queryCount = 0;
        }

        public const string MODE_FLUX_10 = "flux_1.0";
        public const string MODE_FLUX_20 = "flux_2.0";

        /// <summary>
        /// Maps a render mode name to a flux mode. Null, empty and any unknown name give flux_2.0;
        /// only interior1.0 in any letter case, e.g. "Interior1.0", gives flux_1.0.
        /// </summary>
        public static string ConvertRenderModeToFluxMode(string renderMode)
        {
            if (string.IsNullOrEmpty(renderMode))
                return MODE_FLUX_20;
            
            switch (renderMode.ToLower())
            {
                case "interior1.0":
                    return MODE_FLUX_10;
                case "interior2.0":
                default:
                    return MODE_FLUX_20;
            }
        }

        /// <summary>
        /// form_data gains the token and policy keys in place. The policy map has a single "*"
        /// entry rather than one entry per field.
        /// </summary>
        public void Predictions(Dictionary<string, Object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "*", ImageUploadPolicies.Render1204 }
            };
            
            // This block only logs the request, skipping the token and policy entries.
            System.Diagnostics.Trace.WriteLine("=== Interior3DDetails predictions 请求数据 ===");
            foreach (var kvp in form_data)
            {
                if (kvp.Key == "token" || kvp.Key == "_IMAGE_POLICIES_")
                    continue;
                    
                // A _FILE_ value that is a Dictionary<string, object> is logged as one line per
                // file with its name, existence and size. A null path logs as "null" with size 0.
                // A _FILE_ value of any other type falls through to the plain line below.
                if (kvp.Key == "_FILE_")
                {
                    var fileDict = kvp.Value as Dictionary<string, object>;
                    if (fileDict != null)
                    {
                        System.Diagnostics.Trace.WriteLine($"  {kvp.Key} (文件字典):");
                        foreach (var fileKvp in fileDict)
                        {
                            string filePath = fileKvp.Value?.ToString() ?? "null";
                            bool exists = System.IO.File.Exists(filePath);
                            long fileSize = exists ? new System.IO.FileInfo(filePath).Length : 0;
                            System.Diagnostics.Trace.WriteLine($"    - {fileKvp.Key}: {System.IO.Path.GetFileName(filePath)} (存在={exists}, 大小={fileSize} bytes)");
                        }
                        continue;
                    }
                }
                
                System.Diagnostics.Trace.WriteLine($"  {kvp.Key}: {kvp.Value}");
            }
            System.Diagnostics.Trace.WriteLine("==============================================");
            
            httpUtils.PostForm("/predictions", form_data, (resp) =>
            {
                System.Diagnostics.Trace.WriteLine("Interior3DDetails predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// Runs one poll: it counts the call, posts the id and handles the reply in the callback.
        /// Later polls call Query again from the delegate given to ThreadUtils.StartGuarded after a
        /// 3-second sleep.
        /// </summary>
        public void Query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            queryCount++;
            // The 121st call returns the timeout error on the main thread without sending a
            // request.
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine("❌ Interior3DDetails query: 查询超时，已达到最大查询次数");
                SendStatus("任务出现异常，积分已经退还");
                ResponseData timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务出现异常，积分已经退还";
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            Dictionary<string, string> query_data = new Dictionary<string, string>
            {
                { "id", id }
            };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                query_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post("/query", query_data, (ResponseData responseData) =>
            {
                Trace.WriteLine("Interior3DDetails query 响应: " + responseData.RawData);

                // An empty body is a terminal error and is returned to the caller on the main
                // thread.
                if (responseData.RawData == null || responseData.RawData.Length == 0)
                {
                    Trace.WriteLine("❌ Interior3DDetails query: 服务器无响应");
                    SendStatus("任务出现异常，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务出现异常，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }

                // The predicate flags every status except succeeded. When IsError returns false,
                // the response goes straight to the caller unchanged and on the callback thread,
                // and the status checks below are skipped.
                if (!responseData.IsError(resp =>
                {
                    return !resp.GetString("msg.status").Equals("succeeded");
                }))
                {
                    responseEvent?.Invoke(responseData);
                    return;
                }

                string status = responseData.GetString("msg.status");
                // A blank status is treated as processing and polled again.
                if (status.Length == 0) status = "processing";

                // starting and processing both sleep 3 s inside the guarded delegate and then poll
                // again. The return stops the final callback at the end from also running.
                if (status.Equals("starting"))
                {
                    SendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        Query(id, responseEvent);
                    }, "Interior3DDetails");
                    return;
                }
                else if (status.Equals("processing"))
                {
                    SendStatus("3D渲染生成中，请稍后...");
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        Query(id, responseEvent);
                    }, "Interior3DDetails");
                    return;
                }
                else if (status.Equals("failed"))
                {
                    // ErrorInfo takes the server's msg.error, or the fixed text when that is
                    // empty. The message box always shows the fixed text.
                    SendStatus("任务出现异常，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg.error");
                    responseData.ErrorInfo = responseData.ErrorInfo.Length == 0 ? "任务出现异常，积分已经退还" : responseData.ErrorInfo;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    });
                }
                else if (status.Equals("canceled"))
                {
                    SendStatus("任务已取消，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务已取消，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务已取消，积分已经退还");
                    });
                }

                // failed, canceled and any unrecognised status reach this point. The callback runs
                // here directly, not through RunOnMain, and an unknown status is not polled again.
                responseEvent?.Invoke(responseData);
            });
        }

        public void SendStatus(string msg)
        {
            GeningStatusData broadcast_data = new GeningStatusData();
            broadcast_data.api_name = "Interior3DDetailsAPI";
            broadcast_data.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = broadcast_data
            });
        }

        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
