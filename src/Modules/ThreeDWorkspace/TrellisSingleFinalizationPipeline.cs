/*
 * Finishes a single-model Trellis job by downloading the remote GLB into a temporary cache path
 * and passing it through GlbUtils.MakeInternalNamesUnique with the generation id. It then promotes
 * the model and writes an optional thumbnail. Last, it builds a timestamped result and notifies
 * history subscribers before returning it. Any exception along the way deletes the temporary model
 * and is rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>Downloads and persists one Trellis GLB result and publishes its immutable history metadata.</summary>
    internal sealed class TrellisSingleFinalizationPipeline : IThreeDFinalizationPipeline
    {
        private readonly IFalTrellisQueryDownloadClient client;
        private readonly IThreeDCacheStore cacheStore;
        private readonly IThreeDThumbnailWriter thumbnailWriter;
        private readonly IThreeDHistoryNotifier historyNotifier;
        private readonly Func<DateTimeOffset> clock;

        public TrellisSingleFinalizationPipeline(
            IFalTrellisQueryDownloadClient client,
            IThreeDCacheStore cacheStore,
            IThreeDThumbnailWriter thumbnailWriter,
            IThreeDHistoryNotifier historyNotifier,
            Func<DateTimeOffset> clock = null)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
            this.thumbnailWriter = thumbnailWriter ?? throw new ArgumentNullException(nameof(thumbnailWriter));
            this.historyNotifier = historyNotifier ?? throw new ArgumentNullException(nameof(historyNotifier));
            // Without a clock, the result timestamp is the current UTC time; a caller can pass its
            // own function to control it.
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public async Task<ThreeDTaskResult> ExecuteAsync(
            ThreeDFinalizationRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ThreeDJobKey jobKey = new ThreeDJobKey(request.Key.AccountId, request.Key.GenerationId);
            string temporaryPath = cacheStore.GetTemporaryModelPath(jobKey, request.ModeId);
            string thumbnailPath = cacheStore.GetThumbnailPath(jobKey, request.ModeId);
            // The temporary folder must exist before the client writes the download there.
            Directory.CreateDirectory(Path.GetDirectoryName(temporaryPath));

            try
            {
                TrellisDownloadResponse download = await client
                    .DownloadAsync(request.RemoteModelUrl, temporaryPath, cancellationToken)
                    .ConfigureAwait(false);
                // An error response becomes an IOException, with a generic message when the
                // response carries none, so it goes through the cleanup handler.
                if (download.IsError) throw new IOException(download.Error ?? "Trellis model download failed.");

                // This runs on the temporary file before promotion, so the promoted model is the
                // processed one.
                GlbUtils.MakeInternalNamesUnique(temporaryPath, request.Key.GenerationId);
                string promotedModelPath = cacheStore.PromoteTemporaryModel(jobKey, request.ModeId);
                // A failed thumbnail does not fail the job; the result just carries a null
                // thumbnail path.
                string history80Path = thumbnailWriter.TryWrite(request.InputSnapshot, thumbnailPath)
                    ? thumbnailPath : null;
                ThreeDTaskResult result = new ThreeDTaskResult(
                    jobKey,
                    request.ModeId,
                    request.InputSnapshot,
                    ThreeDViewerPayload.Single(promotedModelPath),
                    history80Path,
                    clock());
                // Subscribers are notified before the caller receives the result.
                historyNotifier.NotifyResultAvailable(result);
                return result;
            }
            catch
            {
                // Cleanup runs for every exception, including cancellation and download errors,
                // and the bare throw keeps the original stack trace.
                cacheStore.DeleteTemporaryModel(jobKey, request.ModeId);
                throw;
            }
        }
    }
}
