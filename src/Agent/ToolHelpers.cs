/*
 * Wraps callback-style HTTP actions in awaitable tasks with timeouts, reads task ids, statuses and
 * output URLs out of ResponseData, and parses tool argument JSON. Each lookup tries a
 * "msg."-prefixed path before the root path. PollStatusAsync and DownloadToCache each bridge a
 * callback through a TaskCompletionSource raced against Task.Delay, and DownloadToCache writes to
 * a name from GetCachePath. Failures come back as Chinese error strings, null, an empty JObject or
 * a ResponseData with isError set, not as exceptions.
 */
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 工具执行共享辅助类 - 轮询、下载、重试、路径解析
    /// </summary>
    public static class ToolHelpers
    {
        /// <summary>工具执行超时 (毫秒)，默认 180 秒 (3 分钟)</summary>
        public const int TOOL_TIMEOUT_MS = 180000;

        /// <summary>
        /// 带超时的 Task 等待，超时则返回错误
        /// </summary>
        public static async Task<string> AwaitWithTimeout(Task<string> task, int timeoutMs = TOOL_TIMEOUT_MS)
        {
            return await AwaitWithTimeout(task, timeoutMs, CancellationToken.None, null);
        }

        /// <summary>
        /// The delay also ends early when the token is cancelled, so timeout and cancellation take
        /// the same branch. The original task is not stopped here; cancelAction is the caller's
        /// hook for that and runs before the message is chosen.
        /// </summary>
        public static async Task<string> AwaitWithTimeout(Task<string> task, int timeoutMs, CancellationToken cancellationToken, Action cancelAction)
        {
            var timeoutTask = Task.Delay(timeoutMs, cancellationToken);
            var completed = await Task.WhenAny(task, timeoutTask);
            if (completed == task)
                return await task;
            // 超时或取消
            cancelAction?.Invoke();
            if (cancellationToken.IsCancellationRequested)
                return "错误: 操作已取消";
            // Rounds up to whole minutes with a floor of one: 180000 ms gives 3, 90000 ms gives 2,
            // and 10000 ms gives 1.
            var timeoutMinutes = Math.Max(1, (int)Math.Ceiling(timeoutMs / 60000.0));
            return $"错误: 操作超时（超过{timeoutMinutes}分钟未完成），任务已保留，可稍后继续查询";
        }

        /// <summary>
        /// 从 API 响应中提取 task_id
        /// </summary>
        public static string? ParseTaskId(ResponseData resp)
        {
            // The id under msg wins over a root-level id.
            string? taskId = resp.GetString("msg.id");
            if (string.IsNullOrEmpty(taskId) || taskId == "")
                taskId = resp.GetString("id");
            if (string.IsNullOrEmpty(taskId) || taskId == "")
                return null;
            return taskId;
        }

        /// <summary>
        /// 从任务查询结果中提取输出 URL
        /// </summary>
        public static string? ExtractOutputUrl(ResponseData resp)
        {
            // 1️⃣ 首选 msg.output（output 在 msg 对象内）
            string? output = resp.GetString("msg.output");
            // When msg.output is not a plain string, the first element of an array there is used;
            // later elements are ignored.
            if (string.IsNullOrEmpty(output) || output == "")
            {
                // output 可能是数组
                var arr = resp.GetArray("msg.output");
                if (arr != null && arr.Count > 0)
                    output = arr[0]?.ToString();
            }
            // 2️⃣ 兼容旧格式：output 直接在根节点
            if (string.IsNullOrEmpty(output) || output == "")
                output = resp.GetString("output");
            if (string.IsNullOrEmpty(output) || output == "")
            {
                var arr = resp.GetArray("output");
                if (arr != null && arr.Count > 0)
                    output = arr[0]?.ToString();
            }
            // Null only when all four lookups gave no text: msg.output as a string or array, then
            // output as a string or array.
            if (string.IsNullOrEmpty(output) || output == "")
                return null;
            return output;
        }

        /// <summary>
        /// 生成缓存文件路径 (cache/随机数字文件.ext)
        /// </summary>
        public static string GetCachePath(string ext)
        {
            // The cache folder sits beside the executable and is created on first use. ext is
            // appended as given, so it must carry its dot: ".png" yields cache\<ten-character
            // name>.png.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, ComUtils.GenRandNumString(10) + ext);
        }

        /// <summary>
        /// 解析 arguments JSON 并提取指定键的字符串值
        /// </summary>
        public static string? ParseStringArg(string argsJson, string key)
        {
            try
            {
                // Null for blank input, malformed JSON, a non-object root or a missing key.
                // Non-string values come back as text, so a number 5 becomes "5".
                if (string.IsNullOrWhiteSpace(argsJson)) return null;
                return JObject.Parse(argsJson)?[key]?.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[ToolHelpers] ParseStringArg error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 解析 arguments JSON 并返回 JObject
        /// </summary>
        public static JObject ParseArgs(string argsJson)
        {
            try
            {
                // Both paths return an object, so callers can index keys without null checks even
                // on blank or malformed input.
                if (string.IsNullOrWhiteSpace(argsJson)) return new JObject();
                return JObject.Parse(argsJson);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[ToolHelpers] ParseArgs error: {ex.Message}");
                return new JObject();
            }
        }

        /// <summary>
        /// 统一轮询任务状态 — 3s 间隔，最多 60 次 (3分钟)
        /// </summary>
        public static async Task<ResponseData> PollStatusAsync(Action<HttpUtils.ResponseEvent> queryAction,
            int intervalMs = 3000, int maxAttempts = 60)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                // A fresh completion source per attempt keeps an earlier query's late answer from
                // counting for this one. TrySetResult tolerates repeated callbacks.
                var tcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                queryAction(resp => tcs.TrySetResult(resp));
                // Each query gets up to 30 seconds. An unanswered query, a null response or one
                // without RawData goes straight to the next attempt with no interval delay, so the
                // attempt count bounds the loop.
                if (await Task.WhenAny(tcs.Task, Task.Delay(30_000)) == tcs.Task)
                {
                    var result = await tcs.Task;
                    if (result != null && result.RawData != null)
                    {
                        string status = result.GetString("msg.status");
                        if (string.IsNullOrEmpty(status))
                            status = result.GetString("status");
                        // Any other status, including an empty one, counts as still running.
                        if (status == "succeeded") return result;
                        if (status == "failed" || status == "canceled")
                        {
                            result.isError = true;
                            result.ErrorInfo = result.GetString("msg.error");
                            if (string.IsNullOrEmpty(result.ErrorInfo))
                                result.ErrorInfo = status == "failed" ? "任务失败" : "任务已取消";
                            return result;
                        }
                        // With quick answers the defaults give 60 × 3000 ms, about three minutes,
                        // before the timeout result below.
                        await Task.Delay(intervalMs);
                    }
                }
            }
            return new ResponseData { isError = true, ErrorInfo = "轮询超时" };
        }

        /// <summary>
        /// 统一下载 URL 到缓存 — 自动超时保护
        /// </summary>
        public static async Task<string?> DownloadToCache(
            Action<string, string, HttpUtils.ResponseEvent> downloadAction, string url, string ext)
        {
            // The path is fixed before the download starts so the callback can check that the file
            // landed there.
            string savePath = GetCachePath(ext);
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            downloadAction(url, savePath, resp => 
            {
                if (resp != null && !resp.isError && File.Exists(savePath))
                    tcs.TrySetResult(savePath);
                else
                    tcs.TrySetResult(null);
            });
            // After TOOL_TIMEOUT_MS this returns null even if the download action is still
            // running.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(TOOL_TIMEOUT_MS));
            return completed == tcs.Task ? await tcs.Task : null;
        }
    }
}
