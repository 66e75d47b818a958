/*
 * Finalizes a Multi-Objects result into local files and a viewer payload. When a combined model
 * URL exists, that model is downloaded to the temporary path, its internal names are made unique,
 * and it is promoted to the final path. Each assembly part is then cached into a ".parts" folder
 * beside the final model. A failed part keeps only its remote URL and does not stop the run.
 * Without a combined model, the first locally cached part is copied and promoted as the final
 * model instead. Any failure in the main sequence deletes the temporary model and rethrows, and
 * the history notifier is called only after a result has been built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Performs Multi-Objects-specific finalization: downloads the backend
    /// generated individual object models, stages the combined model for viewing,
    /// and returns an assembly-capable viewer payload.
    /// </summary>
    internal sealed class MultiObjectsFinalizationPipeline : IThreeDFinalizationPipeline
    {
        private readonly IMultiObjectsClient client;
        private readonly IThreeDCacheStore cacheStore;
        private readonly IThreeDThumbnailWriter thumbnailWriter;
        private readonly IThreeDHistoryNotifier historyNotifier;
        /// <summary>
        /// Supplies the completion time stamped on the result. It defaults to UTC now.
        /// </summary>
        private readonly Func<DateTimeOffset> clock;

        public MultiObjectsFinalizationPipeline(
            IMultiObjectsClient client,
            IThreeDCacheStore cacheStore,
            IThreeDThumbnailWriter thumbnailWriter,
            IThreeDHistoryNotifier historyNotifier,
            Func<DateTimeOffset> clock = null)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
            this.thumbnailWriter = thumbnailWriter ?? throw new ArgumentNullException(nameof(thumbnailWriter));
            this.historyNotifier = historyNotifier ?? throw new ArgumentNullException(nameof(historyNotifier));
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public async Task<ThreeDTaskResult> ExecuteAsync(
            ThreeDFinalizationRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // The job key is rebuilt from the account and generation ids, and the cache store keys
            // every path by it together with the mode id.
            ThreeDJobKey jobKey = new ThreeDJobKey(request.Key.AccountId, request.Key.GenerationId);
            string temporaryPath = cacheStore.GetTemporaryModelPath(jobKey, request.ModeId);
            string thumbnailPath = cacheStore.GetThumbnailPath(jobKey, request.ModeId);
            string tempDirectory = Path.GetDirectoryName(temporaryPath);
            // The temporary directory must exist before any download writes into it.
            Directory.CreateDirectory(tempDirectory);

            try
            {
                bool hasCombinedModel = !String.IsNullOrWhiteSpace(request.RemoteModelUrl);
                // The final path is computed even when there is no combined model, because the
                // parts folder is derived from it.
                string finalPath = cacheStore.GetFinalModelPath(jobKey, request.ModeId);

                if (hasCombinedModel)
                {
                    MultiObjectsDownloadResponse download = await client.DownloadAsync(
                        request.RemoteModelUrl,
                        temporaryPath,
                        cancellationToken).ConfigureAwait(false);
                    // A failed combined download aborts the whole finalization; the catch block
                    // below removes the temporary file.
                    if (download.IsError)
                        throw new IOException(download.Error ?? "Multi-Objects model download failed.");

                    // Internal names are rewritten using the generation id before the model is
                    // moved to its final path.
                    GlbUtils.MakeInternalNamesUnique(temporaryPath, request.Key.GenerationId);
                    finalPath = cacheStore.PromoteTemporaryModel(jobKey, request.ModeId);
                }

                IReadOnlyList<ThreeDViewerPart> assemblyParts = await CacheAssemblyPartsAsync(
                    request,
                    finalPath,
                    cancellationToken).ConfigureAwait(false);
                // Without a combined model, the final model is a copy of the first cached part.
                // This throws if no part was cached locally.
                if (!hasCombinedModel)
                    finalPath = PromoteFirstCachedPartAsFallback(
                        assemblyParts,
                        temporaryPath,
                        jobKey,
                        request.ModeId);

                // The thumbnail is optional; its path is null when the writer reports failure.
                string producedThumbnailPath = thumbnailWriter.TryWrite(
                    request.InputSnapshot,
                    thumbnailPath)
                    ? thumbnailPath
                    : null;
                ThreeDViewerPayload viewerPayload;
                // When any parts were processed, an assembly payload is built around the final
                // model. Otherwise the combined model is shown as a single model.
                if (assemblyParts.Count > 0)
                {
                    viewerPayload = ThreeDViewerPayload.Assembly(
                        assemblyParts,
                        finalPath,
                        request.AssemblyMetadataJson);
                }
                else if (hasCombinedModel)
                {
                    viewerPayload = ThreeDViewerPayload.Single(finalPath);
                }
                else
                {
                    throw new IOException("Multi-Objects result did not contain a downloadable model.");
                }
                if (viewerPayload.Kind == ThreeDViewerPayloadKind.MultiObjectAssembly)
                {
                    // Failing to save the manifest is only traced and does not fail the result.
                    try
                    {
                        ThreeDAssemblyManifestStore.Save(viewerPayload);
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(
                            "Multi-Objects assembly manifest save failed: " +
                            exception.Message);
                    }
                }
                var result = new ThreeDTaskResult(
                    jobKey,
                    request.ModeId,
                    request.InputSnapshot,
                    viewerPayload,
                    producedThumbnailPath,
                    clock());

                // History is notified only after every step above has succeeded.
                historyNotifier.NotifyResultAvailable(result);
                return result;
            }
            catch
            {
                // Every failure, cancellation included, removes the temporary model. The bare
                // throw then rethrows the original exception.
                cacheStore.DeleteTemporaryModel(jobKey, request.ModeId);
                throw;
            }
        }

        private string PromoteFirstCachedPartAsFallback(
            IReadOnlyList<ThreeDViewerPart> assemblyParts,
            string temporaryPath,
            ThreeDJobKey jobKey,
            string modeId)
        {
            // Picks the first part, in Order sequence, whose local file actually exists.
            ThreeDViewerPart cachedPart = (assemblyParts ?? new ThreeDViewerPart[0])
                .FirstOrDefault(part =>
                    part != null &&
                    !String.IsNullOrWhiteSpace(part.LocalPath) &&
                    File.Exists(part.LocalPath));
            if (cachedPart == null)
                throw new IOException("Multi-Objects returned individual models, but none could be cached locally.");

            // The part is copied rather than moved, so its own cached file stays available to the
            // assembly.
            File.Copy(cachedPart.LocalPath, temporaryPath, true);
            return cacheStore.PromoteTemporaryModel(jobKey, modeId);
        }

        /// <summary>
        /// Downloads each part with a remote URL into "&lt;final name&gt;.parts" as part_001.glb,
        /// part_002.glb and so on. It returns one entry per such part, keeping the part's Order,
        /// URL and metadata. LocalPath is null wherever caching failed.
        /// </summary>
        private async Task<IReadOnlyList<ThreeDViewerPart>> CacheAssemblyPartsAsync(
            ThreeDFinalizationRequest request,
            string combinedModelPath,
            CancellationToken cancellationToken)
        {
            if (request.AssemblyParts == null || request.AssemblyParts.Count == 0)
                return new ThreeDViewerPart[0];

            // For example, a final model at cache\abc.glb gets its parts in cache\abc.parts.
            string modelDirectory = Path.GetDirectoryName(combinedModelPath);
            string modelName = Path.GetFileNameWithoutExtension(combinedModelPath);
            string partsDirectory = Path.Combine(modelDirectory, modelName + ".parts");
            Directory.CreateDirectory(partsDirectory);

            var cachedParts = new List<ThreeDViewerPart>();
            int sequence = 0;
            foreach (ThreeDViewerPart part in request.AssemblyParts
                .Where(item => item != null)
                .OrderBy(item => item.Order))
            {
                // Cancellation is checked before each part, so a long part list stops between
                // downloads.
                cancellationToken.ThrowIfCancellationRequested();
                if (part == null || String.IsNullOrWhiteSpace(part.RemoteUrl))
                    continue;

                // The sequence counts only parts that have a URL, so file names stay consecutive
                // even when Order values have gaps.
                sequence++;
                string finalPartPath = Path.Combine(
                    partsDirectory,
                    "part_" + sequence.ToString("D3") + ".glb");
                string temporaryPartPath = finalPartPath + ".part";
                // An existing part file is reused, so a repeated finalization does not download it
                // again.
                string localPath = File.Exists(finalPartPath) ? finalPartPath : null;

                if (localPath == null)
                {
                    // A leftover partial file is removed first so the download starts clean.
                    TryDelete(temporaryPartPath);
                    try
                    {
                        MultiObjectsDownloadResponse partDownload = await client.DownloadAsync(
                            part.RemoteUrl,
                            temporaryPartPath,
                            cancellationToken).ConfigureAwait(false);
                        // A part counts as cached only if there is no reported error and the file
                        // is actually present.
                        if (!partDownload.IsError && File.Exists(temporaryPartPath))
                        {
                            // Each part gets its own name suffix, for example "<generation
                            // id>_part_2", so its internal names differ from those of the combined
                            // model and the other parts.
                            GlbUtils.MakeInternalNamesUnique(
                                temporaryPartPath,
                                request.Key.GenerationId + "_part_" + sequence);
                            // The file is moved only after the rename, so a final part file
                            // appears only once it is complete.
                            File.Move(temporaryPartPath, finalPartPath);
                            localPath = finalPartPath;
                        }
                        else
                        {
                            Trace.WriteLine(
                                "Multi-Objects part download failed; remote viewer URL will be used: " +
                                (partDownload.Error ?? part.RemoteUrl));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates; every other exception only falls back to the
                        // remote URL.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(
                            "Multi-Objects part cache failed; remote viewer URL will be used: " +
                            exception.Message);
                    }
                    finally
                    {
                        // Removes any partial file left by a failed download. After a successful
                        // move there is nothing left to delete.
                        TryDelete(temporaryPartPath);
                    }
                }

                cachedParts.Add(new ThreeDViewerPart(
                    part.Order,
                    part.RemoteUrl,
                    localPath,
                    part.MetadataJson));
            }
            return cachedParts;
        }

        /// <summary>
        /// Best-effort delete. Errors are traced, never thrown.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Multi-Objects temporary part cleanup failed: " + exception.Message);
            }
        }
    }
}
