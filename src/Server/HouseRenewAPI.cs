/*
 * Sends house-renew render jobs to a remote service and polls each job until it ends. predictions
 * posts the form with the user token and per-field image upload policies. query takes a job id,
 * cancels any earlier poll and starts a new chain under a fresh cancellation token. Each poll runs
 * on a pool thread, reports progress through sendStatus broadcasts, and reschedules itself through
 * scheduleNextQuery until a terminal status, the poll limit, an empty reply or an exception ends
 * it. ExtractGeneratedImageUrl pulls the result image address from a response so downloadImg can
 * fetch it.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Server
{
    public class HouseRenewAPI : APIBase
    {
        private const string API_BASE = "https://obnorex.example/api/winhouserenew";
        /// <summary>
        /// Built once with the service base address, and every request path below is relative to
        /// it.
        /// </summary>
        private HttpUtils httpUtils;

        /// <summary>
        /// Counts polls across query calls. query does not reset it; only resetQueryCount does, so
        /// a new job inherits the previous count unless resetQueryCount runs first.
        /// </summary>
        private int queryCount = 0;
        /// <summary>
        /// Allows at most 120 polls. With the 1 to 2 second waits below, that is roughly two to
        /// four minutes of polling plus request time.
        /// </summary>
        private const int MAX_QUERY_TIMES = 120;
        /// <summary>
        /// Token source of the poll chain now running. query replaces it and CancelQuery cancels
        /// it, both while holding queryLock.
        /// </summary>
        private CancellationTokenSource queryCts;
        private readonly object queryLock = new object();

        public HouseRenewAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Zeroes the poll counter and stops the current poll chain, so the next query starts with
        /// the full budget of 120 polls.
        /// </summary>
        public void resetQueryCount()
        {
            queryCount = 0;
            CancelQuery();
        }

        /// <summary>
        /// Only cancels: the source is neither disposed nor cleared, and a later query replaces it.
        /// Calling this with no chain running, or twice, does nothing.
        /// </summary>
        public void CancelQuery()
        {
            lock (queryLock)
            {
                if (queryCts != null && !queryCts.IsCancellationRequested)
                {
                    queryCts.Cancel();
                }
            }
        }

        /// <summary>
        /// form_data is changed in place, so the caller's dictionary gains the token (when the user
        /// has one) and the _IMAGE_POLICIES_ entry. The reply is logged and passed on unchanged,
        /// and no polling starts here.
        /// </summary>
        public void predictions(Dictionary<string, Object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            // Maps each image form field to its own upload policy, so input_image and ref_image
            // get different policies.
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.RenderJpeg2048 },
                { "ref_image", ImageUploadPolicies.EditJpeg1024 }
            };

            httpUtils.PostForm("/predictions", form_data, (resp) =>
            {
                Trace.WriteLine("HouseRenew predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// Cancelling before creating the new source makes a chain polling an earlier id stop at
        /// its next token check instead of also calling back.
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            CancelQuery();
            CancellationToken token;
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
                token = queryCts.Token;
            }
            queryInternal(id, responseEvent, token);
        }

        /// <summary>
        /// Runs one poll step. The token is checked before counting, again on the pool thread,
        /// again in the response callback, and during the wait, so a cancelled chain stops at
        /// whichever check comes next.
        /// </summary>
        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;

            // The limit check comes before the request. With MAX_QUERY_TIMES at 120, the 121st
            // call ends the chain: it builds a new error response, shows it in a message box and
            // passes it to the callback on the main thread.
            queryCount++;
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine("❌ HouseRenew query: 查询超时，已达到最大查询次数");
                sendStatus("任务出现异常，积分已经退还");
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

            // The request is started from a pool thread, so query returns to its caller at once.
            Task.Run(() =>
            {
                if (token.IsCancellationRequested) return;
                // An exception thrown in this block becomes the same error response as the
                // timeout, delivered on the main thread.
                try
                {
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
                        if (token.IsCancellationRequested) return;

                        Trace.WriteLine("HouseRenew query 响应: " + responseData.RawData);

                        // An empty body ends the chain. The same response object is marked as an
                        // error and handed back to the caller.
                        if (responseData.RawData == null || responseData.RawData.Length == 0)
                        {
                            Trace.WriteLine("❌ HouseRenew query: 服务器无响应");
                            sendStatus("任务出现异常，积分已经退还");
                            responseData.isError = true;
                            responseData.ErrorInfo = "任务出现异常，积分已经退还";
                            SysUtils.RunOnMain(() =>
                            {
                                MessageBoxUtils.Error("任务出现异常，积分已经退还");
                                responseEvent?.Invoke(responseData);
                            });
                            return;
                        }

                        string status = responseData.GetString("msg.status");
                        // A missing status counts as processing, so polling continues instead of
                        // stopping.
                        if (string.IsNullOrEmpty(status)) status = "processing";

                        int code = responseData.GetInt("msg.code");
                        string error = responseData.GetString("msg.error");

                        Trace.WriteLine($"HouseRenew query: status={status}, code={code}, error={error}");

                        // The terminal statuses (succeeded, failed, canceled) call back on the
                        // main thread and schedule nothing. starting waits 1 s before the next
                        // poll; processing and any unknown status wait 2 s.
                        if (status.Equals("succeeded"))
                        {
                            sendStatus("生成完成");
                            SysUtils.RunOnMain(() => responseEvent?.Invoke(GetMsgData(responseData)));
                        }
                        else if (status.Equals("starting"))
                        {
                            sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                            scheduleNextQuery(id, responseEvent, token, 1000);
                        }
                        else if (status.Equals("processing"))
                        {
                            sendStatus("生成中，请稍后...");
                            scheduleNextQuery(id, responseEvent, token, 2000);
                        }
                        else if (status.Equals("failed"))
                        {
                            sendStatus("任务出现异常，积分已经退还");
                            responseData.isError = true;
                            // The server's error text is preferred, and the fixed message is only
                            // a fallback. The message box shows the same ErrorInfo.
                            responseData.ErrorInfo = !string.IsNullOrEmpty(error) ? error : "任务出现异常，积分已经退还";
                            SysUtils.RunOnMain(() =>
                            {
                                MessageBoxUtils.Error(responseData.ErrorInfo);
                                responseEvent?.Invoke(GetMsgData(responseData));
                            });
                        }
                        else if (status.Equals("canceled"))
                        {
                            sendStatus("任务已取消，积分已经退还");
                            responseData.isError = true;
                            responseData.ErrorInfo = "任务已取消，积分已经退还";
                            SysUtils.RunOnMain(() =>
                            {
                                MessageBoxUtils.Error("任务已取消，积分已经退还");
                                responseEvent?.Invoke(GetMsgData(responseData));
                            });
                        }
                        else
                        {
                            // An unrecognised status keeps polling, so it still counts toward the
                            // 120-poll limit.
                            sendStatus("处理中...");
                            scheduleNextQuery(id, responseEvent, token, 2000);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("❌ HouseRenew query 异常: " + ex.Message);
                    sendStatus("任务出现异常，积分已经退还");
                    ResponseData errorResp = new ResponseData();
                    errorResp.isError = true;
                    errorResp.ErrorInfo = "任务出现异常，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                        responseEvent?.Invoke(errorResp);
                    });
                }
            });
        }

        /// <summary>
        /// Waits delayMs on the same token. If the token is cancelled during the wait, the delay
        /// task is cancelled and the continuation returns without polling. TaskScheduler.Default
        /// runs the next poll on the thread pool.
        /// </summary>
        private void scheduleNextQuery(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token, int delayMs)
        {
            Task.Delay(delayMs, token).ContinueWith(t =>
            {
                if (t.IsCanceled) return;
                queryInternal(id, responseEvent, token);
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Broadcasts a progress text tagged with the api name HouseRenewAPI. It is called from
        /// pool threads as well as from the main thread.
        /// </summary>
        public void sendStatus(string msg)
        {
            GeningStatusData broadcast_data = new GeningStatusData();
            broadcast_data.api_name = "HouseRenewAPI";
            broadcast_data.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = broadcast_data
            });
        }

        /// <summary>
        /// Passes straight through to HttpUtils.DownloadFile without checking the url.
        /// </summary>
        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        /// <summary>
        /// Checks a fixed list of response paths for the result image and returns the first match.
        /// It returns an empty string for a null response or when nothing matches.
        /// </summary>
        public static string ExtractGeneratedImageUrl(ResponseData resp)
        {
            if (resp == null) return "";

            string[] arrayKeys = { "output.images", "msg.output.images", "images", "msg.images" };
            foreach (string key in arrayKeys)
            {
                JArray arr = resp.GetArray(key);
                if (arr == null || arr.Count == 0)
                    continue;

                if (arr[0] is JObject obj)
                {
                    string url = obj["image"]?.ToString();
                    if (string.IsNullOrWhiteSpace(url))
                        url = obj["url"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(url))
                        return url;
                }
                else
                {
                    string url = arr[0]?.ToString();
                    if (!string.IsNullOrWhiteSpace(url))
                        return url;
                }
            }

            string[] stringKeys = {
                "output.image",
                "output.url",
                "msg.output.image",
                "msg.output.url",
                "output",
                "msg.output",
                "oss_url",
                "msg.oss_url",
                "upscaled_output"
            };
            foreach (string key in stringKeys)
            {
                string url = resp.GetString(key);
                if (string.IsNullOrWhiteSpace(url))
                    continue;
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return url;
                }
            }

            return "";
        }
    }
}
