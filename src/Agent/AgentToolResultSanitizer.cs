/*
 * Prepares tool results for a model provider or the UI by replacing strings that look like image
 * data with a placeholder, shrinking oversized results and collecting local file paths.
 * SanitizeForProvider first tries to parse the text as JSON and rebuild it with image payloads
 * omitted, falling back to plain-text cleanup. If the result is still over the byte limit, it
 * keeps a fixed set of top-level keys, and as a last resort it wraps the first 4000 characters in
 * a summary object. ExtractLocalPaths merges paths from marker lines and from path-named JSON
 * fields. The class holds no state, and McpImageResultNormalizer decides what counts as an image
 * URI, base64, a path field or a normalized path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    internal static class AgentToolResultSanitizer
    {
        /// <summary>
        /// The limit is 48 × 1024 and is counted in UTF-8 bytes, not characters.
        /// </summary>
        public const int DefaultMaxProviderBytes = 49152;

        public static string SanitizeForProvider(string result, int maxBytes = DefaultMaxProviderBytes)
        {
            // Null becomes an empty string and empty input is returned as is, so callers never
            // receive null.
            if (string.IsNullOrEmpty(result))
                return result ?? "";

            var sanitized = TrySanitizeJson(result);
            if (sanitized == null)
                sanitized = SanitizePlainText(result);

            // Bytes are counted, not characters, so 20000 CJK characters at 3 bytes each (60000
            // bytes) exceed the default limit.
            if (Encoding.UTF8.GetByteCount(sanitized) <= maxBytes)
                return sanitized;

            // This succeeds only when the sanitized text is a JSON object; arrays and plain text
            // make the parse throw, so null comes back and the code falls through.
            var light = TryBuildLightJson(sanitized, maxBytes);
            if (!string.IsNullOrEmpty(light))
                return light;

            // The cut is 4000 characters whatever maxBytes is, and the cut text passes through
            // SanitizePlainText again before it is wrapped with a _truncated flag.
            var cut = sanitized.Length > 4000 ? sanitized.Substring(0, 4000) : sanitized;
            return new JObject
            {
                ["summary"] = SanitizePlainText(cut),
                ["_truncated"] = true
            }.ToString(Formatting.None);
        }

        public static string BuildDisplayPreview(string result, int maxChars)
        {
            if (string.IsNullOrEmpty(result))
                return result ?? "";

            // Only text that hints at image data is sanitized, with a byte budget of eight times
            // maxChars but at least 4096: maxChars 200 gives 4096 and 1000 gives 8000. Other text
            // is shown raw.
            var sanitized = ContainsImagePayloadHint(result)
                ? SanitizeForProvider(result, Math.Max(4096, maxChars * 8))
                : result;

            // A maxChars of zero or less disables the cut; a cut result gains "\n..." and so can
            // run to maxChars + 4 characters.
            if (maxChars > 0 && sanitized.Length > maxChars)
                return sanitized.Substring(0, maxChars) + "\n...";
            return sanitized;
        }

        public static List<string> ExtractLocalPaths(string result)
        {
            var paths = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(result))
                return paths;

            // Marker lines are scanned first, so their paths come first, and the shared seen set
            // keeps any later duplicate out.
            ExtractMarkerPaths(result, paths, seen);
            ExtractJsonPaths(result, paths, seen);
            return paths;
        }

        private static string TrySanitizeJson(string result)
        {
            var trimmed = result.Trim();
            // Returning null for text not starting with { or [, or failing to parse, sends the
            // caller to the plain-text path. Success yields compact JSON, dropping the original
            // whitespace.
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) && !trimmed.StartsWith("[", StringComparison.Ordinal))
                return null;

            try
            {
                return SanitizeToken(JToken.Parse(trimmed), false, null).ToString(Formatting.None);
            }
            catch
            {
                return null;
            }
        }

        private static JToken SanitizeToken(JToken token, bool imageContext, string propertyName)
        {
            if (token == null || token.Type == JTokenType.Null)
                return JValue.CreateNull();

            if (token.Type == JTokenType.String)
            {
                var text = token.ToString();
                if (ShouldOmitStringPayload(propertyName, text, imageContext))
                    return new JValue("[image data omitted]");
                return new JValue(text);
            }

            if (token is JArray arr)
            {
                var copy = new JArray();
                // Array items inherit the array's property name, so strings inside "images": [...]
                // are judged by that name.
                foreach (var item in arr)
                    copy.Add(SanitizeToken(item, imageContext, propertyName));
                return copy;
            }

            if (token is JObject obj)
            {
                var childImageContext = imageContext || IsImageContextObject(obj) || PropertyNameImpliesImage(propertyName);
                var copy = new JObject();
                foreach (var prop in obj.Properties())
                {
                    var childContext = childImageContext || PropertyNameImpliesImage(prop.Name);
                    copy[prop.Name] = SanitizeToken(prop.Value, childContext, prop.Name);
                }
                return copy;
            }

            // Numbers, booleans and other scalar tokens are copied unchanged.
            return token.DeepClone();
        }

        private static bool ShouldOmitStringPayload(string fieldName, string value, bool imageContext)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // A data:image URI is omitted in any field; other strings only when the field counts
            // as an image payload in this context and the value looks like base64.
            if (McpImageResultNormalizer.IsDataImageUri(value))
                return true;

            if (!McpImageResultNormalizer.IsImagePayloadField(fieldName, imageContext))
                return false;

            return McpImageResultNormalizer.LooksLikeBase64(value);
        }

        private static string SanitizePlainText(string result)
        {
            if (string.IsNullOrEmpty(result))
                return result ?? "";

            if (McpImageResultNormalizer.IsDataImageUri(result))
            {
                return new JObject
                {
                    ["summary"] = "Image data omitted from tool result.",
                    ["_image_data_omitted"] = true
                }.ToString(Formatting.None);
            }

            if (!ContainsImagePayloadHint(result))
                return result;

            var cleaned = result;
            // Only the first data:image/ occurrence is replaced, up to the next line break or
            // quote or the end, so `see "data:image/png;base64,AAA" ok` becomes `see "[image data
            // omitted]" ok`.
            var dataUriIndex = cleaned.IndexOf("data:image/", StringComparison.OrdinalIgnoreCase);
            if (dataUriIndex >= 0)
            {
                var end = cleaned.IndexOfAny(new[] { '\r', '\n', '"', '\'' }, dataUriIndex);
                if (end < 0)
                    end = cleaned.Length;
                cleaned = cleaned.Substring(0, dataUriIndex) + "[image data omitted]" + cleaned.Substring(end);
            }

            return cleaned;
        }

        private static string TryBuildLightJson(string sanitized, int maxBytes)
        {
            try
            {
                var root = JObject.Parse(sanitized);
                var light = new JObject();
                // Only these top-level keys are kept, and only when present and non-null. Values
                // are copied whole, so one large "text" value can still push the result past
                // maxBytes and yield null.
                var keys = new[] { "success", "status", "summary", "message", "text", "description", "output_urls", "image_url", "task_id", "error", "pending", "count", "images", "local_path", "image_path", "file_path" };
                foreach (var key in keys)
                {
                    if (root[key] != null && root[key].Type != JTokenType.Null)
                        light[key] = root[key].DeepClone();
                }
                light["_truncated"] = true;
                var json = light.ToString(Formatting.None);
                return Encoding.UTF8.GetByteCount(json) <= maxBytes ? json : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool ContainsImagePayloadHint(string result)
        {
            if (string.IsNullOrEmpty(result))
                return false;

            // All checks ignore case; && binds tighter than ||, so "source" counts only together
            // with "data".
            return result.IndexOf("data:image/", StringComparison.OrdinalIgnoreCase) >= 0
                || result.IndexOf("image_base64", StringComparison.OrdinalIgnoreCase) >= 0
                || result.IndexOf("image_data", StringComparison.OrdinalIgnoreCase) >= 0
                || result.IndexOf("\"source\"", StringComparison.OrdinalIgnoreCase) >= 0 && result.IndexOf("\"data\"", StringComparison.OrdinalIgnoreCase) >= 0
                || result.IndexOf("\"blob\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ExtractMarkerPaths(string result, List<string> paths, HashSet<string> seen)
        {
            // CRLF and lone CR become LF so the split works for any line ending.
            var lines = result.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // The markers include full-width colon variants.
            var markers = new[] { "图片已保存到:", "图片已保存到：", "已保存到:", "已保存到：", "Image saved to:" };
            foreach (var line in lines)
            {
                foreach (var marker in markers)
                {
                    var idx = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0)
                        continue;
                    AddPathCandidate(line.Substring(idx + marker.Length).Trim(), paths, seen);
                    // At most one path is taken per line: the trimmed rest of the line after the
                    // first marker found.
                    break;
                }
            }
        }

        private static void ExtractJsonPaths(string result, List<string> paths, HashSet<string> seen)
        {
            var trimmed = result.Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) && !trimmed.StartsWith("[", StringComparison.Ordinal))
                return;

            try
            {
                // Parse errors are swallowed, so malformed JSON yields only the marker paths.
                ExtractJsonPaths(JToken.Parse(trimmed), paths, seen, null);
            }
            catch
            {
            }
        }

        private static void ExtractJsonPaths(JToken token, List<string> paths, HashSet<string> seen, string propertyName)
        {
            if (token == null || token.Type == JTokenType.Null)
                return;

            if (token.Type == JTokenType.String)
            {
                // A string is taken only when its nearest property name is a path field; array
                // items inherit that name from the array.
                if (McpImageResultNormalizer.IsPathField(propertyName))
                    AddPathCandidate(token.ToString(), paths, seen);
                return;
            }

            if (token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                    ExtractJsonPaths(prop.Value, paths, seen, prop.Name);
                return;
            }

            if (token is JArray arr)
            {
                foreach (var item in arr)
                    ExtractJsonPaths(item, paths, seen, propertyName);
            }
        }

        private static void AddPathCandidate(string candidate, List<string> paths, HashSet<string> seen)
        {
            var normalized = McpImageResultNormalizer.NormalizeLocalPath(candidate);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            // Trailing commas and semicolons left over from prose or lists are stripped before
            // resolving.
            normalized = normalized.Trim().TrimEnd(',', ';');
            string full;
            try
            {
                // Relative paths resolve against the current directory; if resolution throws, the
                // normalized text is kept as the key.
                full = Path.GetFullPath(normalized);
            }
            catch
            {
                full = normalized;
            }

            // Deduplication uses the full path and ignores case, per the set's comparer.
            if (seen.Add(full))
                paths.Add(full);
        }

        private static bool PropertyNameImpliesImage(string propertyName)
        {
            // Null counts as empty; image, screenshot and viewport match as substrings, while
            // source and resource must match exactly.
            var name = (propertyName ?? "").Trim().ToLowerInvariant();
            return name.Contains("image")
                || name.Contains("screenshot")
                || name.Contains("viewport")
                || name == "source"
                || name == "resource";
        }

        private static bool IsImageContextObject(JObject obj)
        {
            if (string.Equals(obj["type"]?.ToString(), "image", StringComparison.OrdinalIgnoreCase))
                return true;

            // The first of these keys that is present decides, even if its value does not start
            // with image/.
            var mime = obj["mimeType"]?.ToString()
                       ?? obj["mime_type"]?.ToString()
                       ?? obj["media_type"]?.ToString()
                       ?? obj["mediaType"]?.ToString();
            return !string.IsNullOrEmpty(mime) && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
