/*
 * Connects a callback-based SAM Body service to the task-based Trellis client interfaces and
 * exposes a "sam_body" mode runner built on it. FalSamBodyClientAdapter turns each submit, query
 * and download callback into a completed task and maps the response fields into Trellis response
 * objects. SamBodyRunner forwards all three runner operations to a TrellisSingleRunner set up with
 * the sam_body mode id and the FalSamBodyAPI name.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using static AIDesktopTools.Utils.HttpUtils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace {
    /// <summary>
    /// Each operation starts one callback call on the wrapped api and returns a task that the
    /// callback completes; errors from the callback arrive in IsError and Error and are not thrown.
    /// </summary>
    internal sealed class FalSamBodyClientAdapter : IFalTrellisClient, IFalTrellisQueryDownloadClient {
        private readonly FalSamBodyAPI api;

        public FalSamBodyClientAdapter(FalSamBodyAPI api) {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public Task<TrellisSubmissionResponse> SubmitAsync(
            string imagePath,
            string authenticationToken,
            CancellationToken cancellationToken) {
            var completion = NewCompletion<TrellisSubmissionResponse>();
            api.run(imagePath, authenticationToken, (ResponseData response) => {
                // A null response is an error with a fixed message and no task id; TrySetResult
                // ignores a second callback instead of throwing.
                completion.TrySetResult(new TrellisSubmissionResponse {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty SAM Body submission response." : response.GetErrorInfo(),
                    TaskId = response == null ? null : response.GetString("id")
                });
            });
            return completion.Task;
        }

        public Task<TrellisQueryResponse> QueryAsync(
            string remoteTaskId,
            string authenticationToken,
            CancellationToken cancellationToken) {
            var completion = NewCompletion<TrellisQueryResponse>();
            // A null response gives IsError with a fixed message, a null status and model URL, and
            // queue position 0.
            api.query(remoteTaskId, authenticationToken, (ResponseData response) => {
                // For an error response the text comes from GetErrorInfo, otherwise from the
                // response's "error" field; the model URL is read from "glb_url".
                completion.TrySetResult(new TrellisQueryResponse {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty SAM Body query response."
                        : response.IsError()
                            ? response.GetErrorInfo()
                            : response.GetString("error"),
                    Status = response == null ? null : response.GetString("status"),
                    QueuePosition = response == null ? 0 : response.GetInt("queue_position"),
                    ModelUrl = response == null ? null : response.GetString("glb_url")
                });
            });
            return completion.Task;
        }

        public Task<TrellisDownloadResponse> DownloadAsync(
            string remoteUrl,
            string destinationPath,
            CancellationToken cancellationToken) {
            var completion = NewCompletion<TrellisDownloadResponse>();
            api.downloadModel(remoteUrl, destinationPath, (ResponseData response) => {
                completion.TrySetResult(new TrellisDownloadResponse {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty SAM Body download response." : response.GetErrorInfo()
                });
            });
            return completion.Task;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on the api's
        /// callback thread when the result is set.
        /// </summary>
        private static TaskCompletionSource<T> NewCompletion<T>() {
            return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Adds no behaviour of its own: all three operations go straight to a TrellisSingleRunner.
    /// </summary>
    internal sealed class SamBodyRunner : IThreeDModeRunner {
        private readonly TrellisSingleRunner inner;

        public SamBodyRunner(
            IFalTrellisClient client,
            IThreeDInputPreprocessor inputPreprocessor,
            IThreeDResultFinalizer finalizer,
            IThreeDBillingNotifier billingNotifier,
            Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            TimeSpan? pollingInterval = null,
            TimeSpan? queryTimeout = null) {
            // The inner runner receives the mode id "sam_body" and the API name "FalSamBodyAPI"; a
            // null clock, delay or interval is passed through unchanged.
            inner = new TrellisSingleRunner(
                client,
                inputPreprocessor,
                finalizer,
                billingNotifier,
                clock,
                delay,
                pollingInterval,
                queryTimeout,
                "sam_body",
                "FalSamBodyAPI");
        }

        public Task<ThreeDSubmissionResult> SubmitAsync(
            ThreeDRunContext context,
            CancellationToken cancellationToken) {
            return inner.SubmitAsync(context, cancellationToken);
        }

        public Task ObserveAsync(
            string remoteTaskId,
            IThreeDRunObserver observer,
            CancellationToken cancellationToken) {
            return inner.ObserveAsync(remoteTaskId, observer, cancellationToken);
        }

        public void ShutdownObservation(ThreeDShutdownReason reason) {
            inner.ShutdownObservation(reason);
        }
    }
}
