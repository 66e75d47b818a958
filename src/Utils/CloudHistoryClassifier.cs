using System;
using System.IO;
using System.Linq;
using AIDesktopTools.Modules;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Sorts the cloud history's records: which addresses can be fetched, which records are videos,
    /// and which 3D model type a record's api_type stands for.
    /// </summary>
    public static class CloudHistoryClassifier
    {
        private static readonly string[] VideoExtensions = { ".mp4", ".webm", ".mov", ".avi", ".mkv" };

        /// <summary>
        /// Only an absolute http or https address counts; blank or relative text does not.
        /// </summary>
        public static bool TryGetRemoteMediaUri(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed))
            {
                return false;
            }
            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            uri = parsed;
            return true;
        }

        /// <summary>
        /// The extension of the address's path, query left out, e.g. ".mp4"; the fallback when the
        /// path has none.
        /// </summary>
        public static string GetRemoteExtension(string url, string fallback)
        {
            if (!TryGetRemoteMediaUri(url, out var uri))
            {
                return fallback;
            }
            string extension = Path.GetExtension(uri.AbsolutePath);
            return string.IsNullOrEmpty(extension) ? fallback : extension.ToLowerInvariant();
        }

        /// <summary>
        /// A record is a video when its file has a video extension or its generator makes videos.
        /// </summary>
        public static bool IsVideoRecord(string url, string genType)
        {
            if (VideoExtensions.Contains(GetRemoteExtension(url, ""), StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
            return !string.IsNullOrEmpty(genType) && genType.IndexOf("video", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The history model type of the 3D mode with this API name; an unknown name stays as it is.
        /// </summary>
        public static string MapModelApiType(string apiType)
        {
            return ThreeDModeRegistry.FindByApiName(apiType)?.HistoryModelType ?? apiType ?? "";
        }
    }
}
