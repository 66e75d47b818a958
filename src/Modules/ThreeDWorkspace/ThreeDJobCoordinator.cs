/*
 * Tracks 3D generation jobs from registration to a terminal state, runs each result finalization
 * once per key, and builds the shared per-mode runtimes. ThreeDTaskCoordinator.RunAsync registers
 * a job, submits it through its runner, and then hands itself to the runner as the observer, so
 * every later status change arrives through OnRunUpdated and TryApplyUpdate. All job mutation
 * happens under one coordinator lock and is checked against an allowed-transition table;
 * JobChanged fires only after the lock is released. ThreeDTaskServices lazily builds one
 * coordinator and one runtime per mode, and every runtime shares the history and billing
 * notifiers. The immutable snapshot types carry user input into registration and finalization.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Immutable input to a finalization pipeline; the constructor rejects a request that has
    /// neither a combined model URL nor any non-null assembly part.
    /// </summary>
    sealed class ThreeDFinalizationRequest
    {
        public ThreeDFinalizationRequest(ThreeDFinalizationKey key, string modeId,
            ThreeDInputSnapshot inputSnapshot, string remoteModelUrl,
            IEnumerable<ThreeDViewerPart> assemblyParts = null, string assemblyMetadataJson = null)
        {
            // Null parts are dropped and the rest are copied into an array, so later changes to
            // the caller's sequence do not reach the request. For example, [null, p] becomes a
            // single-part array.
            var parts = (assemblyParts ?? Enumerable.Empty<ThreeDViewerPart>()).Where(part => part != null).ToArray();
            // The check runs after null filtering. A whitespace URL with parts [null] therefore
            // throws, while a whitespace URL with one real part is accepted.
            if (string.IsNullOrWhiteSpace(remoteModelUrl) && parts.Length == 0)
                throw new ArgumentException("A 3D result needs a combined model URL or at least one assembly part.", nameof(remoteModelUrl));
            Key = key;
            ModeId = ThreeDGuard.Required(modeId, nameof(modeId));
            InputSnapshot = inputSnapshot ?? throw new ArgumentNullException(nameof(inputSnapshot));
            // Blank URLs are stored as null, so consumers only need a null check to tell an
            // assembly-only result from a combined model.
            RemoteModelUrl = string.IsNullOrWhiteSpace(remoteModelUrl) ? null : remoteModelUrl;
            AssemblyParts = new ReadOnlyCollection<ThreeDViewerPart>(parts);
            AssemblyMetadataJson = assemblyMetadataJson;
        }

        public ThreeDFinalizationKey Key { get; private set; }
        public string ModeId { get; private set; }
        public ThreeDInputSnapshot InputSnapshot { get; private set; }
        public string RemoteModelUrl { get; private set; }
        public IReadOnlyList<ThreeDViewerPart> AssemblyParts { get; private set; }
        public string AssemblyMetadataJson { get; private set; }
    }

    /// <summary>
    /// Deduplicates finalization: concurrent or repeated calls with the same finalization key share
    /// one pipeline task instead of running the pipeline again.
    /// </summary>
    sealed class ThreeDResultFinalizer : IThreeDResultFinalizer
    {
        readonly IThreeDFinalizationPipeline pipeline;
        /// <summary>
        /// Entries are only ever added here. A later call with a key that was already seen gets the
        /// original task back, whether it completed or faulted.
        /// </summary>
        readonly ConcurrentDictionary<ThreeDFinalizationKey, Lazy<Task<ThreeDTaskResult>>> operations = new ConcurrentDictionary<ThreeDFinalizationKey, Lazy<Task<ThreeDTaskResult>>>();

        public ThreeDResultFinalizer(IThreeDFinalizationPipeline pipeline)
        {
            this.pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        }

        public Task<ThreeDTaskResult> FinalizeAsync(ThreeDFinalizationRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // GetOrAdd may build more than one Lazy under a race, but only the stored one is ever
            // read. ExecutionAndPublication then starts the pipeline exactly once. That task
            // captures the request and cancellation token of whichever caller created the stored
            // Lazy; callers that come later share it with their own token ignored.
            var operation = operations.GetOrAdd(request.Key, ignored => new Lazy<Task<ThreeDTaskResult>>(
                () => pipeline.ExecuteAsync(request, cancellationToken),
                LazyThreadSafetyMode.ExecutionAndPublication));
            return operation.Value;
        }
    }

    /// <summary>
    /// Per-job record. Identity fields are fixed from the run context, while the status fields have
    /// internal setters that ThreeDTaskCoordinator.TryApplyUpdate writes under its lock.
    /// </summary>
    sealed class ThreeDJobState
    {
        internal ThreeDJobState(ThreeDRunContext context, DateTimeOffset createdAt)
        {
            Key = context.Key;
            ModeId = context.ModeId;
            InputSnapshot = context.InputSnapshot;
            Cost = context.Cost;
            ObservationVersion = context.ObservationVersion;
            // Every job starts as Created with finalization NotStarted, and both timestamps are
            // equal until the first accepted update.
            Status = ThreeDJobStatus.Created;
            FinalizationState = ThreeDFinalizationState.NotStarted;
            CreatedAt = createdAt;
            LastUpdatedAt = createdAt;
        }

        public ThreeDJobKey Key { get; private set; }
        public string AccountId => Key.AccountId;
        public string GenerationId => Key.GenerationId;
        public string ModeId { get; private set; }
        public ThreeDInputSnapshot InputSnapshot { get; private set; }
        public int Cost { get; private set; }
        public int ObservationVersion { get; private set; }
        public string RemoteTaskId { get; internal set; }
        public ThreeDJobStatus Status { get; internal set; }
        public ThreeDFinalizationState FinalizationState { get; internal set; }
        public ThreeDTaskResult Result { get; internal set; }
        public string Error { get; internal set; }
        public string ErrorCode { get; internal set; }
        public string RemoteStatus { get; internal set; }
        public int QueuePosition { get; internal set; }
        public int ElapsedSeconds { get; internal set; }
        public DateTimeOffset CreatedAt { get; private set; }
        public DateTimeOffset LastUpdatedAt { get; internal set; }
        /// <summary>
        /// Succeeded, Failed and TimedOut end a job. Once one of them is reached, TryApplyUpdate
        /// refuses every further update, and a new registration for the same account and mode
        /// becomes possible again.
        /// </summary>
        public bool IsTerminal => Status == ThreeDJobStatus.Succeeded ||
            Status == ThreeDJobStatus.Failed || Status == ThreeDJobStatus.TimedOut;
        public bool IsActive => !IsTerminal;
    }

    /// <summary>
    /// Owns the job registry. It starts jobs through their runners, acts as the runner's observer,
    /// validates every status change, and notifies JobChanged subscribers.
    /// </summary>
    sealed class ThreeDTaskCoordinator : IThreeDRunObserver
    {
        public event EventHandler JobChanged;

        readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Guards the registrations dictionary and every write to job fields made in
        /// TryApplyUpdate.
        /// </summary>
        readonly object sync = new object();
        readonly Dictionary<ThreeDJobKey, Registration> registrations = new Dictionary<ThreeDJobKey, Registration>();

        public ThreeDTaskCoordinator(Func<DateTimeOffset> clock = null)
        {
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Returns null when registration is refused. Otherwise it returns the job after a rejected
        /// submission, after observation ends, or after an exception; exceptions, including
        /// cancellation, are recorded on the job as Failed instead of being rethrown.
        /// </summary>
        public async Task<ThreeDJobState> RunAsync(ThreeDRunContext context, IThreeDModeRunner runner, CancellationToken cancellationToken)
        {
            if (!TryRegister(context, runner, out var job))
                return null;
            // Created to Submitting. The job is registered by this point, so this first update is
            // accepted.
            TryApplyUpdate(new ThreeDRunUpdate(context.Key, context.ModeId,
                context.ObservationVersion, ThreeDJobStatus.Submitting));
            try
            {
                var submission = await runner.SubmitAsync(context, cancellationToken).ConfigureAwait(false);
                // A rejected submission moves the job from Submitting straight to Failed, and no
                // observation is started.
                if (!submission.Accepted)
                {
                    TryApplyUpdate(new ThreeDRunUpdate(context.Key, context.ModeId,
                        context.ObservationVersion, ThreeDJobStatus.Failed,
                        error: submission.Error, errorCode: "submission_failed"));
                    return job;
                }
                // The remote task ID is recorded together with the move to Pending. Later updates
                // that omit the ID keep it (see TryApplyUpdate).
                TryApplyUpdate(new ThreeDRunUpdate(context.Key, context.ModeId,
                    context.ObservationVersion, ThreeDJobStatus.Pending,
                    remoteTaskId: submission.RemoteTaskId, remoteStatus: "pending"));
                // The runner reports further progress back through this instance's OnRunUpdated
                // until observation finishes.
                await runner.ObserveAsync(submission.RemoteTaskId, this, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // If the job already reached a terminal state before cancellation surfaced, this
                // Failed update is rejected and the earlier outcome stands.
                TryApplyUpdate(new ThreeDRunUpdate(context.Key, context.ModeId,
                    context.ObservationVersion, ThreeDJobStatus.Failed,
                    error: "The 3D job was cancelled.", errorCode: "cancelled"));
            }
            catch (Exception ex)
            {
                // Any other runner exception is stored as a Failed status carrying the exception
                // message and the runner_failed code.
                TryApplyUpdate(new ThreeDRunUpdate(context.Key, context.ModeId,
                    context.ObservationVersion, ThreeDJobStatus.Failed,
                    error: ex.Message, errorCode: "runner_failed"));
            }
            return job;
        }

        /// <summary>
        /// Validation against the mode descriptor happens before taking the lock. Registration then
        /// fails if the key already exists, even for a finished job, or if the same account already
        /// has an active job in the same mode.
        /// </summary>
        public bool TryRegister(ThreeDRunContext context, IThreeDModeRunner runner, out ThreeDJobState job)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (runner == null) throw new ArgumentNullException(nameof(runner));
            var descriptor = ThreeDModeRegistry.FindByModeId(context.ModeId);
            // Rejects an unknown mode, invalid input, a cost that differs from the descriptor's
            // own calculation, and a non-positive observation version. For example, a context
            // claiming cost 5 when the descriptor computes 8 is refused.
            if (descriptor == null || !descriptor.ValidateInput(context.InputSnapshot).IsValid ||
                descriptor.CalculateCost(context.InputSnapshot) != context.Cost ||
                context.ObservationVersion <= 0)
            {
                job = null;
                return false;
            }
            lock (sync)
            {
                // Example: while account A has an active job in mode m, a second generation for A
                // in m is refused. A job for A in another mode, or for another account in m, is
                // allowed.
                if (registrations.ContainsKey(context.Key) ||
                    registrations.Values.Any(registration => registration.Job.IsActive &&
                        string.Equals(registration.Job.AccountId, context.Key.AccountId, StringComparison.Ordinal) &&
                        string.Equals(registration.Job.ModeId, context.ModeId, StringComparison.Ordinal)))
                {
                    job = null;
                    return false;
                }
                // The job is created and added inside the same lock as the checks, so two
                // concurrent registrations cannot both pass the duplicate test.
                job = new ThreeDJobState(context, clock());
                registrations.Add(context.Key, new Registration(job, runner));
                return true;
            }
        }

        /// <summary>
        /// Hands back the registered instance itself, so the caller sees later updates to its
        /// fields.
        /// </summary>
        public bool TryGet(ThreeDJobKey key, out ThreeDJobState job)
        {
            lock (sync)
            {
                if (registrations.TryGetValue(key, out var registration))
                {
                    job = registration.Job;
                    return true;
                }
                job = null;
                return false;
            }
        }

        /// <summary>
        /// Returns an empty list for a blank account. Otherwise the account's jobs are ordered by
        /// creation time in a fixed array; the list does not grow, but each job object stays live.
        /// </summary>
        public IReadOnlyList<ThreeDJobState> GetJobsForAccount(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return new ReadOnlyCollection<ThreeDJobState>(new ThreeDJobState[0]);
            lock (sync)
            {
                return new ReadOnlyCollection<ThreeDJobState>(registrations.Values
                    .Select(registration => registration.Job)
                    .Where(job => string.Equals(job.AccountId, accountId, StringComparison.Ordinal))
                    .OrderBy(job => job.CreatedAt)
                    .ToArray());
            }
        }

        /// <summary>
        /// Observer entry point used by runners. It discards the accept/reject result of
        /// TryApplyUpdate.
        /// </summary>
        public void OnRunUpdated(ThreeDRunUpdate update)
        {
            TryApplyUpdate(update);
        }

        /// <summary>
        /// Applies an update only if the job is registered and not terminal, the mode and
        /// observation version match, the transition is allowed, and any success carries a matching
        /// result. It returns whether the job changed.
        /// </summary>
        public bool TryApplyUpdate(ThreeDRunUpdate update)
        {
            if (update == null) return false;
            bool changed = false;
            lock (sync)
            {
                if (!registrations.TryGetValue(update.Key, out var registration))
                    return false;
                var job = registration.Job;
                // A version mismatch rejects updates from an observation other than the one the
                // job was registered with.
                if (job.IsTerminal || !string.Equals(job.ModeId, update.ModeId, StringComparison.Ordinal) ||
                    job.ObservationVersion != update.ObservationVersion)
                    return false;
                if (!IsAllowedTransition(job.Status, update.Status))
                    return false;
                // Success must carry a result whose key equals the job key and whose mode equals
                // the job's mode; otherwise the job stays where it is.
                if (update.Status == ThreeDJobStatus.Succeeded &&
                    (update.Result == null || !update.Result.Key.Equals(job.Key) ||
                    !string.Equals(update.Result.ModeId, job.ModeId, StringComparison.Ordinal)))
                    return false;
                // Every field except RemoteTaskId is overwritten, so a value missing from the
                // update clears the old one. For example, after Pending with remote ID r1, a
                // Processing update without an ID keeps r1 but replaces RemoteStatus and
                // QueuePosition.
                job.Status = update.Status;
                if (!string.IsNullOrWhiteSpace(update.RemoteTaskId))
                    job.RemoteTaskId = update.RemoteTaskId;
                job.Error = update.Error;
                job.ErrorCode = update.ErrorCode;
                job.RemoteStatus = update.RemoteStatus;
                job.QueuePosition = update.QueuePosition;
                job.ElapsedSeconds = update.ElapsedSeconds;
                job.Result = update.Result;
                // The finalization state is derived from the new status, never taken from the
                // update directly.
                job.FinalizationState = FinalizationStateFor(update.Status, update.Result);
                job.LastUpdatedAt = clock();
                changed = true;
            }
            // Subscribers are notified after the lock is released, so handlers run without holding
            // it.
            if (changed) NotifyJobChanged();
            return changed;
        }

        /// <summary>
        /// Takes a snapshot of all registrations and tells each qualifying runner once, matched by
        /// reference, to stop observing. A registration qualifies when its job is terminal, or when
        /// its mode descriptor reports verified restart recovery. An active job in an unverified or
        /// unknown mode does not cause its runner to be told, although another qualifying
        /// registration that shares that runner still will.
        /// </summary>
        public void ShutdownObservationsForApplicationExit()
        {
            Registration[] active;
            lock (sync) active = registrations.Values.ToArray();
            var runners = new List<IThreeDModeRunner>();
            foreach (var registration in active)
            {
                var descriptor = ThreeDModeRegistry.FindByModeId(registration.Job.ModeId);
                if (!registration.Job.IsTerminal &&
                    (descriptor == null || !descriptor.RestartRecoveryVerified))
                    continue;
                if (!runners.Any(runner => ReferenceEquals(runner, registration.Runner)))
                    runners.Add(registration.Runner);
            }
            foreach (var runner in runners)
                runner.ShutdownObservation(ThreeDShutdownReason.ApplicationExit);
        }

        /// <summary>
        /// A repeated status is always allowed, which lets progress-only updates through. Otherwise
        /// the order is Created, Submitting, Pending or Processing, Finalizing, Succeeded. Example:
        /// Pending to Processing is allowed; Processing back to Pending and Created to Pending are
        /// refused.
        /// </summary>
        static bool IsAllowedTransition(ThreeDJobStatus current, ThreeDJobStatus next)
        {
            if (current == next) return true;
            switch (current)
            {
                // Apart from Finalizing to Succeeded, Failed is reachable from every non-terminal
                // status. TimedOut is reachable only from Pending or Processing.
                case ThreeDJobStatus.Created: return next == ThreeDJobStatus.Submitting || next == ThreeDJobStatus.Failed;
                case ThreeDJobStatus.Submitting: return next == ThreeDJobStatus.Pending || next == ThreeDJobStatus.Processing || next == ThreeDJobStatus.Failed;
                case ThreeDJobStatus.Pending: return next == ThreeDJobStatus.Processing || next == ThreeDJobStatus.Finalizing || next == ThreeDJobStatus.Failed || next == ThreeDJobStatus.TimedOut;
                case ThreeDJobStatus.Processing: return next == ThreeDJobStatus.Finalizing || next == ThreeDJobStatus.Failed || next == ThreeDJobStatus.TimedOut;
                case ThreeDJobStatus.Finalizing: return next == ThreeDJobStatus.Succeeded || next == ThreeDJobStatus.Failed;
                default: return false;
            }
        }

        /// <summary>
        /// Finalizing maps to InProgress, Succeeded with a result to Completed, and Failed to
        /// Failed. Every other status, including TimedOut, maps to NotStarted.
        /// </summary>
        static ThreeDFinalizationState FinalizationStateFor(ThreeDJobStatus status, ThreeDTaskResult result)
        {
            if (status == ThreeDJobStatus.Finalizing) return ThreeDFinalizationState.InProgress;
            if (status == ThreeDJobStatus.Succeeded && result != null) return ThreeDFinalizationState.Completed;
            if (status == ThreeDJobStatus.Failed) return ThreeDFinalizationState.Failed;
            return ThreeDFinalizationState.NotStarted;
        }

        /// <summary>
        /// Invokes each subscriber separately, so one that throws only produces a trace line and
        /// does not stop the others from being notified.
        /// </summary>
        void NotifyJobChanged()
        {
            var handler = JobChanged;
            if (handler == null) return;
            foreach (var subscriber in handler.GetInvocationList())
            {
                try { ((EventHandler)subscriber)(this, EventArgs.Empty); }
                catch (Exception ex) { Trace.WriteLine($"3D job observer failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Pairs a job with the runner that drives it, so shutdown can reach that runner later.
        /// </summary>
        sealed class Registration
        {
            public Registration(ThreeDJobState job, IThreeDModeRunner runner)
            {
                Job = job;
                Runner = runner;
            }

            public ThreeDJobState Job { get; private set; }
            public IThreeDModeRunner Runner { get; private set; }
        }
    }

    /// <summary>
    /// Holds a mode runner together with the API instance its client adapter wraps; the other
    /// runtime classes below follow the same shape.
    /// </summary>
    sealed class TrellisSingleRuntime
    {
        public TrellisSingleRuntime(TrellisSingleRunner runner, AIDesktopTools.Server.FalTrellisAPI api)
        {
            Runner = runner ?? throw new ArgumentNullException(nameof(runner));
            Api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public TrellisSingleRunner Runner { get; private set; }
        public AIDesktopTools.Server.FalTrellisAPI Api { get; private set; }
    }

    sealed class MultiObjectsRuntime
    {
        public MultiObjectsRuntime(MultiObjectsRunner runner, AIDesktopTools.Server.MultiObjectsAPI api)
        {
            Runner = runner ?? throw new ArgumentNullException(nameof(runner));
            Api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public MultiObjectsRunner Runner { get; private set; }
        public AIDesktopTools.Server.MultiObjectsAPI Api { get; private set; }
    }

    sealed class HunyuanTurboRuntime
    {
        public HunyuanTurboRuntime(
            HunyuanTurboRunner runner,
            AIDesktopTools.Server.FalHunyuanTurboAPI api)
        {
            Runner = runner ?? throw new ArgumentNullException(nameof(runner));
            Api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public HunyuanTurboRunner Runner { get; private set; }
        public AIDesktopTools.Server.FalHunyuanTurboAPI Api { get; private set; }
    }

    sealed class SamBodyRuntime
    {
        public SamBodyRuntime(
            SamBodyRunner runner,
            AIDesktopTools.Server.FalSamBodyAPI api)
        {
            Runner = runner ?? throw new ArgumentNullException(nameof(runner));
            Api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public SamBodyRunner Runner { get; private set; }
        public AIDesktopTools.Server.FalSamBodyAPI Api { get; private set; }
    }

    sealed class TrellisMultiRuntime
    {
        public TrellisMultiRuntime(
            TrellisMultiRunner runner,
            AIDesktopTools.Server.FalTrellisAPI api)
        {
            Runner = runner ?? throw new ArgumentNullException(nameof(runner));
            Api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public TrellisMultiRunner Runner { get; private set; }
        public AIDesktopTools.Server.FalTrellisAPI Api { get; private set; }
    }

    /// <summary>
    /// Process-wide lazily created services. Lazy's default mode is ExecutionAndPublication, so
    /// each service and runtime is built once, on first access.
    /// </summary>
    static class ThreeDTaskServices
    {
        static readonly Lazy<ThreeDTaskCoordinator> coordinator =
            new Lazy<ThreeDTaskCoordinator>(() => new ThreeDTaskCoordinator());
        static readonly Lazy<ThreeDHistoryNotifier> historyNotifier =
            new Lazy<ThreeDHistoryNotifier>(() => new ThreeDHistoryNotifier());
        static readonly Lazy<ThreeDWorkspaceStore> workspaceStore =
            new Lazy<ThreeDWorkspaceStore>(() => new ThreeDWorkspaceStore());
        /// <summary>
        /// The billing notifier is not exposed directly; the one shared instance is handed to every
        /// mode runner.
        /// </summary>
        static readonly Lazy<IThreeDBillingNotifier> billingNotifier =
            new Lazy<IThreeDBillingNotifier>(ThreeDBillingNotifier.CreateDefault);
        static readonly Lazy<TrellisSingleRuntime> trellisSingle =
            new Lazy<TrellisSingleRuntime>(CreateTrellisSingle);
        static readonly Lazy<HunyuanTurboRuntime> hunyuanTurbo =
            new Lazy<HunyuanTurboRuntime>(CreateHunyuanTurbo);
        static readonly Lazy<SamBodyRuntime> samBody =
            new Lazy<SamBodyRuntime>(CreateSamBody);
        static readonly Lazy<TrellisMultiRuntime> trellisMulti =
            new Lazy<TrellisMultiRuntime>(CreateTrellisMulti);
        static readonly Lazy<MultiObjectsRuntime> multiObjects =
            new Lazy<MultiObjectsRuntime>(CreateMultiObjects);

        public static ThreeDTaskCoordinator Coordinator => coordinator.Value;
        public static ThreeDHistoryNotifier HistoryNotifier => historyNotifier.Value;
        public static ThreeDWorkspaceStore WorkspaceStore => workspaceStore.Value;
        public static TrellisSingleRuntime TrellisSingle => trellisSingle.Value;
        public static HunyuanTurboRuntime HunyuanTurbo => hunyuanTurbo.Value;
        public static SamBodyRuntime SamBody => samBody.Value;
        public static TrellisMultiRuntime TrellisMulti => trellisMulti.Value;
        public static MultiObjectsRuntime MultiObjects => multiObjects.Value;

        /// <summary>
        /// Builds the API, its client adapter, a cache, a finalization pipeline and a runner. The
        /// runner is given the pipeline wrapped in its own ThreeDResultFinalizer, so finalization
        /// deduplication applies per runtime.
        /// </summary>
        static TrellisSingleRuntime CreateTrellisSingle()
        {
            var falApi = new AIDesktopTools.Server.FalTrellisAPI();
            var client = new FalTrellisClientAdapter(falApi);
            // The cache root is read from the current directory when this runtime is first
            // requested, not when the application starts.
            var cache = new LegacyThreeDCacheStore(Environment.CurrentDirectory);
            var pipeline = new TrellisSingleFinalizationPipeline(
                client, cache, new PngThreeDThumbnailWriter(), HistoryNotifier);
            var runner = new TrellisSingleRunner(client,
                new TrellisJpegInputPreprocessor(cache), new ThreeDResultFinalizer(pipeline),
                billingNotifier.Value, null, null, null, null, "trellis_single", "FalTrellisAPI");
            return new TrellisSingleRuntime(runner, falApi);
        }

        static HunyuanTurboRuntime CreateHunyuanTurbo()
        {
            var falApi = new AIDesktopTools.Server.FalHunyuanTurboAPI();
            var client = new FalHunyuanTurboClientAdapter(falApi);
            var cache = new LegacyThreeDCacheStore(Environment.CurrentDirectory);
            // Uses the same TrellisSingleFinalizationPipeline type as the single Trellis mode,
            // with the Hunyuan client adapter.
            var pipeline = new TrellisSingleFinalizationPipeline(
                client, cache, new PngThreeDThumbnailWriter(), HistoryNotifier);
            var runner = new HunyuanTurboRunner(client,
                new TrellisJpegInputPreprocessor(cache),
                new ThreeDResultFinalizer(pipeline), billingNotifier.Value);
            return new HunyuanTurboRuntime(runner, falApi);
        }

        static SamBodyRuntime CreateSamBody()
        {
            var falApi = new AIDesktopTools.Server.FalSamBodyAPI();
            var client = new FalSamBodyClientAdapter(falApi);
            var cache = new LegacyThreeDCacheStore(Environment.CurrentDirectory);
            var pipeline = new TrellisSingleFinalizationPipeline(
                client, cache, new PngThreeDThumbnailWriter(), HistoryNotifier);
            var runner = new SamBodyRunner(client,
                new TrellisJpegInputPreprocessor(cache),
                new ThreeDResultFinalizer(pipeline), billingNotifier.Value);
            return new SamBodyRuntime(runner, falApi);
        }

        static TrellisMultiRuntime CreateTrellisMulti()
        {
            // Creates its own FalTrellisAPI instance rather than sharing the one held by the
            // single Trellis runtime.
            var falApi = new AIDesktopTools.Server.FalTrellisAPI();
            var client = new FalTrellisMultiClientAdapter(falApi);
            var cache = new LegacyThreeDCacheStore(Environment.CurrentDirectory);
            var pipeline = new TrellisSingleFinalizationPipeline(
                client, cache, new PngThreeDThumbnailWriter(), HistoryNotifier);
            var runner = new TrellisMultiRunner(client,
                new TrellisJpegInputPreprocessor(cache),
                new ThreeDResultFinalizer(pipeline), billingNotifier.Value);
            return new TrellisMultiRuntime(runner, falApi);
        }

        static MultiObjectsRuntime CreateMultiObjects()
        {
            var falApi = new AIDesktopTools.Server.MultiObjectsAPI();
            var client = new MultiObjectsClientAdapter(falApi);
            var cache = new LegacyThreeDCacheStore(Environment.CurrentDirectory);
            // The only mode wired to MultiObjectsFinalizationPipeline; every other mode uses
            // TrellisSingleFinalizationPipeline.
            var pipeline = new MultiObjectsFinalizationPipeline(
                client, cache, new PngThreeDThumbnailWriter(), HistoryNotifier);
            var runner = new MultiObjectsRunner(client,
                new TrellisJpegInputPreprocessor(cache),
                new ThreeDResultFinalizer(pipeline), billingNotifier.Value);
            return new MultiObjectsRuntime(runner, falApi);
        }
    }

    /// <summary>
    /// Derives the account ID that job keys and per-account lookups compare ordinally.
    /// </summary>
    static class ThreeDAccountIdentity
    {
        public static string GetCurrentAccountId()
        {
            var user = AIDesktopTools.Utils.Config.get()?.UserBaseInfo;
            if (user == null)
                throw new InvalidOperationException("No signed-in 3D account is available.");
            // A non-blank account name is preferred, trimmed so that surrounding spaces do not
            // create a second identity.
            if (!string.IsNullOrWhiteSpace(user.Account))
                return user.Account.Trim();
            if (string.IsNullOrWhiteSpace(user.Token))
                throw new InvalidOperationException("No signed-in 3D account is available.");
            // Without an account name, the token's SHA-256 hash is written in lowercase hex after
            // a token: prefix, giving a 70-character ID. The raw token is never used as the ID.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(user.Token));
                var builder = new System.Text.StringBuilder("token:");
                for (int index = 0; index < bytes.Length; index++)
                    builder.Append(bytes[index].ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns an empty string rather than null when the config, user or token is missing.
        /// </summary>
        public static string GetCurrentAuthenticationToken()
        {
            return AIDesktopTools.Utils.Config.get()?.UserBaseInfo?.Token ?? string.Empty;
        }
    }

    /// <summary>
    /// Stores box values exactly as given; no validation happens here, and
    /// ThreeDInputSnapshot.ValidBoxCount decides which boxes count.
    /// </summary>
    sealed class ThreeDBoxSnapshot
    {
        public ThreeDBoxSnapshot(double x, double y, double width, double height, string prompt)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Prompt = prompt ?? string.Empty;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public string Prompt { get; private set; }
    }

    /// <summary>
    /// Immutable copy of the user's input.
    /// </summary>
    sealed class ThreeDInputSnapshot
    {
        static readonly ReadOnlyCollection<string> EmptyImages = new ReadOnlyCollection<string>(Array.Empty<string>());
        static readonly ReadOnlyCollection<ThreeDBoxSnapshot> EmptyBoxes = new ReadOnlyCollection<ThreeDBoxSnapshot>(Array.Empty<ThreeDBoxSnapshot>());

        public ThreeDInputSnapshot(IEnumerable<string> imagePaths,
            IEnumerable<ThreeDBoxSnapshot> boxes = null, string prompt = null,
            int? sourceWidth = null, int? sourceHeight = null)
        {
            // Null sequences map to shared empty lists. Any other input is copied with ToArray, so
            // later edits to the source collection do not show up in the snapshot.
            ImagePaths = imagePaths == null ? EmptyImages :
                new ReadOnlyCollection<string>(imagePaths.ToArray());
            Boxes = boxes == null ? EmptyBoxes :
                new ReadOnlyCollection<ThreeDBoxSnapshot>(boxes.ToArray());
            Prompt = prompt ?? string.Empty;
            SourceWidth = sourceWidth;
            SourceHeight = sourceHeight;
        }

        public IReadOnlyList<string> ImagePaths { get; private set; }
        public IReadOnlyList<ThreeDBoxSnapshot> Boxes { get; private set; }
        public string Prompt { get; private set; }
        public int? SourceWidth { get; private set; }
        public int? SourceHeight { get; private set; }
        /// <summary>
        /// Returns the first entry even when it is blank; only an empty list yields null.
        /// </summary>
        public string PrimaryImagePath => ImagePaths.Count > 0 ? ImagePaths[0] : null;
        /// <summary>
        /// Example: ["a.png", "", null] counts 1.
        /// </summary>
        public int ValidImageCount => ImagePaths.Count(path => !string.IsNullOrWhiteSpace(path));
        /// <summary>
        /// A box counts only if it is non-null, all four values are finite, and its width and
        /// height are positive. Negative X or Y still counts; a NaN coordinate or zero width does
        /// not.
        /// </summary>
        public int ValidBoxCount => Boxes.Count(box => box != null && IsFinite(box.X) &&
            IsFinite(box.Y) && IsFinite(box.Width) && IsFinite(box.Height) &&
            box.Width > 0 && box.Height > 0);

        static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// A saved draft of one mode's input for one account, with the time it was last edited.
    /// </summary>
    sealed class ThreeDModeDraft
    {
        public ThreeDModeDraft(string accountId, string modeId,
            ThreeDInputSnapshot inputSnapshot, DateTimeOffset lastEditedAt)
        {
            AccountId = ThreeDGuard.Required(accountId, nameof(accountId));
            ModeId = ThreeDGuard.Required(modeId, nameof(modeId));
            InputSnapshot = inputSnapshot ?? throw new ArgumentNullException(nameof(inputSnapshot));
            LastEditedAt = lastEditedAt;
        }

        public string AccountId { get; private set; }
        public string ModeId { get; private set; }
        public ThreeDInputSnapshot InputSnapshot { get; private set; }
        public DateTimeOffset LastEditedAt { get; private set; }
    }
}
