/*
 * Exposes five .pptx tools to the agent by registering, for each, a JSON function schema and an
 * async handler with the ToolRouter. Four handlers pass the raw argument JSON straight to a Python
 * script and return its output. create_pptx first tries the in-process template engine: it parses
 * the arguments, resolves a template directory (fetching one when neither the bundled nor the
 * cache folder has it), writes the deck and reports path and slide count. It drops to the Python
 * script when the template cannot be resolved or anything throws. GetToolDescriptions and
 * GetToolDisplayName supply the names shown in the UI.
 */
using AIDesktopTools.Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 内置技能：PowerPoint 演示文稿创建
    /// </summary>
    public class PptxSkill : BuiltinSkill
    {
        public override string SkillId => "pptx";
        public override string DisplayName => "PowerPoint 演示文稿";
        public override string Description => "创建、编辑 PowerPoint (.pptx) 演示文稿，支持模板";

        /// <summary>
        /// Case-insensitive set of the five tool names registered below; GetToolDisplayName uses it
        /// to decide whether a name belongs to this skill, so a tool added to RegisterTools must
        /// also be added here to get its shared display name.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "create_pptx", "create_pptx_from_template", "apply_pptx_template",
            "edit_pptx", "read_pptx"
        };

        /// <summary>
        /// Each Register method builds its own schema and handler and none depends on another, so
        /// this order only decides the order in which the router receives them.
        /// </summary>
        public override void RegisterTools(ToolRouter router)
        {
            RegisterReadPptx(router);
            RegisterCreatePptx(router);
            RegisterCreatePptxFromTemplate(router);
            RegisterApplyTemplate(router);
            RegisterEditPptx(router);
        }

        /// <summary>
        /// read_pptx: the handler forwards the model's arguments unchanged, so file_path and the
        /// optional max_chars are interpreted only by the Python reader.
        /// </summary>
        private void RegisterReadPptx(ToolRouter router)
        {
            // Function-calling schema built as an anonymous object with the
            // type/function/parameters layout shared by every tool in this skill; only file_path
            // is required.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "read_pptx",
                    description = "读取 PowerPoint (.pptx) 文件文本内容。提取每页标题、正文、表格文本和备注文本，不解析复杂视觉布局，默认最多返回约 30000 字符。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_path = new { type = "string", description = "PowerPoint 文件的绝对路径" },
                            max_chars = new { type = "integer", description = "最多返回字符数，可选，默认 30000" }
                        },
                        required = new[] { "file_path" }
                    }
                }
            };

            // The router key and the schema's function.name are written separately; keep them
            // identical when renaming a tool.
            router.RegisterWithSchema("read_pptx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pptx/read_pptx.py", argsJson);
            }, schema);
        }

        /// <summary>
        /// create_pptx is the only tool here that does work in process before falling back to a
        /// script.
        /// </summary>
        private void RegisterCreatePptx(ToolRouter router)
        {
            // Besides title and slides, each slide item may pick a layout and carry one image or
            // an images array with labels; these description texts are what the model reads when
            // it fills in the arguments.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "create_pptx",
                    description = "创建 PowerPoint 演示文稿。自动生成封面页 + 内容页。返回生成的文件路径。支持内置高质量模板。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            title = new { type = "string", description = "演示文稿标题（封面页大标题）" },
                            subtitle = new { type = "string", description = "副标题（可选，显示在封面标题下方）" },
                            template = new { type = "string", description = "PPT模板: beige_interior(暖色室内设计风) 或 cream_minimal(极简几何风，默认)。始终推荐使用内置模板" },
                            slides = new
                            {
                                type = "array",
                                description = "内容页数组，每页包含 title 和 content。封面页自动生成，无需包含。",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        title = new { type = "string", description = "幻灯片标题" },
                                        content = new { type = "string", description = "幻灯片文本内容。换行分段，行首 '- ' 变为项目符号列表" },
                                        layout = new { type = "string", description = "布局: content(图文,默认), hero_image(全幅大图), comparison(前后对比), gallery(多图网格), section(章节页)" },
                                        image = new { type = "string", description = "单张图片路径（content/hero_image 布局用）" },
                                        images = new { type = "array", items = new { type = "string" }, description = "多张图片路径（comparison需2张, gallery需2-4张）" },
                                        labels = new { type = "array", items = new { type = "string" }, description = "图片标签（可选，如 ['改造前', '改造后']）" }
                                    },
                                    required = new[] { "title" }
                                }
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "title", "slides" }
                    }
                }
            };

            // Handler flow: parse arguments, choose a template, resolve it locally or by download,
            // build the deck with the engine; an unresolved template or any exception ends in the
            // Python script call after the catch.
            router.RegisterWithSchema("create_pptx", async (argsJson) =>
            {
                // Prefer built-in template engine over Python script
                try
                {
                    // A null argument string is treated as an empty object; malformed JSON or a
                    // top-level array makes Parse throw, which the catch turns into the Python
                    // fallback.
                    var args = JObject.Parse(argsJson ?? "{}");
                    // A missing or empty template falls back to cream_minimal, e.g.
                    // {"title":"Q3","slides":[]} ends up with template cream_minimal.
                    var template = (args["template"])?.ToString() ?? "";
                    if (string.IsNullOrEmpty(template))
                        template = "cream_minimal"; // default template

                    // If missing from both bundled and cache, try online download
                    bool hadLocal = PptTemplateEngine.IsTemplateAvailable(template,
                        System.IO.Path.Combine(ScriptExecutor.GetSkillsDir(), "pptx", "templates")) ||
                        PptTemplateEngine.IsTemplateAvailable(template, PptTemplateEngine.GetTemplateCacheDir());
                    // hadLocal is true when the template already sits in the bundled templates
                    // folder or in the engine's cache folder; EnsureTemplateAsync yields a
                    // directory holding it, or null. justDownloaded is true only when neither
                    // folder had it and a directory came back, as on the first use of a template
                    // supplied by download.
                    var resolved = await PptTemplateEngine.EnsureTemplateAsync(template);
                    bool justDownloaded = !hadLocal && resolved != null;

                    // The returned directory is checked again because a non-null result alone is
                    // not taken as proof that the template is present there; if either check
                    // fails, control leaves the try and the Python script runs.
                    if (resolved != null && PptTemplateEngine.IsTemplateAvailable(template, resolved))
                    {
                        // Defaults: a fixed title when title is absent and an empty subtitle;
                        // slides becomes null when the value is missing or is not a JSON array.
                        var title = (args["title"])?.ToString() ?? "演示文稿";
                        var subtitle = (args["subtitle"])?.ToString() ?? "";
                        var slides = args["slides"] as JArray;
                        var outputPath = (args["output_path"])?.ToString() ?? "";

                        // Without output_path, the file goes to a cache folder beside the running
                        // assembly, created on demand.
                        if (string.IsNullOrEmpty(outputPath))
                        {
                            var baseDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            var cacheDir = System.IO.Path.Combine(baseDir, "cache");
                            System.IO.Directory.CreateDirectory(cacheDir);
                            // The name joins local time to the second with the first four hex
                            // digits of a new GUID, e.g. ppt_<yyyyMMdd>_143005_3f9a.pptx, so two
                            // decks made within the same second are unlikely to share a name.
                            outputPath = System.IO.Path.Combine(cacheDir, $"ppt_{DateTime.Now:yyyyMMdd_HHmmss}_{System.Guid.NewGuid().ToString("N").Substring(0,4)}.pptx");
                        }

                        // The engine returns the number of slides written, which the message
                        // reports as including the cover.
                        var count = PptTemplateEngine.CreateFromTemplate(template, resolved, title, subtitle, slides, outputPath);

                        string result = $"PowerPoint 演示文稿已创建，已保存到: {outputPath}\n共 {count} 张幻灯片（含封面）\n使用模板: {template}";
                        // The cache note appears only on the run that fetched the template; on
                        // later runs the cache folder already has it, hadLocal is true and
                        // justDownloaded is false.
                        if (justDownloaded) result += "\n（模板已缓存到本地，下次使用无需重新下载）";
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only traced, and the agent receives the Python script's output
                    // instead; that script gets the original argument JSON, so the cream_minimal
                    // default chosen above is not passed on to it.
                    System.Diagnostics.Trace.WriteLine($"[PptxSkill] Template engine error, fallback to Python: {ex.Message}");
                }

                // Fallback to Python script
                return await ScriptExecutor.RunPythonScriptAsync("pptx/create_pptx.py", argsJson);
            }, schema);
        }

        /// <summary>
        /// create_pptx_from_template runs entirely in the Python script; template_path, title and
        /// slides are required, and layout_index selects a layout from the supplied template file.
        /// </summary>
        private void RegisterCreatePptxFromTemplate(ToolRouter router)
        {
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "create_pptx_from_template",
                    description = "从 .pptx 模板文件创建演示文稿，保留模板的母版、主题、配色方案。适合用户提供了模板文件的场景。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            template_path = new { type = "string", description = "模板 .pptx 文件的绝对路径" },
                            title = new { type = "string", description = "演示文稿标题（封面页）" },
                            subtitle = new { type = "string", description = "副标题（可选）" },
                            slides = new
                            {
                                type = "array",
                                description = "内容页数组",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        title = new { type = "string", description = "幻灯片标题" },
                                        content = new { type = "string", description = "幻灯片文本内容" },
                                        image = new { type = "string", description = "可选，要插入的图片文件绝对路径" },
                                        layout_index = new { type = "integer", description = "使用模板中的版式索引（默认 1，即第二个版式）" }
                                    },
                                    required = new[] { "title" }
                                }
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "template_path", "title", "slides" }
                    }
                }
            };

            router.RegisterWithSchema("create_pptx_from_template", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pptx/create_pptx_from_template.py", argsJson);
            }, schema);
        }

        /// <summary>
        /// apply_pptx_template moves the content of source_path onto the styling of template_path,
        /// all of it done by the Python script.
        /// </summary>
        private void RegisterApplyTemplate(ToolRouter router)
        {
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "apply_pptx_template",
                    description = "将已有 .pptx 文件的内容迁移到新模板样式。保留原有文本和图片内容，应用模板的主题、字体、配色、背景。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            source_path = new { type = "string", description = "源 .pptx 文件路径（要迁移内容的文件）" },
                            template_path = new { type = "string", description = "模板 .pptx 文件路径（要应用的样式模板）" },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "source_path", "template_path" }
                    }
                }
            };

            router.RegisterWithSchema("apply_pptx_template", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pptx/apply_template.py", argsJson);
            }, schema);
        }

        private void RegisterEditPptx(ToolRouter router)
        {
            // One flat item schema covers all five operation types: the bracketed prefix in each
            // description names the operations that read the field, positions and sizes are in
            // points, and only op and slide are required, so per-operation fields are checked by
            // the script. Operations run in array order and slide numbers start at 1.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "edit_pptx",
                    description = "编辑已有 .pptx 文件：添加形状(矩形/圆/三角/箭头等)、文本框、图片，设置幻灯片背景，删除形状。默认覆盖原文件。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            pptx_path = new { type = "string", description = "要编辑的 .pptx 文件路径" },
                            operations = new
                            {
                                type = "array",
                                description = "操作列表，按顺序执行",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        op = new { type = "string", description = "操作类型: add_shape, add_textbox, add_image, set_background, delete_shape" },
                                        slide = new { type = "integer", description = "目标幻灯片编号（1-based）" },
                                        // add_shape
                                        shape_type = new { type = "string", description = "[add_shape] 形状类型: rectangle, oval, triangle, diamond, arrow_right, arrow_left, star_5, heart 等" },
                                        left = new { type = "number", description = "左边距（磅）" },
                                        top = new { type = "number", description = "上边距（磅）" },
                                        width = new { type = "number", description = "宽度（磅）" },
                                        height = new { type = "number", description = "高度（磅）" },
                                        fill_color = new { type = "string", description = "[add_shape] 填充颜色 (#RRGGBB)" },
                                        line_color = new { type = "string", description = "[add_shape] 边框颜色 (#RRGGBB)" },
                                        // add_textbox / add_shape text
                                        text = new { type = "string", description = "[add_textbox/add_shape] 文本内容" },
                                        font_size = new { type = "integer", description = "[add_textbox] 字体大小（磅）" },
                                        font_color = new { type = "string", description = "[add_textbox] 字体颜色 (#RRGGBB)" },
                                        font_name = new { type = "string", description = "[add_textbox] 字体名称" },
                                        bold = new { type = "boolean", description = "[add_textbox] 是否加粗" },
                                        alignment = new { type = "string", description = "[add_textbox] 对齐: left, center, right" },
                                        // add_image
                                        image_path = new { type = "string", description = "[add_image/set_background] 图片文件路径" },
                                        // set_background
                                        color = new { type = "string", description = "[set_background] 背景颜色 (#RRGGBB)" },
                                        // delete_shape
                                        shape_name = new { type = "string", description = "[delete_shape] 要删除的形状名称" }
                                    },
                                    required = new[] { "op", "slide" }
                                }
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认覆盖原文件）" }
                        },
                        required = new[] { "pptx_path", "operations" }
                    }
                }
            };

            // Like the other script-backed tools, the handler neither inspects nor reorders the
            // operations before forwarding them.
            router.RegisterWithSchema("edit_pptx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pptx/edit_pptx.py", argsJson);
            }, schema);
        }

        /// <summary>
        /// UI listing of the same five tools; the names must match the registered ones, and these
        /// display names are literals kept apart from AgentToolDisplayNames.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new() { Name = "read_pptx", Description = "读取 PowerPoint 文本内容", DisplayName = "读取PPT" },
                new() { Name = "create_pptx", Description = "创建 PowerPoint 演示文稿", DisplayName = "创建PPT" },
                new() { Name = "create_pptx_from_template", Description = "从模板创建演示文稿，保留模板样式", DisplayName = "从模板创建PPT" },
                new() { Name = "apply_pptx_template", Description = "将已有PPT内容迁移到新模板样式", DisplayName = "应用PPT模板" },
                new() { Name = "edit_pptx", Description = "编辑PPT：添加形状、文本、图片、背景", DisplayName = "编辑PPT" },
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // Known names, matched ignoring case, are resolved through AgentToolDisplayNames, e.g.
            // "READ_PPTX" is looked up, while an unknown name such as "foo" comes back unchanged.
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }
    }
}
