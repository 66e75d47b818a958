/*
 * Registers three PDF tools whose handlers do no work in C#: each passes the agent's raw argument
 * JSON unchanged to a Python script under pdf/ through ScriptExecutor.RunPythonScriptAsync and
 * returns its string result. Each tool is registered with an inline function-calling schema: a
 * name, a description and a JSON Schema telling the model which arguments exist and which are
 * required. GetToolDescriptions and GetToolDisplayName supply the short listing text and the
 * Chinese display names for the same three tool names.
 */
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    public class PdfSkill : BuiltinSkill
    {
        /// <summary>
        /// Display names keyed by tool name. The default comparer makes lookups case-sensitive,
        /// unlike the case-insensitive set in the 3D skill.
        /// </summary>
        private static readonly Dictionary<string, string> ToolDisplayNames = new Dictionary<string, string>
        {
            { "read_pdf", "读取PDF" },
            { "create_pdf", "创建PDF" },
            { "merge_pdf", "合并PDF" }
        };

        public override string SkillId => "pdf";
        public override string DisplayName => "PDF 文档";
        public override string Description => "读取、创建和合并 PDF 文档";

        public override void RegisterTools(ToolRouter router)
        {
            // The schema is an anonymous object in the function-calling shape: type "function"
            // plus a function block with name, description and a JSON Schema for the parameters.
            // It repeats the tool name given to RegisterWithSchema.
            var readPdfArgs = new
            {
                type = "function",
                function = new
                {
                    name = "read_pdf",
                    description = "读取 PDF 文档内容。提取指定页码范围的文字。返回提取的文字内容。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_path = new { type = "string", description = "PDF 文件的绝对路径" },
                            pages = new { type = "string", description = "页码范围（可选），如 '1-5' 或 '1,3,5'，默认全部" }
                        },
                        required = new[] { "file_path" }
                    }
                }
            };
            // argsJson is forwarded untouched, so checking file_path and the pages format (for
            // example '1-5' or '1,3,5') is left to read_pdf.py. The schema's required list is the
            // only C# statement that file_path is needed.
            router.RegisterWithSchema("read_pdf", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pdf/read_pdf.py", argsJson);
            }, readPdfArgs);

            var createPdfArgs = new
            {
                type = "function",
                function = new
                {
                    name = "create_pdf",
                    description = "创建 PDF 文档。支持标题和文本段落。返回生成的文件路径。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            title = new { type = "string", description = "文档标题" },
                            content = new { type = "string", description = "文档内容（支持换行分段）" },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "content" }
                    }
                }
            };
            // Only content is required. title and output_path are optional and, like every
            // argument, are interpreted by create_pdf.py.
            router.RegisterWithSchema("create_pdf", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pdf/create_pdf.py", argsJson);
            }, createPdfArgs);

            // file_paths is declared as an array of strings, so the model sends a JSON list that
            // merge_pdf.py receives as-is.
            var mergePdfArgs = new
            {
                type = "function",
                function = new
                {
                    name = "merge_pdf",
                    description = "合并多个 PDF 文件为一个。返回合并后的文件路径。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_paths = new { type = "array", items = new { type = "string" }, description = "要合并的 PDF 文件路径数组" },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "file_paths" }
                    }
                }
            };
            router.RegisterWithSchema("merge_pdf", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pdf/merge_pdf.py", argsJson);
            }, mergePdfArgs);
        }

        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "read_pdf", Description = "读取 PDF 文档内容", DisplayName = "读取PDF" },
                new SkillToolInfo { Name = "create_pdf", Description = "创建 PDF 文档", DisplayName = "创建PDF" },
                new SkillToolInfo { Name = "merge_pdf", Description = "合并多个 PDF 文件", DisplayName = "合并PDF" }
            };
        }

        /// <summary>
        /// Unknown names fall back to the name itself.
        /// </summary>
        public override string GetToolDisplayName(string toolName)
        {
            if (ToolDisplayNames.TryGetValue(toolName, out string zhName))
                return zhName;
            return toolName;
        }
    }
}
