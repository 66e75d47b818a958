/*
 * Registers two spreadsheet tools, create_xlsx and read_xlsx, each pairing a JSON function schema
 * with a handler that hands the raw argument JSON to a Python script and returns its output. The
 * schemas only describe the expected shapes to the model; parsing, defaults and file handling all
 * happen in the scripts. A local map supplies the display names shown in the UI, and
 * GetToolDescriptions lists the same two tools.
 */
using AIDesktopTools.Agent;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 内置技能：Excel 表格创建
    /// </summary>
    public class XlsxSkill : BuiltinSkill
    {
        public override string SkillId => "xlsx";
        public override string DisplayName => "Excel 表格";
        public override string Description => "创建和读取 Excel (.xlsx) 电子表格";

        // Chinese display name map
        private static readonly Dictionary<string, string> ToolDisplayNames = new()
        {
            { "create_xlsx", "创建Excel表格" },
            { "read_xlsx", "读取Excel表格" },
        };

        /// <summary>
        /// Both tools are registered in this one method; the two schema variables stay separate
        /// because each anonymous object has its own shape.
        /// </summary>
        public override void RegisterTools(ToolRouter router)
        {
            // ---- Create Excel tool ----
            var createSchema = new
            {
                type = "function",
                function = new
                {
                    name = "create_xlsx",
                    description = "创建 Excel 电子表格。通过 JSON 指定表头和行数据。返回生成的文件路径。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            sheet_name = new { type = "string", description = "工作表名称（默认 'Sheet1'）" },
                            headers = new
                            {
                                type = "array",
                                items = new { type = "string" },
                                description = "表头列名数组，如 [\"姓名\", \"年龄\", \"城市\"]"
                            },
                            rows = new
                            {
                                type = "array",
                                items = new
                                {
                                    type = "array",
                                    items = new { type = "string" }
                                },
                                description = "数据行数组，每行是一个数组，如 [[\"张三\", \"25\", \"北京\"], [\"李四\", \"30\", \"上海\"]]"
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "headers", "rows" }
                    }
                }
            };

            // rows is an array of string arrays, one inner array per data row in header order,
            // e.g. headers ["Name","Age"] with rows [["A","25"]] describes one data row; numbers
            // travel as strings under this schema.
            router.RegisterWithSchema("create_xlsx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("xlsx/create_xlsx.py", argsJson);
            }, createSchema);

            // ---- Read Excel tool ----
            var readSchema = new
            {
                type = "function",
                function = new
                {
                    name = "read_xlsx",
                    description = "读取 Excel 表格内容。返回表头和数据行（JSON 格式）。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_path = new { type = "string", description = "Excel 文件的绝对路径" },
                            sheet_name = new { type = "string", description = "要读取的工作表名称（可选，默认第一个）" }
                        },
                        required = new[] { "file_path" }
                    }
                }
            };

            // The schema says the first sheet is read when sheet_name is omitted; that choice,
            // like the JSON shape of the result, is made by the script.
            router.RegisterWithSchema("read_xlsx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("xlsx/read_xlsx.py", argsJson);
            }, readSchema);
        }

        /// <summary>
        /// These display names repeat those in ToolDisplayNames; change both together so the list
        /// and the lookup agree.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new() { Name = "create_xlsx", Description = "创建 Excel 电子表格", DisplayName = "创建Excel表格" },
                new() { Name = "read_xlsx", Description = "读取 Excel 表格内容", DisplayName = "读取Excel表格" },
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // The lookup is case-sensitive, so only exact tool names are translated and anything
            // else is returned unchanged.
            return ToolDisplayNames.TryGetValue(toolName, out var name) ? name : toolName;
        }
    }
}
