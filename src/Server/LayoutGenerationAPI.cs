/*
 * Client for a layout generation service: predictions submits the job form, and query polls the
 * job's status until it ends. query cancels any earlier polling and creates a fresh cancellation
 * source. queryInternal then posts a status request on a worker task and repeats every 3 seconds
 * through a delay continuation. It stops on succeeded, failed or canceled, when the poll limit is
 * passed, or when the token is canceled. Final results and the limit error reach the callback
 * through SysUtils.RunOnMain, while predictions invokes its callback straight from the HTTP
 * callback.
 */
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Server
{
    public class LayoutGenerationAPI : APIBase
    {
        private HttpUtils httpUtils;
        private readonly string API_BASE = "https://service.example/api/web8planfinder";
        /// <summary>
        /// Counts polls across every query call, and only resetQueryCount sets it back to zero.
        /// Without a reset before a new job, the old count eats into the limit.
        /// </summary>
        private int queryCount = 0;
        /// <summary>
        /// At 3 seconds between polls, 120 polls allow roughly 6 minutes of waiting, plus request
        /// time, before the timeout error.
        /// </summary>
        private const int MAX_QUERY_TIMES = 120;
        private CancellationTokenSource queryCts;
        private readonly object queryLock = new object();

        public LayoutGenerationAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void resetQueryCount()
        {
            queryCount = 0;
            CancelQuery();
        }

        public void CancelQuery()
        {
            lock (queryLock)
            {
                // This only cancels; the source stays in the field until query replaces it.
                if (queryCts != null && !queryCts.IsCancellationRequested)
                {
                    queryCts.Cancel();
                }
            }
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // The token is added only for a logged-in user with a non-empty token; otherwise the
            // form goes without it.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            // Attaches the RenderJpeg2048 policy to the input_image field under the
            // _IMAGE_POLICIES_ key.
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                ["input_image"] = ImageUploadPolicies.RenderJpeg2048
            };
            httpUtils.PostForm("/layout_gen", form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("LayoutGen predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Cancelling first stops any earlier polling chain, which would otherwise keep calling
            // its own callback alongside the new one.
            CancelQuery();
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
            }
            queryInternal(id, responseEvent, queryCts.Token);
        }

        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            // A canceled chain ends silently, and the callback is never called after cancellation.
            if (token.IsCancellationRequested) return;

            queryCount++;
            // The poll that pushes the count past the limit sends no request and reports a timeout
            // error instead.
            if (queryCount > MAX_QUERY_TIMES)
            {
                var timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务超时，积分已退还";
                SysUtils.RunOnMain(() => { responseEvent?.Invoke(timeoutResp); });
                return;
            }

            Task.Run(() =>
            {
                if (token.IsCancellationRequested) return;

                Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "id", id }
                };
                if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                {
                    data["token"] = Config.get().UserBaseInfo.Token;
                }

                httpUtils.Post("/layout_gen_query", data, (ResponseData responseData) =>
                {
                    if (token.IsCancellationRequested) return;

                    Trace.WriteLine("LayoutGen query 响应: " + responseData.RawData);
                    string status = responseData.GetString("msg.status");
                    // A missing status is treated as still running, so polling continues.
                    if (string.IsNullOrEmpty(status)) status = "processing";
                    // The comparisons are case-sensitive: only these exact lowercase values end
                    // polling, and anything else schedules another poll.
                    if (status.Equals("succeeded"))
                    {
                        SysUtils.RunOnMain(() => { responseEvent?.Invoke(responseData); });
                        return;
                    }
                    else if (status.Equals("failed") || status.Equals("canceled"))
                    {
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                        // Falls back to a fixed message when the server gives no msg.error.
                        if (string.IsNullOrEmpty(responseData.ErrorInfo)) responseData.ErrorInfo = "生成失败，积分已退还";
                        SysUtils.RunOnMain(() => { responseEvent?.Invoke(responseData); });
                        return;
                    }
                    else
                    {
                        // The delay honours the token, so cancelling during the 3 second wait
                        // yields a canceled task and ends the chain. Otherwise queryInternal runs
                        // again on a pool thread instead of recursing on the stack.
                        Task.Delay(3000, token).ContinueWith(t =>
                        {
                            if (t.IsCanceled) return;
                            queryInternal(id, responseEvent, token);
                        }, TaskScheduler.Default);
                    }
                });
            });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
