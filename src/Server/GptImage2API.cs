/*
 * Submits image generation or edit requests and polls a task until it succeeds, fails or is
 * canceled, or until the client gives up. predictions posts the caller's form after adding the
 * token and an upload policy entry. query then calls itself from a background thread, every 3
 * seconds or every 5 seconds after a network error, until it reaches a terminal state. The
 * counters, the cancel flag and a generation number are shared across those polls, so
 * resetQueryCount starts a fresh task and stops polls of the previous one. Progress is broadcast
 * through sendStatus, and terminal errors also show a message box on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// GPT-Image2 图像生成/编辑 服务端代理接口
    /// POST /api/winhfgptimg/predictions  提交任务
    /// POST /api/winhfgptimg/query        Form 轮询查询状态
    /// </summary>
    public class GptImage2API
    {
        private const String API_BASE = "https://ai-service.example/api/winhfgptimg";

        // 客户端轮询次数上限：120 次 * 3000ms ≈ 6 分钟
        private const int MAX_QUERY_TIMES = 120;

        // 网络异常容错阈值：超过此次数判定为网络不稳定
        private const int MAX_NETWORK_FAIL_TIMES = 8;

        /// <summary>
        /// One client bound to apiBase, used for submit, poll and download.
        /// </summary>
        private HttpUtils httpUtils;

        /// <summary>
        /// Counts every query call, network retries included, so retries also use up the 120-call
        /// budget; only resetQueryCount clears it.
        /// </summary>
        private int queryCount = 0;
        /// <summary>
        /// Counts consecutive failed replies; any successful reply sets it back to 0.
        /// </summary>
        private int networkFailCount = 0;
        /// <summary>
        /// Volatile because it is set from the caller's thread and read on the polling threads.
        /// </summary>
        private volatile bool isCancelled = false;

        // Incremented by resetQueryCount so that polls of an earlier task stop.
        private volatile int queryGeneration = 0;

        /// <summary>
        /// Submission path relative to apiBase; defaults to /predictions.
        /// </summary>
        private readonly String predictionEndpoint;
        private readonly String apiBase;

        /// <summary>
        /// 支持自定义提交端点与 API 根地址
        /// </summary>
        public GptImage2API(String customEndpoint = "/predictions", String customApiBase = null)
        {
            // Empty or null arguments fall back to the defaults, so passing "" behaves like
            // omitting them.
            apiBase = String.IsNullOrEmpty(customApiBase) ? API_BASE : customApiBase;
            httpUtils = new HttpUtils(apiBase);
            predictionEndpoint = String.IsNullOrEmpty(customEndpoint) ? "/predictions" : customEndpoint;
        }

        /// <summary>
        /// Call this before polling a new task. It clears both counters and the cancel flag, and
        /// bumps the generation so that sleeping retries and late replies of the previous task
        /// return without acting.
        /// </summary>
        public void resetQueryCount()
        {
            queryCount = 0;
            networkFailCount = 0;
            queryGeneration++;
            isCancelled = false;
        }

        /// <summary>
        /// 取消正在进行的查询，query() 方法会检查此标志并停止递归
        /// </summary>
        public void CancelQuery()
        {
            // Checked only before a poll starts and before each re-poll; a reply already in flight
            // is still processed.
            isCancelled = true;
        }

        public void predictions(Dictionary<String, Object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // Mutates the caller's dictionary: the token and the policy entry remain in form_data
            // after the call.
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            // 所有上传图片统一使用 Nano 策略
            form_data["_IMAGE_POLICIES_"] = new Dictionary<String, ImageUploadPolicy>
            {
                { "*", ImageUploadPolicies.Nano }
            };

            // The reply is passed on unchanged; checking success and reading the task id are left
            // to the callback.
            httpUtils.PostForm(predictionEndpoint, form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("GptImage2 predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(String id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Captured once per call; replies and retries compare against it to detect that
            // resetQueryCount has started another task.
            int generation = queryGeneration;
            if (isCancelled)
            {
                Trace.WriteLine("⚠ GptImage2 query: 已被取消，跳过本轮轮询, task_id=" + id);
                return;
            }

            queryCount++;

            // 客户端轮询超时兜底，防止无限轮询
            if (queryCount > MAX_QUERY_TIMES)
            {
                // Reached on the 121st call; the error reply is delivered on the main thread
                // together with the message box.
                Trace.WriteLine("❌ GptImage2 query: 客户端轮询超时, task_id=" + id);
                string timeoutMsg = "客户端等待超时，任务可能仍在云端处理。请稍后到历史中查看结果，或联系客服核对扣分";
                sendStatus(timeoutMsg);
                var timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = timeoutMsg;
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error(timeoutMsg);
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            // Polling sends the task id, and the token when present, as plain form fields.
            var form_data = new Dictionary<String, String>
            {
                { "id", id }
            };
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.Post("/query", form_data, (ResponseData responseData) =>
            {
                Trace.WriteLine("GptImage2 query 响应: " + responseData.RawData);
                // A stale reply from an earlier task is dropped without touching the counters or
                // the callback.
                if (generation != queryGeneration) return;

                // 网络异常处理
                if ((responseData.RawData == null || responseData.RawData.Length == 0) || responseData.isError)
                {
                    // An empty body or a flagged response counts as a network failure; e.g.
                    // failures 1 to 7 retry after 5 seconds, and the 8th gives up.
                    networkFailCount++;
                    Trace.WriteLine($"❌ GptImage2 query: 网络异常 {networkFailCount}/{MAX_NETWORK_FAIL_TIMES}");

                    if (networkFailCount < MAX_NETWORK_FAIL_TIMES)
                    {
                        sendStatus($"网络波动，正在重试 ({networkFailCount}/{MAX_NETWORK_FAIL_TIMES})...");
                        // Retries run on a guarded background thread that sleeps, then re-checks
                        // cancellation and generation before calling query again.
                        ThreadUtils.StartGuarded(() =>
                        {
                            Thread.Sleep(5000);
                            if (isCancelled || generation != queryGeneration) return;
                            query(id, responseEvent);
                        }, "GptImage2");
                        return;
                    }

                    Trace.WriteLine("❌ GptImage2 query: 网络重试次数用尽, task_id=" + id);
                    string netFailMsg = "网络连接不稳定，无法获取任务状态。请检查网络，稍后到历史中查看结果，或联系客服核对扣分";
                    sendStatus(netFailMsg);
                    // The failed response object is reused as the error reply, with its text
                    // replaced by the network message.
                    responseData.isError = true;
                    responseData.ErrorInfo = netFailMsg;

                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error(netFailMsg);
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }

                networkFailCount = 0; // 成功响应重置计数器

                // Any status other than succeeded takes the else branch; a succeeded reply is
                // handed to the callback as is.
                if (!responseData.IsError(delegate (ResponseData resp2)
                {
                    return !resp2.GetString("msg.status").Equals("succeeded");
                }))
                {
                    // 已完成
                    responseEvent?.Invoke(responseData);
                }
                else
                {
                    String responseStatus = responseData.GetString("msg.status");
                    // A missing status is treated as still processing, so polling continues.
                    if (responseStatus.Length == 0)
                    {
                        responseStatus = "processing";
                    }

                    // 失败：终止轮询并提示，附上服务端透传的错误原因
                    if (responseStatus.Equals("failed"))
                    {
                        // The server's error text, when present, is shown to the user instead of
                        // the generic message.
                        string serverErr = responseData.GetString("msg.error");
                        string msg = string.IsNullOrEmpty(serverErr) ? "任务失败，请稍后重试或联系客服核对扣分" : serverErr;
                        sendStatus(msg);
                        responseData.isError = true;
                        responseData.ErrorInfo = msg;
                        // Only the message box is marshalled to the main thread; the callback here
                        // runs on the reply thread, unlike on the timeout and network-failure
                        // paths.
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error(msg);
                        });
                        responseEvent?.Invoke(responseData);
                        return;
                    }

                    // 被取消：同样终止轮询并提示
                    if (responseStatus.Equals("canceled"))
                    {
                        sendStatus("任务已取消");
                        responseData.isError = true;
                        responseData.ErrorInfo = "任务已取消";
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error("任务已取消");
                        });
                        responseEvent?.Invoke(responseData);
                        return;
                    }

                    // 仍在处理（processing / starting），继续轮询
                    sendStatus(responseStatus.Equals("starting") ? "任务服务器排队中，这可能需要几十秒，请稍后..." : "生成中，请稍后...");
                    // Any status other than failed or canceled, unknown ones included, keeps
                    // polling every 3 seconds.
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        if (isCancelled || generation != queryGeneration) return;
                        query(id, responseEvent);
                    }, "GptImage2");
                }
            });
        }

        /// <summary>
        /// Publishes progress text tagged with this API's name through MsgBroadcaster to whatever
        /// listens for generation status.
        /// </summary>
        public void sendStatus(string msg)
        {
            GeningStatusData geningStatusData = new GeningStatusData();
            geningStatusData.api_name = "GptImage2API";
            geningStatusData.status = msg;

            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = geningStatusData
            });
        }

        public void downloadImg(String url, String save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Pass-through download, reported via responseEvent.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
