/*
 * Dispatches tool calls by name to registered async handlers and keeps optional JSON schemas
 * beside them, both for the model and for checking which image parameters a tool accepts.
 * InvokeAsync runs a fixed sequence: cancellation check, handler lookup, image-argument
 * normalization, credit reservation through AgentContext for non-free tools, recording the call,
 * then the handler. Normalization rewrites image path values through AgentContext's attached-image
 * resolver and fills missing image inputs from attached images. It re-serializes the JSON only
 * when something changed. The invoked-call list is shared across calls and guarded by
 * _invokedLock.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// A tool name paired with its raw JSON argument text.
    /// </summary>
    public class ToolCallInfo
    {
        public string Name { get; set; } = "";
        public string Arguments { get; set; } = "";
    }

    /// <summary>
    /// 工具路由器，按工具名分发到对应的 Tool 实现
    /// </summary>
    public class ToolRouter
    {
        /// <summary>
        /// Names compare case-insensitively, so "Describe_Image" reaches the handler registered as
        /// "describe_image".
        /// </summary>
        private readonly Dictionary<string, Func<string, Task<string>>> handlers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the schema's own function.name, which can differ from the handler's name.
        /// </summary>
        private readonly Dictionary<string, object> toolDefinitions = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _invokedLock = new();
        /// <summary>
        /// Holds argument text exactly as received, before normalization.
        /// </summary>
        private readonly List<(string Name, string Args)> _invokedTools = new();

        /// <summary>
        /// Tools that get the attached-image fallback whatever their schema declares.
        /// </summary>
        private static readonly HashSet<string> AttachedImageTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "remove_background", "remove_watermark", "describe_image", "detail_enhance",
            "multi_angle_image", "generate_6view", "room_design", "furniture_removal",
            "facade_transfer", "ai_redraw", "nano_banana_pro", "gpt_image_2", "material_replace",
            "interior_render", "image_to_3d", "fast_3d", "image_to_video", "upscale_image",
            "cloud_remove_text", "cloud_colorize", "soft_decoration", "floor_plan"
        };

        /// <summary>
        /// Tools that may receive several attached images at once as image_paths.
        /// </summary>
        private static readonly HashSet<string> AttachedImageListTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "nano_banana_pro", "gpt_image_2", "detail_enhance"
        };

        /// <summary>
        /// Single-path keys. Their string values are passed through the attached-image resolver,
        /// and a non-blank one means the call already has an image.
        /// </summary>
        private static readonly string[] ImagePathKeys =
        {
            "image_path", "input_image_path", "reference_image_path", "ref_image_path",
            "texture_image_path", "mask_path"
        };

        private static readonly string[] ImagePathListKeys =
        {
            "image_paths", "input_image_paths", "reference_image_paths", "ref_image_paths"
        };

        /// <summary>
        /// URL-style keys are read only as a source for image_path, and only when the resolver maps
        /// the value to something different.
        /// </summary>
        private static readonly string[] ImageUrlAliasKeys =
        {
            "image_url", "input_image_url", "reference_image_url", "ref_image_url"
        };

        private static readonly string[] ImageUrlAliasListKeys =
        {
            "image_urls", "input_image_urls", "reference_image_urls", "ref_image_urls"
        };

        // 免费工具（不需要积分）
        private static readonly HashSet<string> FreeTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "describe_image", "web_search", "get_selected_image", "replace_image", "insert_images",
            "ppt_add_placeholder", "ppt_replace_placeholder", "ppt_insert_beside",
            "create_docx", "read_docx", "create_xlsx", "read_xlsx", "create_pdf", "read_pdf", "merge_pdf",
            "create_pptx", "create_pptx_from_template", "apply_pptx_template", "edit_pptx", "read_pptx", "read_txt"
        };

        /// <summary>
        /// A later registration under the same name replaces the earlier handler. A blank name or a
        /// null handler is ignored without error. Returns the router for chaining.
        /// </summary>
        public ToolRouter Register(string name, Func<string, Task<string>> handler)
        {
            if (!string.IsNullOrWhiteSpace(name) && handler != null)
            {
                handlers[name] = handler;
            }
            return this;
        }

        /// <summary>
        /// The handler is stored under name, while the schema is stored under its function.name
        /// when it has one. Schema-based image checks look up the invoked name, so they find this
        /// schema only when the two names match.
        /// </summary>
        public ToolRouter RegisterWithSchema(string name, Func<string, Task<string>> handler, object schema)
        {
            Register(name, handler);
            if (schema != null)
            {
                string toolName = ExtractSchemaToolName(schema);
                if (string.IsNullOrWhiteSpace(toolName)) toolName = name;
                if (!string.IsNullOrWhiteSpace(toolName))
                    toolDefinitions[toolName] = schema;
            }
            return this;
        }

        public List<object> GetToolDefinitions()
        {
            return toolDefinitions.Values.ToList();
        }

        /// <summary>
        /// Counts schemas only; handlers added through Register alone do not make this true.
        /// </summary>
        public bool HasTools()
        {
            return toolDefinitions.Count > 0;
        }

        /// <summary>
        /// 检查工具或 Skill 是否已注册（无需实际执行）
        /// </summary>
        public bool CanHandle(string name)
        {
            // Looks only at handlers, so a tool registered without a schema is still callable.
            return !string.IsNullOrWhiteSpace(name) && handlers.ContainsKey(name);
        }

        /// <summary>
        /// 获取本轮 Agent 运行期间实际调用过的工具快照
        /// </summary>
        public List<(string Name, string Args)> GetInvokedTools()
        {
            lock (_invokedLock)
            {
                // Returns a copy taken under the lock, so callers can iterate while other calls
                // keep appending.
                return new List<(string Name, string Args)>(_invokedTools);
            }
        }

        /// <summary>
        /// 清空本轮 Agent 的工具调用记录
        /// </summary>
        public void ClearInvokedTools()
        {
            lock (_invokedLock)
            {
                _invokedTools.Clear();
            }
        }

        public async Task<string> InvokeAsync(string name, string args)
        {
            return await InvokeAsync(name, args, CancellationToken.None);
        }

        /// <summary>
        /// 执行工具（带积分扣除）
        /// </summary>
        public async Task<string> InvokeAsync(string name, string args, CancellationToken cancellationToken)
        {
            // The token is checked only here and is not passed to the handler.
            cancellationToken.ThrowIfCancellationRequested();

            if (!CanHandle(name))
                return "Tool not found: " + name;

            // Normalization comes before pricing, so dynamic costs read the same arguments the
            // handler will get.
            string executableArgs = NormalizeImageArguments(name, args);

            // 免费工具直接执行
            if (!FreeTools.Contains(name))
            {
                // 按参数计算动态积分（不适用时为 null）
                int? toolCost = ResolveDynamicToolCost(name, executableArgs);
                // A refused reservation returns before the call is recorded, so calls refused for
                // credit never appear in GetInvokedTools.
                if (!AgentContext.TryReserveToolCost(name, toolCost, out int currentBalance, out int required))
                {
                    return $"错误: 积分不足，无法执行此操作。当前余额 {currentBalance} 积分，{name} 需要约 {required} 积分。请充值后重试。";
                }
            }

            lock (_invokedLock)
            {
                _invokedTools.Add((name, args ?? ""));
            }

            var tool = handlers.TryGetValue(name, out var h) ? h : null;
            if (tool == null)
                return "Tool handler not available: " + name;

            var result = await tool(executableArgs ?? "");
            return result;
        }

        private static int? ResolveDynamicToolCost(string toolName, string args)
        {
            // Only image_to_video is priced from its arguments. Null for every other tool leaves
            // the amount to AgentContext.TryReserveToolCost.
            if (!string.Equals(toolName, "image_to_video", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var obj = ParseArgumentObject(args);
            int resolution = 720;
            int duration = 5;
            // A failed TryParse sets the value to 0, which the switches below map back to 720 and
            // 5. Missing keys and unparseable JSON end the same way.
            int.TryParse(obj?["resolution"]?.ToString(), out resolution);
            int.TryParse(obj?["duration"]?.ToString(), out duration);

            // Anything outside the two supported values falls back: resolution "1080" with
            // duration "7" prices as 1080 and 5.
            resolution = resolution switch
            {
                720 => 720,
                1080 => 1080,
                _ => 720
            };
            duration = duration switch
            {
                5 => 5,
                10 => 10,
                _ => 5
            };

            string costText = DataItems.APICost.KlingImg2VideoAPI.getValue(duration, resolution);
            // Non-numeric cost text prices at 0, and a negative value is clamped to 0.
            return int.TryParse(costText, out int cost) ? Math.Max(0, cost) : 0;
        }

        private string NormalizeImageArguments(string toolName, string args)
        {
            var obj = ParseArgumentObject(args);
            // Malformed or non-object JSON is passed through untouched, with null becoming "", and
            // no filling happens.
            if (obj == null) return args ?? "";

            // Path values are resolved for every tool, even tools that get no attached-image
            // fallback.
            bool changed = NormalizeKnownImagePathValues(obj);
            bool useAttachedImages = ShouldUseAttachedImages(toolName);
            bool useAttachedImageList = ShouldUseAttachedImageList(toolName);
            var attachedPaths = AgentContext.GetAttachedImagePaths();

            // Only fill missing image inputs from the already attached image cache.
            // Do not parse user text here, and do not download remote URLs.
            if (useAttachedImages)
            {
                // The fallbacks run in order, and each applies only while no image input exists.
                // First comes an alias that resolves to an attached image, then the sole attached
                // image.
                string imageAlias = ResolveFirstImageAlias(obj);
                if (!HasAnyImagePath(obj) && !string.IsNullOrEmpty(imageAlias))
                {
                    obj["image_path"] = imageAlias;
                    changed = true;
                }

                if (!HasAnyImagePath(obj) && attachedPaths.Count == 1)
                {
                    obj["image_path"] = attachedPaths[0];
                    changed = true;
                }

                // With several attachments, list-capable tools get up to the first four as
                // image_paths, plus image_path if it was blank. For example, nano_banana_pro with
                // three attachments and only a prompt gets image_paths [a, b, c] and image_path a.
                // remove_background in the same case gets neither, unless its schema declares a
                // list key.
                if (useAttachedImageList && attachedPaths.Count > 1 && !HasAnyImagePathList(obj))
                {
                    obj["image_paths"] = CreateAttachedImageArray(attachedPaths);
                    if (!HasNonEmptyString(obj, "image_path"))
                    {
                        obj["image_path"] = attachedPaths[0];
                    }
                    changed = true;
                }
            }

            // Unchanged arguments come back as the original text, keeping its formatting; changed
            // ones are re-serialized compactly.
            return changed ? obj.ToString(Newtonsoft.Json.Formatting.None) : args ?? "";
        }

        private static JObject? ParseArgumentObject(string args)
        {
            try
            {
                // Blank input counts as an empty object, while malformed JSON or a non-object root
                // yields null. NormalizeImageArguments relies on that null to leave such text
                // alone.
                if (string.IsNullOrWhiteSpace(args)) return new JObject();
                return JObject.Parse(args) ?? new JObject();
            }
            catch
            {
                return null;
            }
        }

        private static bool NormalizeKnownImagePathValues(JObject obj)
        {
            bool changed = false;
            foreach (var key in ImagePathKeys)
            {
                changed |= NormalizeStringProperty(obj, key);
            }
            foreach (var key in ImagePathListKeys)
            {
                changed |= NormalizeStringArrayProperty(obj, key);
            }
            return changed;
        }

        private static bool NormalizeStringProperty(JObject obj, string key)
        {
            var token = obj?[key];
            // Only string values are touched. The property is rewritten in place only when the
            // resolver returns a different string under ordinal comparison, and the result tells
            // the caller to re-serialize.
            if (token == null || token.Type != JTokenType.String) return false;

            string oldValue = token.ToString();
            string resolved = AgentContext.ResolveAttachedImagePath(oldValue);
            if (string.Equals(oldValue, resolved, StringComparison.Ordinal)) return false;

            obj[key] = resolved;
            return true;
        }

        private static bool NormalizeStringArrayProperty(JObject obj, string key)
        {
            var arr = obj?[key] as JArray;
            if (arr == null) return false;

            bool changed = false;
            for (int i = 0; i < arr.Count; i++)
            {
                // Non-string elements stay as they are; string elements are replaced in place
                // within the same array.
                if (arr[i] == null || arr[i].Type != JTokenType.String) continue;

                string oldValue = arr[i].ToString();
                string resolved = AgentContext.ResolveAttachedImagePath(oldValue);
                if (!string.Equals(oldValue, resolved, StringComparison.Ordinal))
                {
                    arr[i] = resolved;
                    changed = true;
                }
            }
            return changed;
        }

        private string? ResolveFirstImageAlias(JObject obj)
        {
            foreach (var key in ImageUrlAliasKeys)
            {
                // A value counts only when the resolver changes it to a non-blank result, so a URL
                // that matches no attached image is skipped. Single keys are checked before list
                // keys, and the first hit wins.
                string value = obj?[key]?.Type == JTokenType.String ? obj[key].ToString() : null;
                string resolved = AgentContext.ResolveAttachedImagePath(value);
                if (!string.IsNullOrWhiteSpace(resolved) && !string.Equals(value, resolved, StringComparison.Ordinal))
                {
                    return resolved;
                }
            }

            foreach (var key in ImageUrlAliasListKeys)
            {
                var arr = obj?[key] as JArray;
                if (arr == null) continue;
                foreach (var token in arr)
                {
                    if (token == null || token.Type != JTokenType.String) continue;

                    string value = token.ToString();
                    string resolved = AgentContext.ResolveAttachedImagePath(value);
                    if (!string.IsNullOrWhiteSpace(resolved) && !string.Equals(value, resolved, StringComparison.Ordinal))
                    {
                        return resolved;
                    }
                }
            }

            return null;
        }

        private bool ShouldUseAttachedImages(string toolName)
        {
            // Tools outside the fixed set qualify when their schema declares any image path key.
            if (AttachedImageTools.Contains(toolName)) return true;
            return ToolSchemaHasAnyProperty(toolName, ImagePathKeys) ||
                   ToolSchemaHasAnyProperty(toolName, ImagePathListKeys);
        }

        private bool ShouldUseAttachedImageList(string toolName)
        {
            if (AttachedImageListTools.Contains(toolName)) return true;
            return ToolSchemaHasAnyProperty(toolName, ImagePathListKeys);
        }

        private bool ToolSchemaHasAnyProperty(string toolName, IEnumerable<string> propertyNames)
        {
            if (string.IsNullOrWhiteSpace(toolName) || propertyNames == null) return false;

            try
            {
                if (!toolDefinitions.TryGetValue(toolName, out object schema) || schema == null)
                {
                    return false;
                }

                // Schemas may be JTokens or plain objects, which are converted first. The image
                // keys are sought under function.parameters.properties.
                JToken root = schema as JToken ?? JToken.FromObject(schema);
                JToken properties = root["function"]?["parameters"]?["properties"];
                if (properties == null) return false;

                foreach (var propertyName in propertyNames)
                {
                    if (properties[propertyName] != null) return true;
                }
            }
            catch (Exception ex)
            {
                // Conversion or lookup errors are logged and read as the property being absent.
                System.Diagnostics.Trace.WriteLine($"[ToolRouter] Failed to inspect tool image schema: {ex.Message}");
            }

            return false;
        }

        private static bool HasAnyImagePath(JObject obj)
        {
            foreach (var key in ImagePathKeys)
            {
                // Whitespace-only strings do not count, but a non-empty list counts whatever its
                // elements hold.
                if (HasNonEmptyString(obj, key)) return true;
            }
            return HasAnyImagePathList(obj);
        }

        private static bool HasAnyImagePathList(JObject obj)
        {
            foreach (var key in ImagePathListKeys)
            {
                if (HasNonEmptyArray(obj, key)) return true;
            }
            return false;
        }

        private static bool HasNonEmptyString(JObject obj, string key)
        {
            return obj != null && obj[key]?.Type == JTokenType.String && !string.IsNullOrWhiteSpace(obj[key].ToString());
        }

        private static bool HasNonEmptyArray(JObject obj, string key)
        {
            var arr = obj?[key] as JArray;
            return arr != null && arr.Count > 0;
        }

        private static JArray CreateAttachedImageArray(IReadOnlyList<string> attachedPaths)
        {
            var arr = new JArray();
            if (attachedPaths == null) return arr;

            // Caps at four entries and skips blank ones. Six paths with a blank second entry give
            // three: the first, third and fourth.
            int count = Math.Min(attachedPaths.Count, 4);
            for (int i = 0; i < count; i++)
            {
                if (!string.IsNullOrWhiteSpace(attachedPaths[i])) arr.Add(attachedPaths[i]);
            }
            return arr;
        }

        private static string ExtractSchemaToolName(object schema)
        {
            try
            {
                JToken root = schema as JToken ?? JToken.FromObject(schema);
                // Null when the schema has no function.name or cannot be converted;
                // RegisterWithSchema then keys the schema by the registered name.
                return root["function"]?["name"]?.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[ToolRouter] Failed to inspect tool schema: {ex.Message}");
                return null;
            }
        }
    }
}
