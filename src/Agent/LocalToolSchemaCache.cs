/*
 * Supplies function-calling schemas for tools, looked up by name with case ignored.
 * LocalToolSchemaCache returns the schema objects it already holds. LocalFallbackToolSchemas
 * builds a fresh schema on each call from a fixed table of tuples.
 * BuiltinSkill.RegisterWithServerSchema asks the cache first, using a deep clone of what it finds,
 * and turns to the fallback table only when the cache has no entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// The tool schemas the server handed out, kept by tool name (ignoring case). Empty until filled; the
    /// tools then register under LocalFallbackToolSchemas.
    /// </summary>
    public static class LocalToolSchemaCache
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Remove_Background" and "remove_background" find the
        /// same entry. The concurrent dictionary lets lookups run while entries are being added.
        /// </summary>
        private static readonly ConcurrentDictionary<string, JObject> Schemas =
            new ConcurrentDictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Turns true as soon as any one schema is stored.
        /// </summary>
        public static bool IsPopulated => !Schemas.IsEmpty;

        public static JObject GetSchema(string name)
        {
            // A null name becomes "" because ConcurrentDictionary throws on a null key. The stored
            // JObject itself is returned, so a caller that changes it must clone it first, as
            // BuiltinSkill does with DeepClone.
            return Schemas.TryGetValue(name ?? "", out var schema) ? schema : null;
        }
    }

    /// <summary>
    /// The program's own schemas for the server-backed tools, built from the arguments their handlers read.
    /// </summary>
    public static class LocalFallbackToolSchemas
    {
        /// <summary>
        /// Shared description for every image-path argument, so the tools all describe it the same
        /// way.
        /// </summary>
        private const string Img = "输入图片的本地路径";
        /// <summary>
        /// Shared description for the plain prompt argument of ai_redraw, nano_banana_pro and
        /// material_replace.
        /// </summary>
        private const string Prompt = "文字描述";

        /// <summary>
        /// Description, required arguments, then (name, type, description) for each argument; the type
        /// "string[]" is an array of strings, "angle[]" an array of {h, v, zoom}.
        /// </summary>
        private static readonly Dictionary<string, (string, string[], (string, string, string)[])> Tools =
            new Dictionary<string, (string, string[], (string, string, string)[])>(StringComparer.OrdinalIgnoreCase)
            {
                // Every argument named in the required array also appears in the argument list. An
                // empty required array, as for detail_enhance, lets the model send either
                // image_path or image_paths.
                ["remove_background"] = ("去除图片背景，返回透明背景图片", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["remove_watermark"] = ("去除图片中的水印和文字", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["multi_angle_image"] = ("由一张图生成多个视角的图片", new[] { "image_path" }, new[]
                {
                    ("image_path", "string", Img),
                    ("angles", "angle[]", "视角列表：h 水平角度、v 垂直角度、zoom 缩放（默认 5）；不填时生成三个默认视角")
                }),
                ["text_to_image"] = ("文生图：按描述生成图片", new[] { "prompt" }, new[]
                {
                    ("prompt", "string", "画面描述"), ("aspect_ratio", "string", "画面比例，如 16:9（可选）"),
                    ("width", "integer", "宽度像素，默认 1024"), ("height", "integer", "高度像素，默认 1024")
                }),
                ["describe_image"] = ("理解图像：描述图片内容", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["detail_enhance"] = ("高清放大图片", new string[0], new[]
                {
                    ("image_path", "string", Img), ("image_paths", "string[]", "多张图片的本地路径"),
                    ("scale_factor", "integer", "放大倍数 2 或 4，默认 2")
                }),
                ["generate_6view"] = ("由一张图生成六视图", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["room_design"] = ("旧房改造/室内设计", new[] { "image_path", "prompt" }, new[]
                {
                    ("image_path", "string", Img), ("prompt", "string", "设计描述"), ("space_type", "string", "空间类型（可选）"),
                    ("design_style", "string", "设计风格（可选）"), ("ref_image_path", "string", "参考图片路径（可选）")
                }),
                ["furniture_removal"] = ("移除图片中的家具", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["facade_transfer"] = ("建筑立面风格迁移", new[] { "input_image_path", "reference_image_path" }, new[]
                {
                    ("input_image_path", "string", Img), ("reference_image_path", "string", "参考图片路径"),
                    ("mode", "string", "模式，默认 accurate")
                }),
                ["ai_redraw"] = ("AI 图片编辑/渲染效果图", new[] { "image_path", "prompt" }, new[] { ("image_path", "string", Img), ("prompt", "string", Prompt) }),
                ["nano_banana_pro"] = ("Nano Banana Pro 高质量图片重绘", new[] { "prompt" }, new[]
                {
                    ("prompt", "string", Prompt), ("image_path", "string", Img), ("image_paths", "string[]", "多张图片的本地路径"),
                    ("resolution", "string", "1K、2K 或 4K，默认 1K"), ("aspect_ratio", "string", "画面比例，默认 auto")
                }),
                ["material_replace"] = ("替换图片中的材质", new[] { "image_path", "texture_image_path" }, new[]
                {
                    ("image_path", "string", Img), ("texture_image_path", "string", "材质图片路径"),
                    ("prompt", "string", Prompt), ("mask_path", "string", "蒙版图片路径（可选）")
                }),
                ["interior_render"] = ("3D 模型截图渲染为真实效果图", new[] { "image_path", "prompt" }, new[]
                {
                    ("image_path", "string", Img), ("prompt", "string", "渲染描述"), ("mode", "string", "渲染模式，默认 flux_2.0")
                }),
                ["image_to_3d"] = ("图片转 3D 模型（GLB），高质量", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["fast_3d"] = ("图片快速转 3D 模型（GLB）", new[] { "image_path" }, new[] { ("image_path", "string", Img) }),
                ["image_to_video"] = ("图片生成视频", new[] { "image_path", "prompt" }, new[]
                {
                    ("image_path", "string", Img), ("prompt", "string", "视频描述"),
                    ("resolution", "string", "720 或 1080，默认 720"), ("duration", "string", "秒数 5 或 10，默认 5")
                })
            };

        /// <summary>
        /// A new function-calling schema for the tool, or null for a tool this table doesn't know.
        /// </summary>
        public static JObject GetSchema(string name)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            if (name == null || !Tools.TryGetValue(name, out var tool)) return null;
            var (description, required, arguments) = tool;
            var properties = new JObject();
            foreach (var (argName, type, argDescription) in arguments)
            {
                // Both "string[]" and "angle[]" become "array". Any other type passes through
                // unchanged, so ("scale_factor", "integer", …) yields
                // {"type":"integer","description":…}.
                var property = new JObject { ["type"] = type.EndsWith("[]") ? "array" : type, ["description"] = argDescription };
                // A plain string array gets an items schema of strings.
                if (type == "string[]") property["items"] = new JObject { ["type"] = "string" };
                // Each angle is an object with numeric h, v and zoom members. None of them is
                // marked required, so zoom can be left out and take its default.
                if (type == "angle[]")
                    property["items"] = JObject.Parse("{\"type\":\"object\",\"properties\":{\"h\":{\"type\":\"number\"},\"v\":{\"type\":\"number\"},\"zoom\":{\"type\":\"number\"}}}");
                // Properties are added in the order the table lists them.
                properties[argName] = property;
            }
            // The name is the caller's spelling, not the table key. GetSchema("Remove_Background")
            // therefore returns the name "Remove_Background". New objects are built on every call,
            // so a caller may change them freely.
            return new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = new JObject { ["type"] = "object", ["properties"] = properties, ["required"] = new JArray(required) }
                }
            };
        }
    }
}
