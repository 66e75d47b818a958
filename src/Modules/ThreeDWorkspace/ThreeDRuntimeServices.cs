/*
 * Provides runtime services for the 3D workspace. A manifest store records the parts of a
 * multi-object assembly in a JSON file beside its combined model and reads it back. A billing
 * notifier reports each submission's success or failure at most once per job key. A cache store
 * maps job keys to model, input and thumbnail paths under a per-mode folder and promotes a
 * finished temporary download to its final name. The interfaces at the end describe these services
 * and two more for history and thumbnails.
 */
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AIDesktopTools.Modules.ThreeDWorkspace {
    /// <summary>
    /// Manifests are written with version 1, and TryLoad ignores a manifest with any other version.
    /// </summary>
    internal static class ThreeDAssemblyManifestStore {
        private const int CurrentVersion = 1;

        /// <summary>
        /// Writes nothing unless the payload is a multi-object assembly with a combined fallback
        /// path; the manifest is placed next to that combined model.
        /// </summary>
        public static void Save(ThreeDViewerPayload payload) {
            if (payload == null ||
                payload.Kind != ThreeDViewerPayloadKind.MultiObjectAssembly ||
                string.IsNullOrWhiteSpace(payload.CombinedFallbackPath)) {
                return;
            }

            // For a combined model C:\cache\multi\a.glb the manifest is
            // C:\cache\multi\a.glb.assembly.json, and part files are stored relative to
            // C:\cache\multi.
            string manifestPath = GetManifestPath(payload.CombinedFallbackPath);
            string directory = Path.GetDirectoryName(manifestPath);
            Directory.CreateDirectory(directory);
            var parts = new JArray();
            foreach (ThreeDViewerPart part in payload.Parts.OrderBy(item => item.Order)) {
                if (part == null) {
                    continue;
                }

                // Every part keeps its order, but local_file is written only for a file that
                // exists, so a part may end up with just remote_url, metadata or nothing else.
                var item = new JObject { ["order"] = part.Order };
                if (!string.IsNullOrWhiteSpace(part.LocalPath) && File.Exists(part.LocalPath)) {
                    item["local_file"] = MakeRelativePath(directory, Path.GetFullPath(part.LocalPath));
                }
                if (!string.IsNullOrWhiteSpace(part.RemoteUrl)) {
                    item["remote_url"] = part.RemoteUrl;
                }
                // Metadata that is not valid JSON is left out instead of failing the save;
                // assembly metadata below is handled the same way.
                if (!string.IsNullOrWhiteSpace(part.MetadataJson)) {
                    try {
                        item["metadata"] = JToken.Parse(part.MetadataJson);
                    } catch (JsonException) {
                    }
                }
                parts.Add(item);
            }

            var manifest = new JObject {
                ["version"] = CurrentVersion,
                ["parts"] = parts
            };
            if (!string.IsNullOrWhiteSpace(payload.AssemblyMetadataJson)) {
                try {
                    manifest["assembly_metadata"] = JToken.Parse(payload.AssemblyMetadataJson);
                } catch (JsonException) {
                }
            }

            // The manifest is written in full to a ".part" file and then moved or swapped into
            // place, so a reader never sees a half-written manifest; the text is UTF-8 without a
            // byte-order mark.
            string temp = manifestPath + ".part";
            File.WriteAllText(
                temp,
                manifest.ToString(Formatting.None),
                new UTF8Encoding(false));
            if (File.Exists(manifestPath)) {
                File.Replace(temp, manifestPath, null);
            } else {
                File.Move(temp, manifestPath);
            }
        }

        /// <summary>
        /// Returns true only when the combined model and its manifest both exist, the version is 1
        /// and at least one part has a usable local file or remote URL; any read or parse error
        /// gives false with a null payload.
        /// </summary>
        public static bool TryLoad(string combinedModelPath, out ThreeDViewerPayload payload) {
            payload = null;
            if (string.IsNullOrWhiteSpace(combinedModelPath) || !File.Exists(combinedModelPath)) {
                return false;
            }

            string manifestPath = GetManifestPath(combinedModelPath);
            if (!File.Exists(manifestPath)) {
                return false;
            }

            try {
                var manifest = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
                if (manifest.Value<int?>("version") != CurrentVersion) {
                    return false;
                }

                string baseDirectory = Path.GetDirectoryName(manifestPath);
                if (!(manifest["parts"] is JArray array)) {
                    return false;
                }

                var parts = new List<ThreeDViewerPart>();
                foreach (JObject item in array.OfType<JObject>()) {
                    // local_file is resolved against the manifest's folder and dropped if it
                    // leaves that folder or the file is gone; a part left with neither path nor
                    // URL is skipped.
                    string localPath = ResolveRelativePath(baseDirectory, item.Value<string>("local_file"));
                    string remoteUrl = item.Value<string>("remote_url");
                    if (string.IsNullOrWhiteSpace(localPath) && string.IsNullOrWhiteSpace(remoteUrl)) {
                        continue;
                    }

                    // A missing order falls back to the number of parts kept so far, so a third
                    // kept part without an order gets 2.
                    parts.Add(new ThreeDViewerPart(
                        item.Value<int?>("order") ?? parts.Count,
                        remoteUrl,
                        localPath,
                        item["metadata"]?.ToString(Formatting.None)));
                }
                if (parts.Count == 0) {
                    return false;
                }

                payload = ThreeDViewerPayload.Assembly(
                    parts,
                    combinedModelPath,
                    manifest["assembly_metadata"]?.ToString(Formatting.None));
                return true;
            } catch (Exception) {
                payload = null;
                return false;
            }
        }

        internal static string GetManifestPath(string combinedModelPath) {
            return Path.GetFullPath(combinedModelPath) + ".assembly.json";
        }

        /// <summary>
        /// The base needs a trailing separator, or Uri treats its last folder as a file name:
        /// against C:\cache\multi\, the file C:\cache\multi\parts\p.glb becomes parts\p.glb.
        /// Unescaping turns %20 and other escapes back into literal characters.
        /// </summary>
        private static string MakeRelativePath(string baseDirectory, string targetPath) {
            var baseUri = new Uri(AppendDirectorySeparator(Path.GetFullPath(baseDirectory)));
            var targetUri = new Uri(targetPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }

        private static string ResolveRelativePath(string baseDirectory, string relativePath) {
            // Rooted paths are rejected, so a stored path can only resolve relative to the base
            // directory.
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) {
                return null;
            }
            string normalizedBase = AppendDirectorySeparator(Path.GetFullPath(baseDirectory));
            string candidate = Path.GetFullPath(Path.Combine(normalizedBase, relativePath));
            // A value such as ..\other.glb resolves outside the base and fails this
            // case-insensitive prefix test, as does a file that no longer exists.
            if (!candidate.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(candidate)) {
                return null;
            }
            return candidate;
        }

        private static string AppendDirectorySeparator(string path) {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// Makes at most one billing callback per job key over the notifier's lifetime, for whichever
    /// of success or failure is reported first.
    /// </summary>
    internal sealed class ThreeDBillingNotifier : IThreeDBillingNotifier {
        private readonly Action scoreRefresh;
        private readonly Action<string> submissionAbort;
        private readonly object sync = new object();
        /// <summary>
        /// Keys are never removed, and sync guards the set so that concurrent notifications for one
        /// key settle it only once.
        /// </summary>
        private readonly HashSet<ThreeDJobKey> settledSubmissions = new HashSet<ThreeDJobKey>();

        public ThreeDBillingNotifier(Action scoreRefresh, Action<string> submissionAbort) {
            this.scoreRefresh = scoreRefresh ?? throw new ArgumentNullException(nameof(scoreRefresh));
            this.submissionAbort = submissionAbort ?? throw new ArgumentNullException(nameof(submissionAbort));
        }

        /// <summary>
        /// The default callbacks run a score refresh, or an abort event carrying the API name, on
        /// the main thread through SysUtils.RunOnMain.
        /// </summary>
        public static ThreeDBillingNotifier CreateDefault() {
            return new ThreeDBillingNotifier(
                () => SysUtils.RunOnMain(Extends.MsgBroadcaster.UpdateScoreEvent),
                apiName => SysUtils.RunOnMain(() => Extends.MsgBroadcaster.GeningAbortEvent(apiName)));
        }

        /// <summary>
        /// Returns false without calling anything if the key is already settled; apiName must still
        /// be non-blank, although only the failure path passes it on.
        /// </summary>
        public bool NotifySubmissionSucceeded(ThreeDJobKey key, string apiName) {
            ThreeDGuard.Required(apiName, nameof(apiName));
            if (!TrySettle(key)) {
                return false;
            }

            // A throwing callback is traced and swallowed; the key stays settled and true is still
            // returned.
            try {
                scoreRefresh();
            } catch (Exception exception) {
                System.Diagnostics.Trace.WriteLine(
                    "3D score refresh notification failed: " + exception.Message);
            }
            return true;
        }

        public bool NotifySubmissionFailed(ThreeDJobKey key, string apiName) {
            apiName = ThreeDGuard.Required(apiName, nameof(apiName));
            if (!TrySettle(key)) {
                return false;
            }

            try {
                submissionAbort(apiName);
            } catch (Exception exception) {
                System.Diagnostics.Trace.WriteLine(
                    "3D submission abort notification failed: " + exception.Message);
            }
            return true;
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so only the first caller settles
        /// it.
        /// </summary>
        private bool TrySettle(ThreeDJobKey key) {
            lock (sync) {
                return settledSubmissions.Add(key);
            }
        }
    }

    /// <summary>
    /// Lays out cache files as modelcache, then the mode's cache folder, then the generation id
    /// plus a fixed suffix, under the application base directory.
    /// </summary>
    internal sealed class LegacyThreeDCacheStore : IThreeDCacheStore {
        private readonly string modelCacheRoot;

        public LegacyThreeDCacheStore(string applicationBaseDirectory) {
            applicationBaseDirectory = ThreeDGuard.Required(
                applicationBaseDirectory,
                nameof(applicationBaseDirectory));
            modelCacheRoot = Path.Combine(applicationBaseDirectory, "modelcache");
        }

        /// <summary>
        /// An unknown mode id throws ArgumentOutOfRangeException instead of using a default folder.
        /// </summary>
        public string GetModeDirectory(string modeId) {
            ThreeDModeDescriptor descriptor = ThreeDModeRegistry.FindByModeId(modeId);
            if (descriptor == null) {
                throw new ArgumentOutOfRangeException(nameof(modeId), modeId, "Unknown 3D mode.");
            }
            return Path.Combine(modelCacheRoot, descriptor.CacheDirectoryName);
        }

        /// <summary>
        /// For generation id g1 the four paths are g1.glb.part, g1.input.jpg, g1.glb and g1.png in
        /// the mode's folder; each call checks the id first.
        /// </summary>
        public string GetTemporaryModelPath(ThreeDJobKey key, string modeId) {
            return Path.Combine(GetModeDirectory(modeId), SafeGenerationId(key.GenerationId) + ".glb.part");
        }

        public string GetTemporaryInputPath(ThreeDJobKey key, string modeId) {
            return Path.Combine(GetModeDirectory(modeId), SafeGenerationId(key.GenerationId) + ".input.jpg");
        }

        public string GetFinalModelPath(ThreeDJobKey key, string modeId) {
            return Path.Combine(GetModeDirectory(modeId), SafeGenerationId(key.GenerationId) + ".glb");
        }

        public string GetThumbnailPath(ThreeDJobKey key, string modeId) {
            return Path.Combine(GetModeDirectory(modeId), SafeGenerationId(key.GenerationId) + ".png");
        }

        /// <summary>
        /// An existing final model wins: the temporary file is deleted and the existing path
        /// returned. Otherwise the temporary model must exist, or FileNotFoundException is thrown.
        /// </summary>
        public string PromoteTemporaryModel(ThreeDJobKey key, string modeId) {
            string temporaryPath = GetTemporaryModelPath(key, modeId);
            string finalPath = GetFinalModelPath(key, modeId);
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath));
            if (File.Exists(finalPath)) {
                DeleteIfExists(temporaryPath);
                return finalPath;
            }
            if (!File.Exists(temporaryPath)) {
                throw new FileNotFoundException("The temporary 3D model does not exist.", temporaryPath);
            }

            // File.Move never replaces an existing final model. If an equivalent
            // model appears between the existence check above and here, keep the
            // cache authoritative and discard the redundant partial download.
            try {
                File.Move(temporaryPath, finalPath);
            } catch (IOException) {
                if (!File.Exists(finalPath)) {
                    throw;
                }
                DeleteIfExists(temporaryPath);
            }
            return finalPath;
        }

        public void DeleteTemporaryModel(ThreeDJobKey key, string modeId) {
            DeleteIfExists(GetTemporaryModelPath(key, modeId));
        }

        /// <summary>
        /// Rejects ids unusable as a single file name: ".", "..", a trailing dot or space,
        /// characters below 32, and any of &lt; &gt; : " / \ | ? *; for example "a/b" throws
        /// ArgumentException.
        /// </summary>
        private static string SafeGenerationId(string generationId) {
            generationId = ThreeDGuard.Required(generationId, nameof(generationId));
            if (generationId == "." ||
                generationId == ".." ||
                generationId.EndsWith(".", StringComparison.Ordinal) ||
                generationId.EndsWith(" ", StringComparison.Ordinal) ||
                generationId.Any(character => character < 32 || "<>:\"/\\|?*".IndexOf(character) >= 0)) {
                throw new ArgumentException("GenerationId is not a safe file name.", nameof(generationId));
            }
            return generationId;
        }

        private static void DeleteIfExists(string path) {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Temporary, final, input and thumbnail paths all derive from the job key and mode id, as
    /// LegacyThreeDCacheStore shows.
    /// </summary>
    internal interface IThreeDCacheStore
    {
        string GetModeDirectory(string modeId);

        string GetTemporaryModelPath(ThreeDJobKey key, string modeId);

        string GetTemporaryInputPath(ThreeDJobKey key, string modeId);

        string GetFinalModelPath(ThreeDJobKey key, string modeId);

        string GetThumbnailPath(ThreeDJobKey key, string modeId);

        string PromoteTemporaryModel(ThreeDJobKey key, string modeId);

        void DeleteTemporaryModel(ThreeDJobKey key, string modeId);
    }

    internal interface IThreeDBillingNotifier
    {
        /// <summary>
        /// ThreeDBillingNotifier returns true only for the call that first settles the key.
        /// </summary>
        bool NotifySubmissionSucceeded(ThreeDJobKey key, string apiName);

        bool NotifySubmissionFailed(ThreeDJobKey key, string apiName);
    }

    internal interface IThreeDHistoryNotifier
    {
        void NotifyResultAvailable(ThreeDTaskResult result);
    }

    internal interface IThreeDThumbnailWriter
    {
        bool TryWrite(ThreeDInputSnapshot inputSnapshot, string destinationPath);
    }
}
