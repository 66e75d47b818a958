/*
 * Wraps callback-based HttpUtils calls in Tasks for the remove-background flow: submitting an
 * image under a client request id, querying a task by id, and downloading the result. Each call
 * creates a TaskCompletionSource, completes it from the HTTP callback and waits with the caller's
 * token. Cancelling ends only the wait, since the request itself never receives the token. Submit
 * and query replies get CanRetry from a shared transient-failure test, while RemoveBgClientOptions
 * carries the retry count, retry delay, poll interval and a replaceable delay function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// One transport answer; CanRetry marks a failure that does not prove the task failed.
    /// </summary>
    internal sealed class RemoveBgTransportResult
    {
        public ResponseData Response { get; set; }
        /// <summary>
        /// True when the failure looks transient, so sending the same call again may still succeed.
        /// </summary>
        public bool CanRetry { get; set; }
    }

    internal sealed class RemoveBgClientOptions
    {
        /// <summary>
        /// Defaults are 2 extra submit attempts, 750 ms between them and a poll every 2 s.
        /// </summary>
        public int SubmitTransportRetryCount { get; set; } = 2;
        public TimeSpan SubmitRetryDelay { get; set; } = TimeSpan.FromMilliseconds(750);
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Task.Delay unless replaced, taking the wait length and a cancellation token.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> DelayAsync { get; set; } = Task.Delay;
    }

    /// <summary>
    /// 去背景服务：提交带 client_request_id 的图片，按任务编号查询，下载结果图。
    /// </summary>
    internal sealed class PixelcutRemoveBgTransport : IRemoveBgTransport
    {
        private const string API_BASE = "https://obnorex.ai/api/pixelcut";
        private readonly HttpUtils httpUtils = new HttpUtils(API_BASE);

        public async Task<RemoveBgTransportResult> SubmitAsync(PreparedRemoveBgImage image, string clientRequestId, string appToken, CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // HTTP callback's thread.
            var done = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The id is escaped for the query string, and the token goes as UploadFile's last
            // argument instead of in a form.
            httpUtils.UploadFile("/removebg?client_request_id=" + Uri.EscapeDataString(clientRequestId), "image", image.FilePath, resp => done.TrySetResult(resp), appToken);
            // TrySetResult ignores a second callback, and ConfigureAwait(false) resumes without
            // the caller's context.
            return ToResult(await done.Task.WaitAsync(cancellationToken).ConfigureAwait(false));
        }

        public async Task<RemoveBgTransportResult> QueryAsync(string taskId, string appToken, CancellationToken cancellationToken)
        {
            var done = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
            // For a query, the token travels in the form next to the task id.
            httpUtils.Post("/query", new Dictionary<string, string> { { "id", taskId }, { "token", appToken } }, resp => done.TrySetResult(resp));
            return ToResult(await done.Task.WaitAsync(cancellationToken).ConfigureAwait(false));
        }

        public Task<ResponseData> DownloadAsync(string outputUrl, CancellationToken cancellationToken)
        {
            var done = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each download gets a unique file name under LocalApplicationData, in
            // AIDesktopTools\cache.
            string savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AIDesktopTools", "cache", "remove_bg_result_" + Guid.NewGuid().ToString("N") + ".png");
            httpUtils.DownloadFile(outputUrl, savePath, resp => done.TrySetResult(resp));
            // The raw ResponseData is returned without a CanRetry flag.
            return done.Task.WaitAsync(cancellationToken);
        }

        private static RemoveBgTransportResult ToResult(ResponseData resp)
        {
            return new RemoveBgTransportResult { Response = resp, CanRetry = ReplicateImg2VideoAPI.IsTransientFailure(resp) };
        }
    }
}
