/*
 * Offers one web_search tool: its schema asks for a query and an optional result count, and its
 * handler passes the arguments unchanged to a Python search script and returns whatever text that
 * script produces.
 */
using AIDesktopTools.Agent;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 内置技能：网络搜索
    /// </summary>
    public class WebSearchSkill : BuiltinSkill
    {
        public override string SkillId => "web_search";
        public override string DisplayName => "网络搜索";
        public override string Description => "搜索互联网获取实时信息和参考资料";

        /// <summary>
        /// Case-insensitive membership set consulted only by GetToolDisplayName.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "web_search"
        };

        public override void RegisterTools(ToolRouter router)
        {
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "web_search",
                    description = "搜索互联网获取实时信息。输入搜索关键词，返回相关搜索结果（标题、摘要、链接）。适用于查找最新资讯、设计参考、技术文档等。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            query = new { type = "string", description = "搜索关键词" },
                            max_results = new { type = "integer", description = "最大返回结果数（默认5，最大10）" }
                        },
                        required = new[] { "query" }
                    }
                }
            };

            // The default of 5 and maximum of 10 stated for max_results are not applied in this
            // handler; the arguments reach the script exactly as the model sent them.
            router.RegisterWithSchema("web_search", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("web_search/search.py", argsJson);
            }, schema);
        }

        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new() { Name = "web_search", Description = "搜索互联网获取实时信息", DisplayName = "网络搜索" },
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // web_search in any letter case is resolved through AgentToolDisplayNames; any other
            // name comes back unchanged.
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }
    }
}
