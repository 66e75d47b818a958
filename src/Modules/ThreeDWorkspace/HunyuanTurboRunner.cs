/*
 * Runs Hunyuan Turbo jobs by forwarding every call to a TrellisSingleRunner. That runner is built
 * once in the constructor with the mode id "hunyuan_turbo" and the API name "FalHunyuanTurboAPI".
 * This class adds no logic of its own: submission, observation and shutdown all pass straight
 * through, so the behaviour, polling and timeouts are those of the inner runner.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Executes the Hunyuan Turbo submit and query operations.
    /// Hunyuan Turbo is a single-image, single-GLB mode.
    /// </summary>
    internal sealed class HunyuanTurboRunner : IThreeDModeRunner
    {
        /// <summary>
        /// Single delegate instance. It is created in the constructor and shared by submission and
        /// observation.
        /// </summary>
        private readonly TrellisSingleRunner inner;

        public HunyuanTurboRunner(
            IFalTrellisClient client,
            IThreeDInputPreprocessor inputPreprocessor,
            IThreeDResultFinalizer finalizer,
            IThreeDBillingNotifier billingNotifier,
            Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            TimeSpan? pollingInterval = null,
            TimeSpan? queryTimeout = null)
        {
            // Optional clock, delay, polling interval and timeout are forwarded unchanged even
            // when they are null, so any defaulting is left to the inner runner.
            inner = new TrellisSingleRunner(
                client,
                inputPreprocessor,
                finalizer,
                billingNotifier,
                clock,
                delay,
                pollingInterval,
                queryTimeout,
                "hunyuan_turbo",
                "FalHunyuanTurboAPI");
        }

        public Task<ThreeDSubmissionResult> SubmitAsync(
            ThreeDRunContext context,
            CancellationToken cancellationToken)
        {
            return inner.SubmitAsync(context, cancellationToken);
        }

        public Task ObserveAsync(
            string remoteTaskId,
            IThreeDRunObserver observer,
            CancellationToken cancellationToken)
        {
            return inner.ObserveAsync(remoteTaskId, observer, cancellationToken);
        }

        public void ShutdownObservation(ThreeDShutdownReason reason)
        {
            inner.ShutdownObservation(reason);
        }
    }
}
