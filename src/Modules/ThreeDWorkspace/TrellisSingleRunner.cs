/*
 * Runs a Trellis job end to end: submit, poll the remote status, then finalize the result. The
 * response classes carry adapter results, and FalTrellisClientAdapter wraps FalTrellisAPI's
 * callback calls as tasks. PreparedThreeDInput owns an input file that may be deleted on dispose.
 * TrellisSingleRunner stores each run context under the returned remote task id, and ObserveAsync
 * needs that entry, so SubmitAsync must succeed on the same instance first. The entry is removed
 * when observation ends, and progress reaches the observer as ThreeDRunUpdate values.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Server;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// TaskId is meaningful only when IsError is false.
    /// </summary>
    internal sealed class TrellisSubmissionResponse
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
        public string TaskId { get; set; }
    }

    /// <summary>
    /// Status is the raw remote string; the runner trims and lowercases it before comparing.
    /// </summary>
    internal sealed class TrellisQueryResponse
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
        public string Status { get; set; }
        public int QueuePosition { get; set; }
        public string ModelUrl { get; set; }
    }

    internal sealed class TrellisDownloadResponse
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Uses the same callback-to-task bridging as the multi adapter, but for the single-image run
    /// and query calls. Null responses become errors with fixed messages.
    /// </summary>
    internal sealed class FalTrellisClientAdapter : IFalTrellisClient, IFalTrellisQueryDownloadClient
    {
        private readonly FalTrellisAPI api;

        public FalTrellisClientAdapter(FalTrellisAPI api)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public Task<TrellisSubmissionResponse> SubmitAsync(string imagePath, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisSubmissionResponse>();
            api.run(imagePath, authenticationToken, response =>
            {
                completion.TrySetResult(new TrellisSubmissionResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty Trellis submission response." : response.GetErrorInfo(),
                    TaskId = response == null ? null : response.GetString("id")
                });
            });
            return completion.Task;
        }

        public Task<TrellisQueryResponse> QueryAsync(string remoteTaskId, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisQueryResponse>();
            api.query(remoteTaskId, authenticationToken, response =>
            {
                completion.TrySetResult(new TrellisQueryResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Trellis query response."
                        : (response.IsError() ? response.GetErrorInfo() : response.GetString("error")),
                    Status = response == null ? null : response.GetString("status"),
                    QueuePosition = response == null ? 0 : response.GetInt("queue_position"),
                    ModelUrl = response == null ? null : response.GetString("glb_url")
                });
            });
            return completion.Task;
        }

        public Task<TrellisDownloadResponse> DownloadAsync(string remoteUrl, string destinationPath,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisDownloadResponse>();
            api.downloadModel(remoteUrl, destinationPath, response =>
            {
                completion.TrySetResult(new TrellisDownloadResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty Trellis download response." : response.GetErrorInfo()
                });
            });
            return completion.Task;
        }

        private static TaskCompletionSource<T> NewCompletion<T>()
        {
            return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    internal sealed class PreparedThreeDInput : IDisposable
    {
        private readonly bool deleteOnDispose;

        public PreparedThreeDInput(string path, bool deleteOnDispose)
        {
            Path = ThreeDGuard.Required(path, nameof(path));
            this.deleteOnDispose = deleteOnDispose;
        }

        public string Path { get; private set; }

        /// <summary>
        /// Does nothing when deletion is off or the file is already gone, which also makes repeated
        /// calls harmless. A failed delete is only traced, so cleanup in a finally or using block
        /// cannot replace the submission's own result or exception.
        /// </summary>
        public void Dispose()
        {
            if (!deleteOnDispose || !File.Exists(Path))
            {
                return;
            }

            try
            {
                File.Delete(Path);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Trellis temporary input cleanup failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Trellis single-image runner. It polls a submitted run and
    /// delegates model save, promotion, and thumbnail persistence to the
    /// result finalizer.
    /// </summary>
    internal sealed class TrellisSingleRunner : IThreeDModeRunner
    {
        private readonly IFalTrellisQueryDownloadClient client;
        private readonly Func<ThreeDRunContext, CancellationToken, Task<TrellisSubmissionResponse>> submit;
        private readonly IThreeDResultFinalizer finalizer;
        private readonly IThreeDBillingNotifier billingNotifier;
        private readonly Func<DateTimeOffset> clock;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        private readonly TimeSpan pollingInterval;
        private readonly TimeSpan queryTimeout;
        /// <summary>
        /// Cancelled only by ShutdownObservation on application exit. It is linked into every
        /// observation, so it stops all of them at once.
        /// </summary>
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        /// <summary>
        /// Holds run contexts keyed ordinally by remote task id. SubmitAsync writes an entry on
        /// success, and ObserveAsync removes it when it finishes.
        /// </summary>
        private readonly ConcurrentDictionary<string, ThreeDRunContext> contextsByRemoteTaskId =
            new ConcurrentDictionary<string, ThreeDRunContext>(StringComparer.Ordinal);
        private readonly string acceptedModeId;
        private readonly string apiName;

        /// <summary>
        /// Single-image entry point: mode "trellis_single" and billing name "FalTrellisAPI" unless
        /// overridden. Arguments are evaluated in the initializer: a client lacking the query
        /// interface fails the cast, and a null client or preprocessor makes
        /// CreateSingleImageSubmitter throw ArgumentNullException.
        /// </summary>
        public TrellisSingleRunner(
            IFalTrellisClient client,
            IThreeDInputPreprocessor inputPreprocessor,
            IThreeDResultFinalizer finalizer,
            IThreeDBillingNotifier billingNotifier,
            Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            TimeSpan? pollingInterval = null,
            TimeSpan? queryTimeout = null,
            string acceptedModeId = "trellis_single",
            string apiName = "FalTrellisAPI")
            : this((IFalTrellisQueryDownloadClient)client,
                CreateSingleImageSubmitter(client, inputPreprocessor),
                finalizer, billingNotifier,
                acceptedModeId, apiName, clock, delay, pollingInterval, queryTimeout)
        { }

        /// <summary>
        /// Shared constructor for the single and multi runners. Defaults are DateTimeOffset.UtcNow,
        /// Task.Delay, a 3-second polling interval and a 10-minute query timeout. Callers can pass
        /// their own clock and delay to drive polling without real waiting.
        /// </summary>
        internal TrellisSingleRunner(
            IFalTrellisQueryDownloadClient client,
            Func<ThreeDRunContext, CancellationToken, Task<TrellisSubmissionResponse>> submit,
            IThreeDResultFinalizer finalizer,
            IThreeDBillingNotifier billingNotifier,
            string acceptedModeId,
            string apiName,
            Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            TimeSpan? pollingInterval = null,
            TimeSpan? queryTimeout = null)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.submit = submit ?? throw new ArgumentNullException(nameof(submit));
            this.finalizer = finalizer ?? throw new ArgumentNullException(nameof(finalizer));
            this.billingNotifier = billingNotifier ?? throw new ArgumentNullException(nameof(billingNotifier));
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            this.delay = delay ?? Task.Delay;
            this.pollingInterval = pollingInterval ?? TimeSpan.FromSeconds(3);
            this.queryTimeout = queryTimeout ?? TimeSpan.FromMinutes(10);
            this.acceptedModeId = ThreeDGuard.Required(acceptedModeId, nameof(acceptedModeId));
            this.apiName = ThreeDGuard.Required(apiName, nameof(apiName));
        }

        public async Task<ThreeDSubmissionResult> SubmitAsync(
            ThreeDRunContext context,
            CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // A mode mismatch throws before the try block, so it is not turned into a failure
            // result and sends no billing notice.
            if (!string.Equals(context.ModeId, acceptedModeId, StringComparison.Ordinal)) {
                throw new ArgumentException("This single-image runner only accepts " + acceptedModeId + ".", nameof(context));
            }

            // A blank task id counts as failure even when IsError is false, because observation
            // uses that id as its key. On success the billing notice comes first, then the context
            // is stored. Any exception except cancellation becomes a failure with a billing
            // notice; cancellation propagates without one.
            try
            {
                TrellisSubmissionResponse response = await submit(context, cancellationToken).ConfigureAwait(false);
                if (response.IsError || string.IsNullOrWhiteSpace(response.TaskId))
                    return SubmissionFailure(context, response.Error);

                billingNotifier.NotifySubmissionSucceeded(context.Key, apiName);
                contextsByRemoteTaskId[response.TaskId] = context;
                return ThreeDSubmissionResult.Success(response.TaskId);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return SubmissionFailure(context, ex.Message);
            }
        }

        public async Task ObserveAsync(
            string remoteTaskId,
            IThreeDRunObserver observer,
            CancellationToken cancellationToken)
        {
            remoteTaskId = ThreeDGuard.Required(remoteTaskId, nameof(remoteTaskId));
            if (observer == null) throw new ArgumentNullException(nameof(observer));
            // Throws before the try block when the id was never submitted on this instance or was
            // already observed, so a second ObserveAsync for the same id fails.
            if (!contextsByRemoteTaskId.TryGetValue(remoteTaskId, out ThreeDRunContext context))
                throw new InvalidOperationException("Trellis submission context is missing.");

            try
            {
                // Linking the caller's token with the shutdown token lets either one stop the
                // loop. Cancellation surfaces as OperationCanceledException from the per-iteration
                // check or the delay, and no update is sent for it.
                using (CancellationTokenSource observation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, shutdown.Token))
                {
                    CancellationToken observeToken = observation.Token;
                    DateTimeOffset startedAt = clock();
                    while (true)
                    {
                        observeToken.ThrowIfCancellationRequested();
                        DateTimeOffset observedAt = clock();
                        // Elapsed time is counted in whole seconds and clamped at 0 in case the
                        // clock steps backwards. The timeout test is strictly greater-than: with
                        // the defaults, a check at exactly 10 minutes still polls, while one at
                        // 10:01 reports TimedOut with the code query_timed_out. Query time counts
                        // too, so at 3-second intervals there are at most about 200 polls.
                        int elapsedSeconds = Math.Max(0, (int)(observedAt - startedAt).TotalSeconds);
                        if (observedAt - startedAt > queryTimeout)
                        {
                            observer.OnRunUpdated(Update(
                                context, ThreeDJobStatus.TimedOut, remoteTaskId,
                                errorCode: "query_timed_out", elapsedSeconds: elapsedSeconds));
                            return;
                        }

                        TrellisQueryResponse response = await client
                            .QueryAsync(remoteTaskId, context.AuthenticationToken, observeToken)
                            .ConfigureAwait(false);
                        // A failed query sends no update and is retried after one interval.
                        // Repeated failures are bounded only by the query timeout.
                        if (response.IsError)
                        {
                            await delay(pollingInterval, observeToken).ConfigureAwait(false);
                            continue;
                        }

                        // Matching ignores surrounding spaces and case, so " Processing " maps to
                        // Processing. A null status becomes an empty string and falls through to
                        // the unknown branch.
                        string remoteStatus = (response.Status ?? string.Empty).Trim();
                        string normalizedStatus = remoteStatus.ToLowerInvariant();
                        if (normalizedStatus == "pending" || normalizedStatus == "processing")
                        {
                            ThreeDJobStatus activeStatus = normalizedStatus == "pending"
                                ? ThreeDJobStatus.Pending
                                : ThreeDJobStatus.Processing;
                            // Pending and processing both report the queue position and elapsed
                            // time, then wait one interval before polling again.
                            observer.OnRunUpdated(Update(
                                context, activeStatus, remoteTaskId,
                                remoteStatus: normalizedStatus,
                                queuePosition: response.QueuePosition,
                                elapsedSeconds: elapsedSeconds));
                            await delay(pollingInterval, observeToken).ConfigureAwait(false);
                        }
                        else if (normalizedStatus == "failed")
                        {
                            // A remote failure ends observation with the body's error text and the
                            // code server_failed.
                            observer.OnRunUpdated(Update(
                                context, ThreeDJobStatus.Failed, remoteTaskId, response.Error,
                                "server_failed", normalizedStatus, response.QueuePosition, elapsedSeconds));
                            return;
                        }
                        else if (normalizedStatus == "succeeded")
                        {
                            // The Finalizing update goes out before the finalizer is awaited, so
                            // the observer sees the state change while the model URL is processed.
                            observer.OnRunUpdated(Update(
                                context, ThreeDJobStatus.Finalizing, remoteTaskId,
                                remoteStatus: normalizedStatus, elapsedSeconds: elapsedSeconds));
                            try
                            {
                                ThreeDTaskResult result = await finalizer.FinalizeAsync(
                                    new ThreeDFinalizationRequest(
                                        new ThreeDFinalizationKey(
                                            context.Key.AccountId, context.ModeId, context.Key.GenerationId),
                                        context.ModeId, context.InputSnapshot, response.ModelUrl),
                                    observeToken).ConfigureAwait(false);
                                // The elapsed seconds in this update were measured before
                                // finalization started.
                                observer.OnRunUpdated(Update(
                                    context, ThreeDJobStatus.Succeeded, remoteTaskId,
                                    remoteStatus: normalizedStatus,
                                    elapsedSeconds: elapsedSeconds, result: result));
                                return;
                            }
                            catch (Exception ex) when (!(ex is OperationCanceledException))
                            {
                                // Any finalizer error other than cancellation becomes Failed with
                                // the code finalization_failed and the exception message;
                                // cancellation still propagates.
                                observer.OnRunUpdated(Update(
                                    context, ThreeDJobStatus.Failed, remoteTaskId, ex.Message,
                                    "finalization_failed", normalizedStatus, response.QueuePosition,
                                    elapsedSeconds));
                                return;
                            }
                        }
                        else
                        {
                            // Any other status, including an empty one, is polled again after one
                            // interval without sending an update.
                            await delay(pollingInterval, observeToken).ConfigureAwait(false);
                        }
                    }
                }
            }
            finally
            {
                // The context is removed on every exit, including timeout, failure and
                // cancellation, so the dictionary does not grow; a later observe call for this id
                // then throws.
                contextsByRemoteTaskId.TryRemove(remoteTaskId, out _);
            }
        }

        public void ShutdownObservation(ThreeDShutdownReason reason)
        {
            // Only ApplicationExit cancels; other reasons leave observations running. After
            // cancellation, current observations stop, and any started later stops at its first
            // check.
            if (reason == ThreeDShutdownReason.ApplicationExit && !shutdown.IsCancellationRequested)
                shutdown.Cancel();
        }

        private static ThreeDRunUpdate Update(
            ThreeDRunContext context,
            ThreeDJobStatus status,
            string remoteTaskId,
            string error = null,
            string errorCode = null,
            string remoteStatus = null,
            int queuePosition = 0,
            int elapsedSeconds = 0,
            ThreeDTaskResult result = null)
        {
            // Every update carries the context's key, mode and ObservationVersion, so all updates
            // from one observation share them.
            return new ThreeDRunUpdate(
                context.Key, context.ModeId, context.ObservationVersion, status,
                remoteTaskId, error, result, errorCode, remoteStatus, queuePosition, elapsedSeconds);
        }

        private ThreeDSubmissionResult SubmissionFailure(ThreeDRunContext context, string error)
        {
            // Every failed submission path sends the failed-submission billing notice before
            // returning the result.
            billingNotifier.NotifySubmissionFailed(context.Key, apiName);
            return ThreeDSubmissionResult.Failure(error);
        }

        private static Func<ThreeDRunContext, CancellationToken, Task<TrellisSubmissionResponse>>
            CreateSingleImageSubmitter(IFalTrellisClient client, IThreeDInputPreprocessor inputPreprocessor)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (inputPreprocessor == null) throw new ArgumentNullException(nameof(inputPreprocessor));
            // The returned delegate prepares one input, submits its path and disposes the prepared
            // input after the submit task completes, deleting the file when it owns one.
            return async (context, token) =>
            {
                using (PreparedThreeDInput prepared = await inputPreprocessor
                    .PrepareAsync(context, token)
                    .ConfigureAwait(false))
                {
                    return await client.SubmitAsync(
                        prepared.Path, context.AuthenticationToken, token).ConfigureAwait(false);
                }
            };
        }
    }
}
