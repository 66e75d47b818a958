/*
 * Implements the multi-image Trellis mode on top of the single-image runner.
 * FalTrellisMultiClientAdapter turns the callback-based multi submit, query and download calls of
 * FalTrellisAPI into tasks. TrellisMultiSubmissionStrategy checks the image count, prepares each
 * input, submits all their paths in one call and disposes the prepared inputs. TrellisMultiRunner
 * hands that strategy to a TrellisSingleRunner as its submit step, so submission bookkeeping,
 * billing notices, polling and finalization all come from the single-image runner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Server;
using static AIDesktopTools.Utils.HttpUtils;
using DataResponse = AIDesktopTools.DataItems.ResponseData;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    internal sealed class FalTrellisMultiClientAdapter : IFalTrellisMultiClient, IFalTrellisQueryDownloadClient
    {
        private readonly FalTrellisAPI api;

        public FalTrellisMultiClientAdapter(FalTrellisAPI api)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// The task completes when the API callback fires. A null response is reported as an error
        /// with a fixed message; otherwise the task id is read from the response's id field. A null
        /// path list is passed on as null.
        /// </summary>
        public Task<TrellisSubmissionResponse> SubmitMultiAsync(IReadOnlyList<string> imagePaths, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisSubmissionResponse>();
            api.runMulti(imagePaths == null ? null : imagePaths.ToList(), authenticationToken, response =>
            {
                completion.TrySetResult(new TrellisSubmissionResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty Trellis Multi submission response." : response.GetErrorInfo(),
                    TaskId = response == null ? null : response.GetString("id")
                });
            });
            return completion.Task;
        }

        public Task<TrellisQueryResponse> QueryAsync(string remoteTaskId, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisQueryResponse>();
            api.queryMulti(remoteTaskId, authenticationToken, response =>
            {
                // For a failed call, Error comes from the error info. For a successful call, it
                // comes from the body's error field, so a remote failure message is carried even
                // when the query itself worked. A null response gives a null status and a queue
                // position of 0.
                completion.TrySetResult(new TrellisQueryResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Trellis Multi query response."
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
                    Error = response == null ? "Empty Trellis Multi download response." : response.GetErrorInfo()
                });
            });
            return completion.Task;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits these tasks from running inline on
        /// the API callback thread. The callers complete them with TrySetResult, so a repeated
        /// callback is ignored instead of throwing.
        /// </summary>
        private static TaskCompletionSource<T> NewCompletion<T>()
        {
            return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    internal sealed class TrellisMultiSubmissionStrategy
    {
        private readonly IFalTrellisMultiClient client;
        private readonly TrellisJpegInputPreprocessor inputPreprocessor;

        public TrellisMultiSubmissionStrategy(IFalTrellisMultiClient client, TrellisJpegInputPreprocessor inputPreprocessor)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.inputPreprocessor = inputPreprocessor ?? throw new ArgumentNullException(nameof(inputPreprocessor));
        }

        public async Task<TrellisSubmissionResponse> SubmitAsync(ThreeDRunContext context, CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            // An out-of-range count returns an error response instead of throwing. The wrapping
            // runner then reports an ordinary submission failure and sends the failed-submission
            // billing notice. For example, 1 or 5 valid images are refused, while 2, 3 or 4
            // proceed.
            if (context.InputSnapshot.ValidImageCount < 2 || context.InputSnapshot.ValidImageCount > 4)
            {
                return new TrellisSubmissionResponse { IsError = true, Error = "Trellis Multi requires 2 to 4 images." };
            }

            var preparedInputs = new List<PreparedThreeDInput>();
            try
            {
                // Each ImagePaths entry is prepared with its index, one at a time and in order, so
                // the submitted path list keeps the original image order.
                for (int index = 0; index < context.InputSnapshot.ImagePaths.Count; index++)
                {
                    PreparedThreeDInput input = await inputPreprocessor
                        .PrepareAsync(context, context.InputSnapshot.ImagePaths[index], index, cancellationToken)
                        .ConfigureAwait(false);
                    preparedInputs.Add(input);
                }
                return await client
                    .SubmitMultiAsync(
                        preparedInputs.Select(input => input.Path).ToArray(),
                        context.AuthenticationToken,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Runs after the submission completes, or after any preparation failure,
                // submission failure or cancellation, so every input prepared so far is disposed.
                foreach (PreparedThreeDInput input in preparedInputs)
                {
                    input.Dispose();
                }
            }
        }
    }

    internal sealed class TrellisMultiRunner : IThreeDModeRunner
    {
        /// <summary>
        /// Because this mode id is passed to the inner runner, only contexts whose ModeId is
        /// "trellis_multi" are accepted, and billing notices use this name.
        /// </summary>
        private const string BillingApiName = "FalTrellisMultiAPI";
        private readonly TrellisSingleRunner inner;

        public TrellisMultiRunner(IFalTrellisMultiClient client, TrellisJpegInputPreprocessor inputPreprocessor,
            IThreeDResultFinalizer finalizer, IThreeDBillingNotifier billingNotifier,
            Func<DateTimeOffset> clock = null, Func<TimeSpan, CancellationToken, Task> delay = null,
            TimeSpan? pollingInterval = null, TimeSpan? queryTimeout = null)
        {
            var strategy = new TrellisMultiSubmissionStrategy(client, inputPreprocessor);
            // The client must also implement IFalTrellisQueryDownloadClient, as
            // FalTrellisMultiClientAdapter does; otherwise this cast throws InvalidCastException
            // during construction.
            inner = new TrellisSingleRunner(
                (IFalTrellisQueryDownloadClient)client,
                strategy.SubmitAsync,
                finalizer,
                billingNotifier,
                "trellis_multi",
                BillingApiName,
                clock,
                delay,
                pollingInterval,
                queryTimeout);
        }

        /// <summary>
        /// All three members forward to the inner runner, so SubmitAsync must succeed on this
        /// instance before ObserveAsync can find the task id.
        /// </summary>
        public Task<ThreeDSubmissionResult> SubmitAsync(ThreeDRunContext context, CancellationToken cancellationToken)
        {
            return inner.SubmitAsync(context, cancellationToken);
        }

        public Task ObserveAsync(string remoteTaskId, IThreeDRunObserver observer, CancellationToken cancellationToken)
        {
            return inner.ObserveAsync(remoteTaskId, observer, cancellationToken);
        }

        public void ShutdownObservation(ThreeDShutdownReason reason)
        {
            inner.ShutdownObservation(reason);
        }
    }
}
