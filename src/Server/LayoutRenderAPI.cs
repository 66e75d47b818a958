/*
 * Client for the layout render mode of a prediction service: predictions tags the form with
 * sub_mode layout-render and posts it, and query polls the job until it finishes. Each query call
 * cancels and disposes the previous cancellation source before making a new one. queryInternal
 * posts the status request on a worker task and waits 5 seconds between polls through a delay
 * continuation. Polling stops on succeeded, failed or canceled, when the poll limit is passed, or
 * on cancellation. Results and errors reach the callback through SysUtils.RunOnMain.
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
    public class LayoutRenderAPI : APIBase
    {
        private HttpUtils httpUtils;
        private readonly string API_BASE = "https://service.example/api/web8planfinder";
        /// <summary>
        /// Shared by all polls since the last resetQueryCount; query itself never resets it, so
        /// each new job needs resetQueryCount first.
        /// </summary>
        private int queryCount = 0;
        /// <summary>
        /// At 5 seconds apart, 200 polls allow about 1000 seconds, close to 17 minutes, of waiting
        /// before the timeout error.
        /// </summary>
        private const int MAX_QUERY_TIMES = 200; // 轮询次数
        private CancellationTokenSource queryCts;
        private readonly object queryLock = new object();

        public LayoutRenderAPI()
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
                // The source is disposed and cleared as well as canceled, so a second call, or a
                // call before any query, finds null and does nothing.
                if (queryCts != null)
                {
                    if (!queryCts.IsCancellationRequested)
                    {
                        queryCts.Cancel();
                    }
                    queryCts.Dispose();
                    queryCts = null;
                }
            }
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // The token is included only for a logged-in user with a non-empty token.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            // This field marks the form posted to the /predictions endpoint as a layout-render
            // request.
            form_data["sub_mode"] = "layout-render";
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                ["input_image"] = ImageUploadPolicies.RenderJpeg2048
            };
            httpUtils.PostForm("/predictions", form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("LayoutRender predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Ends any earlier chain first, so only one poll loop at a time reports to a callback.
            CancelQuery();
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
            }
            queryInternal(id, responseEvent, queryCts.Token);
        }

        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            // After cancellation the chain stops without calling back.
            if (token.IsCancellationRequested) return;

            queryCount++;
            // Once the count exceeds the limit, no request is sent and the callback gets a timeout
            // error on the main thread.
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

                httpUtils.Post("/query", data, (ResponseData responseData) =>
                {
                    if (token.IsCancellationRequested) return;

                    Trace.WriteLine("LayoutRender query 响应: " + responseData.RawData);
                    string status = responseData.GetString("msg.status");
                    // A response without msg.status counts as still processing and leads to
                    // another poll.
                    if (string.IsNullOrEmpty(status)) status = "processing";
                    // Only the exact lowercase succeeded, failed and canceled end polling, because
                    // Equals here is case-sensitive.
                    if (status.Equals("succeeded"))
                    {
                        SysUtils.RunOnMain(() => { responseEvent?.Invoke(responseData); });
                        return;
                    }
                    else if (status.Equals("failed") || status.Equals("canceled"))
                    {
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                        // A fixed message is used when msg.error is absent.
                        if (string.IsNullOrEmpty(responseData.ErrorInfo)) responseData.ErrorInfo = "生成失败，积分已退还";
                        SysUtils.RunOnMain(() => { responseEvent?.Invoke(responseData); });
                        return;
                    }
                    else
                    {
                        // A cancel during the 5 second wait marks the delay task canceled, and the
                        // continuation returns. Otherwise the next poll starts from a pool thread,
                        // not a deeper stack.
                        Task.Delay(5000, token).ContinueWith(t =>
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
