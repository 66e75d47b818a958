/*
 * Turns MCP tool results into three things: display text, provider text, and a list of image files
 * saved on disk. NormalizeToolCallResult walks each item of a "content" array, or else the whole
 * object, while NormalizeToken walks any token; both fill a fresh NormalizeState. The recursive
 * NormalizeImageToken passes along whether the current spot is an image context, plus the property
 * name and MIME type. TryAddStringPayload uses these to decide whether a string is an existing
 * file path, a data:image URI or bare base64. Decoded images may be downscaled and are saved under
 * tempRoot, and BuildResult replaces provider text with a JSON envelope of local paths whenever
 * image data appeared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Normalizes MCP image payloads before text-only provider boundaries.
    /// Saved local files are the UI/tool result, while raw image blocks are
    /// filtered from text providers.
    /// </summary>
    internal sealed class McpImageResultNormalizer
    {
        /// <summary>
        /// Fallback pixel bound for the larger side of a saved image, also used when the
        /// constructor gets a non-positive value.
        /// </summary>
        private const int DefaultMaxDimension = 1024;

        /// <summary>
        /// Shared instance using the system temp folder and a 1024 bound; all per-call data lives
        /// in NormalizeState, so the instance holds only read-only settings.
        /// </summary>
        public static McpImageResultNormalizer Default { get; } = new McpImageResultNormalizer();

        private readonly string tempRoot;
        private readonly int maxDimension;

        public McpImageResultNormalizer(string tempRoot = null, int maxDimension = DefaultMaxDimension)
        {
            // A null or whitespace root becomes a "DesignToolbox_MCP" folder inside the system
            // temp path; the folder is created lazily on the first save.
            this.tempRoot = string.IsNullOrWhiteSpace(tempRoot)
                ? Path.Combine(Path.GetTempPath(), "DesignToolbox_MCP")
                : tempRoot;
            // Zero or negative bounds would break the scale division in SaveBase64ImageToTemp, so
            // they fall back to the default.
            this.maxDimension = maxDimension > 0 ? maxDimension : DefaultMaxDimension;
        }

        public NormalizedMcpResult NormalizeToolCallResult(JObject result)
        {
            if (result == null)
                return new NormalizedMcpResult();

            var state = new NormalizeState();
            var content = result["content"] as JArray;
            // A non-empty content array is treated as the structured result, and only its items
            // are walked, so other top-level properties are ignored.
            if (content != null && content.Count > 0)
            {
                foreach (var item in content)
                    NormalizeContentItem(item, state);

                // An empty fallback means a content array yielding no lines gives empty display
                // text rather than raw JSON.
                return BuildResult(state, "");
            }

            // Without a content array the whole object is scanned outside image context; if
            // nothing is recognised and nothing was displayed, the compact JSON is passed through
            // unchanged as both texts.
            if (!NormalizeImageToken(result, state, false, null, null) && state.Display.Length == 0)
            {
                var text = result.ToString(Formatting.None);
                return new NormalizedMcpResult
                {
                    DisplayText = text,
                    ProviderText = text,
                    Images = state.Images,
                    ContainsImagePayload = state.ContainsImagePayload,
                    HadDecodeError = state.HadDecodeError
                };
            }

            // The raw JSON is only a fallback here; BuildResult uses it just when no display line
            // was appended.
            return BuildResult(state, result.ToString(Formatting.None));
        }

        /// <summary>
        /// Same scan as the tool-call path for an arbitrary token; a null token yields empty text,
        /// and an unrecognised token reports both flags as false.
        /// </summary>
        public NormalizedMcpResult NormalizeToken(JToken token)
        {
            var state = new NormalizeState();
            var handled = NormalizeImageToken(token, state, false, null, null);
            var text = token == null ? "" : token.ToString(Formatting.None);
            if (!handled && state.Display.Length == 0)
            {
                return new NormalizedMcpResult
                {
                    DisplayText = text,
                    ProviderText = text,
                    Images = state.Images,
                    ContainsImagePayload = false,
                    HadDecodeError = false
                };
            }

            return BuildResult(state, text);
        }

        private void NormalizeContentItem(JToken item, NormalizeState state)
        {
            if (item == null)
                return;

            // Items without a "type" are treated as text; types other than text, image or resource
            // are dropped without any display line.
            var type = item["type"]?.ToString() ?? "text";
            if (string.Equals(type, "text", StringComparison.OrdinalIgnoreCase))
            {
                var text = item["text"]?.ToString();
                if (string.IsNullOrEmpty(text))
                    return;

                // Text that is not an image payload is kept verbatim as one display line.
                if (!TryNormalizeTextPayload(text, state))
                    state.AppendLine(text);
                return;
            }

            if (string.Equals(type, "image", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "resource", StringComparison.OrdinalIgnoreCase))
            {
                // Image and resource items are scanned in image context, so plain "data", "blob"
                // or "base64" fields count as image data; a placeholder line marks items where
                // nothing was found.
                if (!NormalizeImageToken(item, state, true, null, null))
                    state.AppendLine("[Image: no data]");
            }
        }

        private bool TryNormalizeTextPayload(string text, NormalizeState state)
        {
            var trimmed = text.Trim();
            // With field name "text", neither the path check nor the base64 field check passes, so
            // this step matches only a data:image URI in the text.
            if (TryAddStringPayload(trimmed, state, true, "text", null))
                return true;

            if (!trimmed.StartsWith("{", StringComparison.Ordinal) &&
                !trimmed.StartsWith("[", StringComparison.Ordinal))
                return false;

            try
            {
                var token = JToken.Parse(trimmed);
                var before = state.Images.Count;
                var beforeHadImage = state.ContainsImagePayload;
                var handled = NormalizeImageToken(token, state, false, null, null);
                // A text counts as handled if the walk says so or added images or set the payload
                // flag, checked by comparing state before and after.
                return handled || state.Images.Count != before || state.ContainsImagePayload != beforeHadImage;
            }
            catch
            {
                // Text that merely starts like JSON but fails to parse falls back to being shown
                // verbatim.
                return false;
            }
        }

        private bool NormalizeImageToken(JToken token, NormalizeState state, bool imageContext, string propertyName, string contextMime)
        {
            if (token == null || token.Type == JTokenType.Null)
                return false;

            if (token.Type == JTokenType.String)
                return TryAddStringPayload(token.ToString(), state, imageContext, propertyName, contextMime);

            var array = token as JArray;
            if (array != null)
            {
                // Every element is visited with the same property name and context, because |=
                // does not short-circuit, so an array of base64 strings under an image-like name
                // yields one image each.
                var handled = false;
                foreach (var item in array)
                    handled |= NormalizeImageToken(item, state, imageContext, propertyName, contextMime);
                return handled;
            }

            var obj = token as JObject;
            if (obj == null)
                return false;

            // An object is image context when its parent was, when it says type "image" or carries
            // an image/ MIME type, or when its property name implies an image.
            var objectImageContext = imageContext || IsImageContextObject(obj) || PropertyNameImpliesImage(propertyName);
            // The object's own MIME spelling wins over the inherited one, and the result flows
            // down to nested strings.
            var mime = FindMimeType(obj) ?? contextMime;
            var handledObject = false;

            foreach (var property in obj.Properties())
            {
                var name = property.Name;
                var value = property.Value;
                // Each child also gains image context from its own name, for example a
                // "screenshot" property inside an otherwise plain object.
                var childImageContext = objectImageContext || PropertyNameImpliesImage(name);
                if (value != null && value.Type == JTokenType.String)
                    handledObject |= TryAddStringPayload(value.ToString(), state, childImageContext, name, mime);
                else
                    handledObject |= NormalizeImageToken(value, state, childImageContext, name, mime);
            }

            // Numbers, booleans and other non-container tokens fall through as not handled.
            return handledObject;
        }

        private bool TryAddStringPayload(string value, NormalizeState state, bool imageContext, string fieldName, string mimeType)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = value.Trim();
            // Order matters: existing files on path-named fields are checked first, then
            // data:image URIs for any field, and bare base64 only for qualifying fields.
            if (TryAddExistingPath(trimmed, state, fieldName))
                return true;

            if (IsDataImageUri(trimmed))
            {
                // The MIME type declared inside the data URI overrides the one inherited from
                // surrounding JSON.
                AddBase64Image(trimmed, state, GuessMimeFromDataUri(trimmed) ?? mimeType);
                return true;
            }

            if (!IsImagePayloadField(fieldName, imageContext))
                return false;

            // The length and alphabet test keeps short or ordinary strings in image fields from
            // being decoded as images.
            if (!LooksLikeBase64(trimmed))
                return false;

            AddBase64Image(trimmed, state, mimeType);
            return true;
        }

        private bool TryAddExistingPath(string value, NormalizeState state, string fieldName)
        {
            // Only fields named like paths are tried, and the file must already exist, so ordinary
            // text that resembles a path is left alone.
            if (!IsPathField(fieldName))
                return false;

            var path = NormalizeLocalPath(value);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            var fullPath = Path.GetFullPath(path);
            // SeenPaths ignores case, so a repeat reference counts as handled but adds no second
            // image or display line.
            if (!state.SeenPaths.Add(fullPath))
                return true;

            var image = new NormalizedMcpImage
            {
                LocalPath = fullPath,
                MimeType = GuessMimeFromExtension(fullPath),
                FromExistingPath = true
            };
            state.Images.Add(image);
            state.AppendLine("图片已保存到: " + fullPath);
            return true;
        }

        private void AddBase64Image(string base64, NormalizeState state, string mimeType)
        {
            // The payload flag is set before decoding, so a failed decode still produces the
            // envelope with a warning status.
            state.ContainsImagePayload = true;
            var clean = NormalizeBase64Payload(base64);
            // Null here means the cleaned length left a remainder of 1 when divided by 4, which no
            // base64 string can have.
            if (string.IsNullOrEmpty(clean))
            {
                state.HadDecodeError = true;
                state.AppendLine("[Image: no data]");
                return;
            }

            var localPath = SaveBase64ImageToTemp(clean, mimeType);
            if (string.IsNullOrEmpty(localPath))
            {
                state.HadDecodeError = true;
                state.AppendLine("[Image: no data]");
                return;
            }

            // Saved names include a random fragment, so this check mainly guards against reusing a
            // path already in the list.
            if (!state.SeenPaths.Add(localPath))
                return;

            state.Images.Add(new NormalizedMcpImage
            {
                LocalPath = localPath,
                MimeType = string.IsNullOrWhiteSpace(mimeType) ? GuessMimeFromExtension(localPath) : mimeType,
                FromExistingPath = false
            });
            state.AppendLine("图片已保存到: " + localPath);
        }

        private string SaveBase64ImageToTemp(string base64, string mimeType)
        {
            try
            {
                // Creates tempRoot on first use; any failure here or later lands in the catch
                // block and returns null.
                if (!Directory.Exists(tempRoot))
                    Directory.CreateDirectory(tempRoot);

                var bytes = Convert.FromBase64String(base64);
                // Any MIME type containing "png" is saved as PNG; every other type, including GIF
                // or WebP, is re-encoded as JPEG.
                var ext = GuessExtensionFromMime(mimeType);
                var filePath = Path.Combine(tempRoot, "mcp_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") +
                                                     "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);

                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                {
                    var format = string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase)
                        ? ImageFormat.Png
                        : ImageFormat.Jpeg;

                    if (img.Width > maxDimension || img.Height > maxDimension)
                    {
                        // Uniform scale that fits both sides; for example 2048x1536 with bound
                        // 1024 gives min(0.5, 0.667)=0.5, so 1024x768.
                        var scale = Math.Min((float)maxDimension / img.Width, (float)maxDimension / img.Height);
                        // The floor of 1 avoids a zero-sized bitmap for extreme shapes; for
                        // example 10000x5 scales by 0.1024 to 1024x0, then becomes 1024x1.
                        var newW = Math.Max(1, (int)(img.Width * scale));
                        var newH = Math.Max(1, (int)(img.Height * scale));
                        using (var resized = new Bitmap(newW, newH))
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(img, 0, 0, newW, newH);
                            resized.Save(filePath, format);
                        }
                    }
                    else
                    {
                        img.Save(filePath, format);
                    }
                }

                return filePath;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[McpImageResultNormalizer] Image save error: " + ex.Message);
                return null;
            }
        }

        private NormalizedMcpResult BuildResult(NormalizeState state, string fallback)
        {
            // Trailing newlines from AppendLine are trimmed; the fallback is used only when no
            // line was appended.
            var display = state.Display.ToString().TrimEnd();
            if (string.IsNullOrEmpty(display) && !string.IsNullOrEmpty(fallback))
                display = fallback;

            var provider = display;
            if (state.ContainsImagePayload || state.Images.Count > 0)
            {
                var envelope = new JObject
                {
                    ["status"] = state.HadDecodeError && state.Images.Count == 0 ? "warning" : "success",
                    ["summary"] = state.Images.Count > 0
                        ? "MCP image result captured and saved locally."
                        : "MCP image result was returned but could not be decoded."
                };

                var images = new JArray();
                foreach (var image in state.Images)
                {
                    images.Add(new JObject
                    {
                        ["local_path"] = image.LocalPath,
                        ["mime_type"] = image.MimeType ?? ""
                    });
                }
                // The images key and the text key are each left out when empty, so the provider
                // sees only local paths and text, never raw image bytes.
                if (images.Count > 0)
                    envelope["images"] = images;
                if (!string.IsNullOrWhiteSpace(display))
                    envelope["text"] = display;

                provider = envelope.ToString(Formatting.None);
            }

            // Without any image activity, provider text is identical to display text.
            return new NormalizedMcpResult
            {
                DisplayText = display,
                ProviderText = provider,
                Images = state.Images,
                ContainsImagePayload = state.ContainsImagePayload,
                HadDecodeError = state.HadDecodeError
            };
        }

        internal static string NormalizeBase64Payload(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var text = value.Trim();
            // Everything up to and including the first "base64," is dropped, which strips data-URI
            // headers from either caller.
            var comma = text.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            if (comma >= 0)
                text = text.Substring(comma + "base64,".Length);

            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c))
                    continue;
                // URL-safe characters are mapped to the standard alphabet so
                // Convert.FromBase64String accepts them.
                if (c == '-')
                    sb.Append('+');
                else if (c == '_')
                    sb.Append('/');
                else
                    sb.Append(c);
            }

            var clean = sb.ToString();
            // Missing padding is restored: for example, a length of 10 leaves 2, so "==" is added,
            // while a length of 9 leaves 1 and is rejected.
            var mod = clean.Length % 4;
            if (mod == 2)
                clean += "==";
            else if (mod == 3)
                clean += "=";
            else if (mod == 1)
                return null;

            return clean;
        }

        internal static bool LooksLikeBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var normalized = NormalizeBase64Payload(value);
            // The 80-character minimum counts after cleaning and padding, and keeps short words
            // such as "data" from being treated as payloads.
            if (string.IsNullOrEmpty(normalized) || normalized.Length < 80)
                return false;

            foreach (var c in normalized)
            {
                // Only the standard alphabet plus '=' is allowed; padding position is not checked.
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                      c == '+' || c == '/' || c == '='))
                    return false;
            }

            return true;
        }

        internal static bool IsDataImageUri(string value)
        {
            // "base64," may appear anywhere after the prefix, and non-base64 data URIs are not
            // matched.
            return !string.IsNullOrWhiteSpace(value) &&
                   value.TrimStart().StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) &&
                   value.IndexOf("base64,", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string NormalizeLocalPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var path = value.Trim().Trim('"', '\'');
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var uri = new Uri(path, UriKind.Absolute);
                    path = uri.LocalPath;
                }
                catch
                {
                    return null;
                }
            }

            return path;
        }

        internal static bool IsImagePayloadField(string fieldName, bool imageContext)
        {
            var name = (fieldName ?? "").Trim().ToLowerInvariant();
            // Strings with no property name, such as top-level or array strings outside any
            // object, qualify only by context.
            if (name.Length == 0)
                return imageContext;
            if (name == "image_base64" || name == "image_data" || name == "image" || name == "screenshot")
                return true;
            // Compound names qualify in any context, for example "image_data_b64" or
            // "screenshotBase64".
            if (name.Contains("image") && (name.Contains("base64") || name.Contains("data")))
                return true;
            if (name.Contains("screenshot") && (name.Contains("base64") || name.Contains("data")))
                return true;
            // Generic names qualify only inside image context; for example "data" under a type
            // "image" object is decoded, but a top-level "data" is not.
            if (imageContext && (name == "data" || name == "blob" || name == "base64"))
                return true;
            return false;
        }

        internal static bool IsPathField(string fieldName)
        {
            var name = (fieldName ?? "").Trim().ToLowerInvariant();
            return name == "path" || name == "file_path" || name == "image_path" ||
                   name == "local_path" || name == "uri";
        }

        private static bool PropertyNameImpliesImage(string propertyName)
        {
            var name = (propertyName ?? "").Trim().ToLowerInvariant();
            // Substring match, so "full_viewport_capture" implies an image; "source" and
            // "resource" must match exactly.
            return name.Contains("image") || name.Contains("screenshot") || name.Contains("viewport") ||
                   name == "source" || name == "resource";
        }

        private static bool IsImageContextObject(JObject obj)
        {
            if (string.Equals(obj["type"]?.ToString(), "image", StringComparison.OrdinalIgnoreCase))
                return true;
            var mime = FindMimeType(obj);
            return !string.IsNullOrEmpty(mime) &&
                   mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }

        private static string FindMimeType(JObject obj)
        {
            // The first non-null of the four spellings wins, in this order.
            return obj?["mimeType"]?.ToString() ??
                   obj?["mime_type"]?.ToString() ??
                   obj?["media_type"]?.ToString() ??
                   obj?["mediaType"]?.ToString();
        }

        private static string GuessMimeFromDataUri(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // Returns the text between the first ':' and first ';', for example
            // "data:image/png;base64,..." gives "image/png".
            var colon = value.IndexOf(':');
            var semi = value.IndexOf(';');
            if (colon >= 0 && semi > colon)
                return value.Substring(colon + 1, semi - colon - 1);
            return null;
        }

        private static string GuessMimeFromExtension(string path)
        {
            var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            if (ext == ".png") return "image/png";
            if (ext == ".jpg" || ext == ".jpeg") return "image/jpeg";
            if (ext == ".gif") return "image/gif";
            if (ext == ".webp") return "image/webp";
            // Unknown extensions are reported as generic binary rather than guessed.
            return "application/octet-stream";
        }

        private static string GuessExtensionFromMime(string mimeType)
        {
            if (!string.IsNullOrWhiteSpace(mimeType) &&
                mimeType.IndexOf("png", StringComparison.OrdinalIgnoreCase) >= 0)
                return ".png";
            return ".jpg";
        }

        /// <summary>
        /// Per-call accumulator created fresh by each public method, so nothing carries over
        /// between results.
        /// </summary>
        private sealed class NormalizeState
        {
            public readonly StringBuilder Display = new StringBuilder();
            public readonly List<NormalizedMcpImage> Images = new List<NormalizedMcpImage>();
            /// <summary>
            /// Case-insensitive so two spellings of one Windows path collapse into one entry.
            /// </summary>
            public readonly HashSet<string> SeenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public bool ContainsImagePayload;
            public bool HadDecodeError;

            public void AppendLine(string text)
            {
                // Ignores null or empty text, so callers never add blank display lines.
                if (string.IsNullOrEmpty(text))
                    return;
                Display.AppendLine(text);
            }
        }
    }
}
