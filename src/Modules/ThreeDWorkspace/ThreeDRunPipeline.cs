/*
 * Contracts and status vocabulary for a 3D generation run. A preprocessor prepares input from a
 * run context, and a mode runner submits it and then observes the remote task by id, pushing each
 * update to an observer. A finalizer or finalization pipeline turns a finalization request into a
 * task result. Enums name job, finalization and shutdown states, view surfaces and viewer payload
 * kinds, and string constants label the stage at which a run failed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace;

internal interface IThreeDInputPreprocessor
{
    Task<PreparedThreeDInput> PrepareAsync(ThreeDRunContext context, CancellationToken cancellationToken);
}

internal interface IThreeDModeRunner
{
    Task<ThreeDSubmissionResult> SubmitAsync(ThreeDRunContext context, CancellationToken cancellationToken);
    Task ObserveAsync(string remoteTaskId, IThreeDRunObserver observer, CancellationToken cancellationToken);
    /// <summary>
    /// The reason enum has a single value, ApplicationExit, so this is only called for application
    /// exit.
    /// </summary>
    void ShutdownObservation(ThreeDShutdownReason reason);
}

internal interface IThreeDRunObserver
{
    void OnRunUpdated(ThreeDRunUpdate update);
}

internal interface IThreeDResultFinalizer
{
    Task<ThreeDTaskResult> FinalizeAsync(ThreeDFinalizationRequest request, CancellationToken cancellationToken);
}

internal interface IThreeDFinalizationPipeline
{
    Task<ThreeDTaskResult> ExecuteAsync(ThreeDFinalizationRequest request, CancellationToken cancellationToken);
}

internal enum ThreeDFinalizationState
{
    NotStarted,
    InProgress,
    Completed,
    Failed
}

internal enum ThreeDJobStatus
{
    Created,
    Submitting,
    Pending,
    Processing,
    Finalizing,
    Succeeded,
    Failed,
    TimedOut
}

/// <summary>
/// These string values are plain identifiers, so renaming one changes any value compared against or
/// stored with it.
/// </summary>
internal static class ThreeDRunErrorCodes
{
    public const string SubmissionFailed = "submission_failed";
    public const string ServerFailed = "server_failed";
    public const string QueryTimedOut = "query_timed_out";
    public const string FinalizationFailed = "finalization_failed";
    public const string RunnerFailed = "runner_failed";
}

internal enum ThreeDShutdownReason
{
    ApplicationExit
}

/// <summary>
/// Constants state a limit of one active job per account and mode, and allow different modes on the
/// same account to run side by side.
/// </summary>
internal static class ThreeDTaskConcurrencyPolicy
{
    public const bool AllowDifferentModesForSameAccount = true;
    public const int MaxActiveJobsPerAccountAndMode = 1;
}

internal enum ThreeDViewSurface
{
    Example,
    Input,
    JobResult,
    HistoryResult
}

internal enum ThreeDViewerPayloadKind
{
    SingleModel,
    MultiObjectAssembly
}
