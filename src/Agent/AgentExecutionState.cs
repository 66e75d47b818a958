/*
 * Holds per-session agent state that several threads may touch: a credit balance with a
 * check-and-deduct step, a snapshot of tool prices, and the attached images with a lookup from
 * remote URLs to local files. The balance has one lock and the attachment data another, so credit
 * checks and image lookups never wait on each other. Callers fill ToolCosts and the score, then
 * call TryReserveToolCost before each tool runs; SetAttachedImages replaces the attachment data
 * that ResolveAttachedImagePath and the getters read.
 */
using AIDesktopTools.DataItems;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 单次 Agent 会话的执行期状态：用户积分、当前请求的工具定价、单次取消令牌。
    /// </summary>
    public class AgentExecutionState
    {
        private readonly object _scoreLock = new object();

        /// <summary>
        /// -1 means the balance is unknown; while it stays negative TryReserveToolCost neither
        /// blocks nor deducts anything.
        /// </summary>
        private int _userScore = -1;
        private readonly object _attachmentLock = new object();
        /// <summary>
        /// Both collections are replaced as whole objects under _attachmentLock by
        /// SetAttachedImages and never edited in place, so a reader holding the lock sees one
        /// consistent pair.
        /// </summary>
        private List<string> _attachedImagePaths = new List<string>();
        private Dictionary<string, string> _remoteImageUrlToLocalPath =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>当前执行任务ID，用于工具结果的缓存与上传</summary>
        public string CurrentTaskId { get; set; }

        /// <summary>当前请求的取消令牌</summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>当前请求的工具积分快照：toolName -> cost</summary>
        public ConcurrentDictionary<string, int> ToolCosts { get; set; }

        public AgentExecutionState()
        {
            // Case-insensitive keys let a price be found however the tool name is cased.
            ToolCosts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        public int GetUserScore()
        {
            lock (_scoreLock)
                return _userScore;
        }

        public void SetUserScore(int value)
        {
            lock (_scoreLock)
                _userScore = value;
        }

        /// <summary>
        /// 尝试预估扣除工具积分。字段读取与扣分在同一把锁内完成，避免 TOCTOU。
        /// 返回 true 表示允许执行；false 表示积分不足，应拒绝执行。
        /// </summary>
        public bool TryReserveToolCost(string toolName, out int currentScore, out int toolCost)
        {
            return TryReserveToolCost(toolName, overrideCost: null, out currentScore, out toolCost);
        }

        /// <summary>
        /// 按实际工具参数预估积分并预扣。传入覆盖积分时不查询工具定价。
        /// </summary>
        public bool TryReserveToolCost(string toolName, int? overrideCost, out int currentScore, out int toolCost)
        {
            // A negative override is clamped to 0. Without an override the price table decides,
            // and a tool missing from it gets cost 0 because TryGetValue writes the default on a
            // miss.
            toolCost = Math.Max(0, overrideCost ?? 0);
            if (!overrideCost.HasValue && !string.IsNullOrEmpty(toolName))
                ToolCosts.TryGetValue(toolName, out toolCost);

            lock (_scoreLock)
            {
                currentScore = _userScore;
                // Example: balance 3 and cost 4 returns false with currentScore 3 and nothing
                // deducted; balance 10 and cost 4 leaves 6 and reports 6. A zero cost or an
                // unknown (-1) balance passes with the balance unchanged.
                if (_userScore >= 0 && toolCost > 0 && _userScore < toolCost)
                    return false;
                if (_userScore >= 0 && toolCost > 0)
                {
                    _userScore = Math.Max(0, _userScore - toolCost);
                    currentScore = _userScore;
                }
                return true;
            }
        }

        public void SetAttachedImages(
            IEnumerable<string> localPaths,
            IDictionary<string, string> remoteUrlToLocalPath)
        {
            // Blank or whitespace paths are dropped; the rest keep their order and any duplicates.
            List<string> normalizedPaths = new List<string>();
            if (localPaths != null)
            {
                foreach (string localPath in localPaths)
                {
                    if (!string.IsNullOrWhiteSpace(localPath))
                        normalizedPaths.Add(localPath);
                }
            }

            Dictionary<string, string> normalizedMap = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            if (remoteUrlToLocalPath != null)
            {
                foreach (KeyValuePair<string, string> pair in remoteUrlToLocalPath)
                    AddRemoteImageAlias(normalizedMap, pair.Key, pair.Value);
            }

            // The new collections are built outside the lock and swapped in together, so readers
            // never see a list from one call paired with a map from another.
            lock (_attachmentLock)
            {
                _attachedImagePaths = normalizedPaths;
                _remoteImageUrlToLocalPath = normalizedMap;
            }
        }

        public string ResolveAttachedImagePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            lock (_attachmentLock)
            {
                string localPath;
                // Exact case-insensitive match first, then the query- and fragment-free form, so a
                // URL that differs from a stored one only after its path still resolves.
                if (_remoteImageUrlToLocalPath.TryGetValue(value, out localPath))
                    return localPath;

                string normalized = NormalizeRemoteImageUrl(value);
                if (!string.IsNullOrEmpty(normalized) &&
                    _remoteImageUrlToLocalPath.TryGetValue(normalized, out localPath))
                {
                    return localPath;
                }
            }

            // Unmatched input comes back unchanged, so callers can pass any value through.
            return value;
        }

        public bool TryGetSingleAttachedImagePath(out string path)
        {
            lock (_attachmentLock)
            {
                // Zero or several attachments both count as no single image.
                if (_attachedImagePaths.Count == 1)
                {
                    path = _attachedImagePaths[0];
                    return true;
                }
            }

            path = null;
            return false;
        }

        public IReadOnlyList<string> GetAttachedImagePaths()
        {
            // Returns a copy so callers can iterate without holding the lock.
            lock (_attachmentLock)
                return new List<string>(_attachedImagePaths);
        }

        private static void AddRemoteImageAlias(
            Dictionary<string, string> map,
            string remoteUrl,
            string localPath)
        {
            if (map == null || string.IsNullOrWhiteSpace(remoteUrl) ||
                string.IsNullOrWhiteSpace(localPath))
            {
                return;
            }

            // Each URL is stored both as given and in normalized form; a later pair with the same
            // key overwrites the earlier one.
            map[remoteUrl] = localPath;
            string normalized = NormalizeRemoteImageUrl(remoteUrl);
            if (!string.IsNullOrEmpty(normalized))
                map[normalized] = localPath;
        }

        private static string NormalizeRemoteImageUrl(string value)
        {
            Uri uri;
            // Relative strings and non-HTTP(S) schemes, such as file paths, give null and so add
            // no normalized alias.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
                return null;

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Keeps scheme, host, port and path, dropping the query and fragment.
            return uri.GetLeftPart(UriPartial.Path);
        }
    }
}
