/*
 * Runs a "multi_objects" 3D job in two phases against a remote service. SubmitAsync prepares the
 * input, submits it, reports the billing outcome and stores the run context under the returned
 * remote task id. ObserveAsync later looks that context up and polls the service until a terminal
 * status, reporting each step to an observer. A succeeded result is handed to the finalizer, with
 * its parts and extended assembly metadata, before Succeeded is reported. The context map is
 * shared by the two calls, so ObserveAsync only works for an id returned by SubmitAsync on the
 * same instance, and ShutdownObservation cancels running observations on application exit.
 */
using AIDesktopTools.DataItems;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace {
    /// <summary>
    /// Accepts only contexts whose ModeId is exactly "multi_objects". One instance must serve both
    /// SubmitAsync and ObserveAsync for a job, because the run context lives only in this
    /// instance's map.
    /// </summary>
    internal sealed class MultiObjectsRunner : IThreeDModeRunner {
        private readonly IMultiObjectsClient client;
        private readonly IThreeDInputPreprocessor inputPreprocessor;
        private readonly IThreeDResultFinalizer finalizer;
        private readonly IThreeDBillingNotifier billingNotifier;
        /// <summary>
        /// Clock and delay can be injected so that polling and the timeout run without real
        /// waiting; by default they are UTC now and Task.Delay.
        /// </summary>
        private readonly Func<DateTimeOffset> clock;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        /// <summary>
        /// Defaults are 3 seconds between polls and a 30 minute limit on the whole observation.
        /// </summary>
        private readonly TimeSpan pollingInterval;
        private readonly TimeSpan queryTimeout;
        /// <summary>
        /// Cancelled only by an application exit, and it is never reset, so once cancelled every
        /// later observation on this instance stops at its first cancellation check.
        /// </summary>
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        /// <summary>
        /// Written by a successful SubmitAsync and removed when ObserveAsync ends in any way, so
        /// each submitted task id can be observed once; ids compare ordinally, so case matters.
        /// </summary>
        private readonly ConcurrentDictionary<string, ThreeDRunContext> contextsByRemoteTaskId =
            new ConcurrentDictionary<string, ThreeDRunContext>(StringComparer.Ordinal);

        public MultiObjectsRunner(
            IMultiObjectsClient client,
            IThreeDInputPreprocessor inputPreprocessor,
            IThreeDResultFinalizer finalizer,
            IThreeDBillingNotifier billingNotifier,
            Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            TimeSpan? pollingInterval = null,
            TimeSpan? queryTimeout = null) {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.inputPreprocessor = inputPreprocessor ?? throw new ArgumentNullException(nameof(inputPreprocessor));
            this.finalizer = finalizer ?? throw new ArgumentNullException(nameof(finalizer));
            this.billingNotifier = billingNotifier ?? throw new ArgumentNullException(nameof(billingNotifier));
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            this.delay = delay ?? Task.Delay;
            this.pollingInterval = pollingInterval ?? TimeSpan.FromSeconds(3);
            this.queryTimeout = queryTimeout ?? TimeSpan.FromMinutes(30);
        }

        public async Task<ThreeDSubmissionResult> SubmitAsync(
            ThreeDRunContext context,
            CancellationToken cancellationToken) {
            if (context == null) {
                throw new ArgumentNullException(nameof(context));
            }
            // The mode id must match exactly and case-sensitively; any other mode is rejected
            // before any input is prepared or billed.
            if (!string.Equals(context.ModeId, "multi_objects", StringComparison.Ordinal)) {
                throw new ArgumentException(
                    "MultiObjectsRunner only accepts multi_objects.",
                    nameof(context));
            }

            try {
                // The prepared input is disposed as soon as the submit call returns or throws, so
                // its Path is used only during the client call.
                using (PreparedThreeDInput prepared = await inputPreprocessor
                    .PrepareAsync(context, cancellationToken)
                    .ConfigureAwait(false)) {
                    MultiObjectsSubmissionResponse response = await client
                        .SubmitAsync(
                            prepared.Path,
                            context.InputSnapshot,
                            context.AuthenticationToken,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // An error response and a response without a usable task id both count as
                    // failed submissions and are reported to billing as failed.
                    if (response.IsError || string.IsNullOrWhiteSpace(response.TaskId)) {
                        return SubmissionFailure(context, response.Error);
                    }

                    // Billing hears of success before the context is stored; with
                    // ThreeDBillingNotifier each job key settles once, so a later failure report
                    // for the same key is ignored.
                    billingNotifier.NotifySubmissionSucceeded(context.Key, "MultiObjectsAPI");
                    contextsByRemoteTaskId[response.TaskId] = context;
                    return ThreeDSubmissionResult.Success(response.TaskId);
                }
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                return SubmissionFailure(context, exception.Message);
            }
        }

        public async Task ObserveAsync(
            string remoteTaskId,
            IThreeDRunObserver observer,
            CancellationToken cancellationToken) {
            remoteTaskId = ThreeDGuard.Required(remoteTaskId, nameof(remoteTaskId));
            if (observer == null) {
                throw new ArgumentNullException(nameof(observer));
            }
            // ObserveAsync needs the context stored by SubmitAsync, so an id never submitted here,
            // or already observed once, throws.
            if (!contextsByRemoteTaskId.TryGetValue(remoteTaskId, out ThreeDRunContext context)) {
                throw new InvalidOperationException("Multi-Objects submission context is missing.");
            }

            try {
                // Either the caller's token or an application-exit shutdown stops the loop, at the
                // next check or inside the pending query, delay or finalization.
                using (CancellationTokenSource linked = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken, shutdown.Token)) {
                    CancellationToken token = linked.Token;
                    DateTimeOffset startedAt = clock();

                    while (true) {
                        token.ThrowIfCancellationRequested();
                        DateTimeOffset now = clock();
                        // Elapsed time is truncated to whole seconds and clamped at zero in case
                        // the clock reads earlier than startedAt.
                        int elapsedSeconds = Math.Max(0, (int)(now - startedAt).TotalSeconds);
                        // The check runs before every query and is strict: with the 30 minute
                        // default, 1800 seconds elapsed still polls while 1801 reports TimedOut.
                        // Time spent in failed queries counts as well.
                        if (now - startedAt > queryTimeout) {
                            observer.OnRunUpdated(Update(
                                context,
                                ThreeDJobStatus.TimedOut,
                                remoteTaskId,
                                errorCode: "query_timed_out",
                                elapsedSeconds: elapsedSeconds));
                            return;
                        }

                        MultiObjectsQueryResponse query = await client
                            .QueryAsync(remoteTaskId, context.AuthenticationToken, token)
                            .ConfigureAwait(false);
                        // A query error is not reported to the observer; the query is retried
                        // after one polling interval until the timeout is reached.
                        if (query.IsError) {
                            await delay(pollingInterval, token).ConfigureAwait(false);
                            continue;
                        }

                        // Status is trimmed and lower-cased, so " Processing " matches; a null
                        // status becomes empty and falls to the default branch.
                        string status = (query.Status ?? string.Empty).Trim().ToLowerInvariant();
                        switch (status) {
                            case "pending":
                            case "processing":
                                // Both pending and processing report queue position and elapsed
                                // time, then wait one interval before the next query.
                                observer.OnRunUpdated(Update(
                                    context,
                                    status == "pending" ? ThreeDJobStatus.Pending : ThreeDJobStatus.Processing,
                                    remoteTaskId,
                                    remoteStatus: status,
                                    queuePosition: query.QueuePosition,
                                    elapsedSeconds: elapsedSeconds));
                                await delay(pollingInterval, token).ConfigureAwait(false);
                                break;
                            case "failed":
                                observer.OnRunUpdated(Update(
                                    context,
                                    ThreeDJobStatus.Failed,
                                    remoteTaskId,
                                    query.Error,
                                    "server_failed",
                                    status,
                                    query.QueuePosition,
                                    elapsedSeconds));
                                return;
                            case "succeeded":
                                // A part counts only when it is non-null and has a non-blank
                                // RemoteUrl.
                                bool hasParts = query.AssemblyParts != null &&
                                                query.AssemblyParts.Any(part => part != null &&
                                                                                !string.IsNullOrWhiteSpace(part.RemoteUrl));
                                // A success with neither a combined model URL nor any part with a
                                // URL is reported as a server failure and is not finalized.
                                if (string.IsNullOrWhiteSpace(query.ModelUrl) && !hasParts) {
                                    observer.OnRunUpdated(Update(
                                        context,
                                        ThreeDJobStatus.Failed,
                                        remoteTaskId,
                                        "Multi-Objects result did not contain a combined model or individual models.",
                                        "server_failed",
                                        status,
                                        query.QueuePosition,
                                        elapsedSeconds));
                                    return;
                                }

                                // Finalizing is reported before the finalizer runs, so the
                                // observer shows that state while finalization is under way.
                                observer.OnRunUpdated(Update(
                                    context,
                                    ThreeDJobStatus.Finalizing,
                                    remoteTaskId,
                                    remoteStatus: status,
                                    elapsedSeconds: elapsedSeconds));
                                try {
                                    // The finalization key combines the account and generation ids
                                    // with the mode id, and the assembly metadata is extended with
                                    // the input layout from the snapshot.
                                    ThreeDTaskResult result = await finalizer
                                        .FinalizeAsync(
                                            new ThreeDFinalizationRequest(
                                                new ThreeDFinalizationKey(
                                                    context.Key.AccountId,
                                                    context.ModeId,
                                                    context.Key.GenerationId),
                                                context.ModeId,
                                                context.InputSnapshot,
                                                query.ModelUrl,
                                                query.AssemblyParts,
                                                MultiObjectsClientAdapter.AddInputLayoutToAssemblyMetadata(
                                                    query.AssemblyMetadataJson,
                                                    context.InputSnapshot)),
                                            token)
                                        .ConfigureAwait(false);
                                    observer.OnRunUpdated(Update(
                                        context,
                                        ThreeDJobStatus.Succeeded,
                                        remoteTaskId,
                                        remoteStatus: status,
                                        elapsedSeconds: elapsedSeconds,
                                        result: result));
                                } catch (Exception exception) when (!(exception is OperationCanceledException)) {
                                    // Finalizer failures other than cancellation become a Failed
                                    // update with code "finalization_failed"; cancellation escapes
                                    // to the caller.
                                    observer.OnRunUpdated(Update(
                                        context,
                                        ThreeDJobStatus.Failed,
                                        remoteTaskId,
                                        exception.Message,
                                        "finalization_failed",
                                        status,
                                        query.QueuePosition,
                                        elapsedSeconds));
                                }
                                // Every succeeded status ends observation, whether finalization
                                // worked or not.
                                return;
                            // Any unlisted status, including empty, is treated as still running
                            // and polled again without an update.
                            default:
                                await delay(pollingInterval, token).ConfigureAwait(false);
                                break;
                        }
                    }
                }
            } finally {
                // Runs on every exit path, including cancellation and exceptions, so the context
                // is released and the same task id cannot be observed again.
                contextsByRemoteTaskId.TryRemove(remoteTaskId, out _);
            }
        }

        public void ShutdownObservation(ThreeDShutdownReason reason) {
            // Only an application exit cancels, and other reasons leave running observations
            // alone; the IsCancellationRequested check makes a repeated call do nothing.
            if (reason == ThreeDShutdownReason.ApplicationExit && !shutdown.IsCancellationRequested) {
                shutdown.Cancel();
            }
        }

        /// <summary>
        /// Builds an update stamped with the context's key, mode and ObservationVersion; values
        /// left out default to null or zero.
        /// </summary>
        private static ThreeDRunUpdate Update(
            ThreeDRunContext context,
            ThreeDJobStatus status,
            string remoteTaskId,
            string error = null,
            string errorCode = null,
            string remoteStatus = null,
            int queuePosition = 0,
            int elapsedSeconds = 0,
            ThreeDTaskResult result = null) {
            return new ThreeDRunUpdate(
                context.Key,
                context.ModeId,
                context.ObservationVersion,
                status,
                remoteTaskId,
                error,
                result,
                errorCode,
                remoteStatus,
                queuePosition,
                elapsedSeconds);
        }

        /// <summary>
        /// Reports the failure to billing before returning the failure result, so each failed
        /// submission path tries to settle the job key.
        /// </summary>
        private ThreeDSubmissionResult SubmissionFailure(ThreeDRunContext context, string error) {
            billingNotifier.NotifySubmissionFailed(context.Key, "MultiObjectsAPI");
            return ThreeDSubmissionResult.Failure(error);
        }
    }
}
