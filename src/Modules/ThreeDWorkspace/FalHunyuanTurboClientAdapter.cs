/*
 * Turns the callback-based FalHunyuanTurboAPI calls into tasks that the shared Trellis runner can
 * await. Each method creates a TaskCompletionSource, starts the matching api call, and completes
 * the task from inside the callback by mapping the ResponseData into a Trellis response object. A
 * null response is reported as an error with a fixed message rather than as an exception. The
 * cancellation token parameter is only part of the interface signature and is never read.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Adapts the existing FalHunyuanTurboAPI response-event client to the
    /// testable submit/query/download client required by the shared runner.
    /// </summary>
    internal sealed class FalHunyuanTurboClientAdapter : IFalTrellisClient, IFalTrellisQueryDownloadClient
    {
        /// <summary>
        /// Wrapped client. Every submit, query and download call goes through it.
        /// </summary>
        private readonly FalHunyuanTurboAPI api;

        public FalHunyuanTurboClientAdapter(FalHunyuanTurboAPI api)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public Task<TrellisSubmissionResponse> SubmitAsync(
            string imagePath,
            string authenticationToken,
            System.Threading.CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisSubmissionResponse>();
            // The callback completes the task. TrySetResult means a second invocation of the
            // callback would be ignored and would not throw.
            api.run(imagePath, authenticationToken, response =>
            {
                // The remote task id comes from the response's "id" field. It is null when the
                // response itself is null.
                completion.TrySetResult(new TrellisSubmissionResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Hunyuan Turbo submission response."
                        : response.GetErrorInfo(),
                    TaskId = response?.GetString("id")
                });
            });
            return completion.Task;
        }

        public Task<TrellisQueryResponse> QueryAsync(
            string remoteTaskId,
            string authenticationToken,
            System.Threading.CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisQueryResponse>();
            api.query(remoteTaskId, authenticationToken, response =>
            {
                // Error text is chosen in three ways: the fixed message when the response is null,
                // the error info when the transport reports an error, and otherwise the payload's
                // "error" field, so a non-error response can still carry error text.
                completion.TrySetResult(new TrellisQueryResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Hunyuan Turbo query response."
                        : (response.IsError() ? response.GetErrorInfo() : response.GetString("error")),
                    Status = response?.GetString("status"),
                    QueuePosition = response == null ? 0 : response.GetInt("queue_position"),
                    ModelUrl = response?.GetString("glb_url")
                });
            });
            return completion.Task;
        }

        public Task<TrellisDownloadResponse> DownloadAsync(
            string remoteUrl,
            string destinationPath,
            System.Threading.CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisDownloadResponse>();
            api.downloadModel(remoteUrl, destinationPath, response =>
            {
                completion.TrySetResult(new TrellisDownloadResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Hunyuan Turbo download response."
                        : response.GetErrorInfo()
                });
            });
            return completion.Task;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on whatever
        /// thread invokes the api callback.
        /// </summary>
        private static TaskCompletionSource<T> NewCompletion<T>()
        {
            return new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
