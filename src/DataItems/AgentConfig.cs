/*
 * Holds the agent settings: run limits and flags, the model provider list and the MCP server list.
 * CreateDefault builds the starting configuration, and GetProvider picks a provider by id with
 * fallbacks. The DCC helpers keep at most one of three tool servers enabled, and the rhino one is
 * switched through RhinoMcpEnabled instead of a server entry. AgentProviderConfig carries one
 * provider's endpoint, key, model and token limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIDesktopTools.Agent;

namespace AIDesktopTools.DataItems
{
    public class AgentConfig
    {
        /// <summary>
        /// GetProvider matches this case-insensitively against ProviderId; an id that is not in
        /// Providers makes it return the first provider instead.
        /// </summary>
        public string ActiveProviderId { get; set; } = "cloud";
        public int MaxRounds { get; set; } = 20;
        public bool UseCustomProvider { get; set; }
        public bool EnableRealLlmCall { get; set; } = true;
        public bool ReadOnlySuggestionMode { get; set; }
        public bool RhinoMcpEnabled { get; set; }
        public string PreferredRhinoMajorVersion { get; set; } = "auto";
        public string ActiveRhinoBackendId { get; set; } = "auto";
        public List<AgentProviderConfig> Providers { get; set; } = new List<AgentProviderConfig>();
        public List<McpServerConfig> McpServers { get; set; } = new List<McpServerConfig>();
        public List<SkillConfig> Skills { get; set; } = new List<SkillConfig>();
        public bool ShowPythonRuntimeDiagnostics { get; set; }
        public bool MigratedNonCloudKeyClear { get; set; }

        /// <summary>
        /// Returns a new object on each call, so callers can change it freely; GetProvider also
        /// uses it to refill an empty provider list.
        /// </summary>
        public static AgentConfig CreateDefault()
        {
            var config = new AgentConfig
            {
                ActiveProviderId = "cloud",
                MaxRounds = 20,
                EnableRealLlmCall = true,
                ReadOnlySuggestionMode = false,
                RhinoMcpEnabled = false,
                PreferredRhinoMajorVersion = "auto",
                ActiveRhinoBackendId = "auto",
                ShowPythonRuntimeDiagnostics = false
            };

            // Five server entries, all starting disabled except the last; three leave Command
            // empty.
            config.McpServers = new List<McpServerConfig>();
            config.McpServers.Add(new McpServerConfig
            {
                Id = BlenderMcpId,
                Name = "Blender",
                Command = "uvx",
                Args = new[] { "blender-mcp" },
                Enabled = false
            });
            config.McpServers.Add(new McpServerConfig
            {
                Id = SketchUpMcpId,
                Name = "SketchUp",
                Command = "",
                Args = new string[0],
                Enabled = false
            });
            // The rhino entries use their own ids. NormalizeDccMcpId folds any id that
            // RhinoMcpBackends.IsRhinoBackendId accepts into RhinoDccMcpId, and the DCC helpers
            // read that group's state from RhinoMcpEnabled rather than from these entries'
            // Enabled.
            config.McpServers.Add(new McpServerConfig
            {
                Id = "rhino_official_mcneel",
                Name = "RhinoMCP 2.0",
                Command = "",
                Args = new[] { "--default-version", "8", "--startup-timeout", "120" },
                Enabled = false
            });
            config.McpServers.Add(new McpServerConfig
            {
                Id = "rhino_legacy",
                Name = "RhinoMCP 1.0",
                Command = "python",
                Args = new[] { "-m", "rhino_mcp.server" },
                Enabled = false
            });
            config.McpServers.Add(new McpServerConfig
            {
                Id = "powerpoint",
                Name = "PowerPoint / WPS",
                Command = "",
                Args = new string[0],
                Enabled = true
            });

            // Ten providers; the first, "cloud", matches the ActiveProviderId default and is the
            // one GetProvider falls back to. ApiKey stays at its empty default on every entry.
            config.Providers = new List<AgentProviderConfig>
            {
                new AgentProviderConfig
                {
                    ProviderId = "cloud",
                    DisplayName = "Design 2Bots Cloud",
                    BaseUrl = "https://llm-cloud.example/api/agentllm/v1",
                    Model = "deepseek-v4-flash",
                    MaxTokens = 4096
                },
                new AgentProviderConfig { ProviderId = "deepseek", DisplayName = "DeepSeek", BaseUrl = "https://api.deepseek.com", Model = "deepseek-v4-flash", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "qwen", DisplayName = "通义千问 (Qwen)", BaseUrl = "https://dashscope.aliyuncs.com/compatible-mode", Model = "qwen-plus", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "openai", DisplayName = "OpenAI", BaseUrl = "https://api.openai.com", Model = "gpt-4o", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "kimi", DisplayName = "Kimi (月之暗面)", BaseUrl = "https://api.moonshot.cn", Model = "kimi-k2.5", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "gemini", DisplayName = "Google Gemini", BaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai", Model = "gemini-2.0-flash", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "glm", DisplayName = "GLM (智谱)", BaseUrl = "https://open.bigmodel.cn/api/paas", Model = "glm-4-flash", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "minimax", DisplayName = "MiniMax", BaseUrl = "https://api.minimax.chat", Model = "MiniMax-Text-01", MaxTokens = 4096 },
                new AgentProviderConfig { ProviderId = "custom_openai", DisplayName = "自定义 (OpenAI 兼容)", BaseUrl = "", Model = "", MaxTokens = 4096 },
                AgentProviderConfig.CreateClaudeDefault()
            };
            return config;
        }

        /// <summary>
        /// Refills a null or empty Providers with the defaults, which changes this object. It then
        /// matches ProviderId case-insensitively, so "CLOUD" finds the "cloud" entry; a blank or
        /// unknown id returns the first entry.
        /// </summary>
        public AgentProviderConfig GetProvider(string providerId)
        {
            if (Providers == null || Providers.Count == 0)
                Providers = CreateDefault().Providers;

            if (!string.IsNullOrWhiteSpace(providerId))
            {
                var match = Providers.FirstOrDefault(item =>
                    string.Equals(item.ProviderId, providerId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }

            return Providers.FirstOrDefault();
        }

        // ------------------------------------------------------------
        // DCC MCP mutual exclusion: Blender / SketchUp / Rhino
        // ------------------------------------------------------------

        public const string BlenderMcpId = "blender";
        public const string SketchUpMcpId = "sketchup";
        public const string RhinoDccMcpId = "rhino";
        /// <summary>
        /// Maps any casing of the three DCC ids to its constant, so "BLENDER" gives BlenderMcpId,
        /// and maps any id IsRhinoBackendId accepts to RhinoDccMcpId. Blank or other ids give null.
        /// </summary>
        public static string? NormalizeDccMcpId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            if (string.Equals(id, BlenderMcpId, StringComparison.OrdinalIgnoreCase)) return BlenderMcpId;
            if (string.Equals(id, SketchUpMcpId, StringComparison.OrdinalIgnoreCase)) return SketchUpMcpId;
            if (string.Equals(id, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase) || RhinoMcpBackends.IsRhinoBackendId(id)) return RhinoDccMcpId;
            return null;
        }

        /// <summary>
        /// The rhino state comes from RhinoMcpEnabled. Other ids need an existing, enabled
        /// McpServers entry, so a missing entry or a non-DCC id reads as disabled.
        /// </summary>
        private bool IsDccMcpEnabled(string id)
        {
            var normalized = NormalizeDccMcpId(id);

            if (string.Equals(normalized, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase)) return RhinoMcpEnabled;
            var server = FindMcpServer(normalized);
            return server != null && server.Enabled;
        }

        /// <summary>
        /// Does nothing when the id is not a DCC id or its server entry is absent.
        /// </summary>
        private void SetDccMcpEnabled(string id, bool enabled)
        {
            var normalized = NormalizeDccMcpId(id);
            if (string.Equals(normalized, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase))
            {
                RhinoMcpEnabled = enabled;
                return;
            }
            var server = FindMcpServer(normalized);
            if (server != null)
                server.Enabled = enabled;
        }
        /// <summary>
        /// A preferred id wins only if it is already enabled; otherwise the first enabled in the
        /// order BlenderMcpId, SketchUpMcpId, RhinoDccMcpId is kept. All three are then written, so
        /// at most one stays on. Example: Blender and Rhino both on with preferred "rhino" leaves
        /// only Rhino on; with no preference Blender stays and RhinoMcpEnabled becomes false; if
        /// none is on, all end off.
        /// </summary>
        public void EnforceSingleDccMcp(string? preferredDccId = null)
        {
            var preferred = NormalizeDccMcpId(preferredDccId);
            string? selected = null;
            if (!string.IsNullOrEmpty(preferred) && IsDccMcpEnabled(preferred))
                selected = preferred;
            if (selected == null)
            {
                if (IsDccMcpEnabled(BlenderMcpId)) selected = BlenderMcpId;
                else if (IsDccMcpEnabled(SketchUpMcpId)) selected = SketchUpMcpId;
                else if (IsDccMcpEnabled(RhinoDccMcpId)) selected = RhinoDccMcpId;
            }

            SetDccMcpEnabled(BlenderMcpId, string.Equals(selected, BlenderMcpId, StringComparison.OrdinalIgnoreCase));
            SetDccMcpEnabled(SketchUpMcpId, string.Equals(selected, SketchUpMcpId, StringComparison.OrdinalIgnoreCase));
            RhinoMcpEnabled = string.Equals(selected, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Case-insensitive lookup by id; returns null when the list is null, the id is blank, or
        /// no entry matches.
        /// </summary>
        private McpServerConfig FindMcpServer(string id)
        {
            if (McpServers == null || string.IsNullOrWhiteSpace(id)) return null;
            return McpServers.FirstOrDefault(s =>
                string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The property defaults let a bare instance serve as a provider entry with an empty key;
    /// CreateDefault overrides them for each entry.
    /// </summary>
    public class AgentProviderConfig
    {
        public string ProviderId { get; set; } = "deepseek";
        /// <summary>
        /// Id given to the entry built by CreateClaudeDefault, so GetProvider can find that entry
        /// by this constant.
        /// </summary>
        public const string ClaudeProviderId = "claude_sdk";

        public string DisplayName { get; set; } = "DeepSeek";
        public string BaseUrl { get; set; } = "https://api.deepseek.com";
        public string ApiKey { get; set; } = "";
        public string Model { get; set; } = "deepseek-v4-flash";
        public int MaxTokens { get; set; } = 4096;

        /// <summary>
        /// Leaves BaseUrl and ApiKey empty, unlike the property defaults, so this entry carries no
        /// endpoint of its own.
        /// </summary>
        public static AgentProviderConfig CreateClaudeDefault()
        {
            return new AgentProviderConfig
            {
                ProviderId = ClaudeProviderId,
                DisplayName = "Claude Agent SDK",
                BaseUrl = "",
                ApiKey = "",
                Model = "claude-3-7-sonnet-latest",
                MaxTokens = 4096
            };
        }
    }
}
