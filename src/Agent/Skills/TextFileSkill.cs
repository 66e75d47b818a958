/*
 * Registers the single read_txt tool, whose handler forwards the model's argument JSON unchanged
 * to a Python script and returns the script's output; the same tool is listed for the UI with its
 * display name.
 */
using AIDesktopTools.Agent;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    public class TextFileSkill : BuiltinSkill
    {
        public override string SkillId => "text_file";
        public override string DisplayName => "文本文件";
        public override string Description => "读取本地文本、Markdown 和 CSV 文件";

        /// <summary>
        /// Display names come from this local map rather than the shared table, and the default
        /// dictionary comparer makes lookups case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> ToolDisplayNames = new()
        {
            { "read_txt", "读取文本" }
        };

        public override void RegisterTools(ToolRouter router)
        {
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "read_txt",
                    description = "读取本地文本文件内容，支持 .txt/.md/.csv。自动尝试 UTF-8、UTF-8 BOM 和 GB18030 编码，默认最多返回约 30000 字符。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_path = new { type = "string", description = "文本文件的绝对路径" },
                            max_chars = new { type = "integer", description = "最多返回字符数，可选，默认 30000" }
                        },
                        required = new[] { "file_path" }
                    }
                }
            };

            // The encoding fallback and the max_chars limit are described in the schema text but
            // carried out by the script, not in this handler.
            router.RegisterWithSchema("read_txt", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("text/read_txt.py", argsJson);
            }, schema);
        }

        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new() { Name = "read_txt", Description = "读取文本、Markdown 或 CSV 文件内容", DisplayName = "读取文本" },
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // A name absent from the map, e.g. "READ_TXT" under the case-sensitive lookup, is
            // returned as given.
            return ToolDisplayNames.TryGetValue(toolName, out var name) ? name : toolName;
        }
    }
}
