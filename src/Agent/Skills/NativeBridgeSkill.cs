/*
 * Wraps an INativeToolBridge so that a native application's tools appear as an ISkill in the
 * "native" category. Identity, readiness and tool registration come straight from the bridge. The
 * description and an optional map from tool name to display name are supplied by whoever
 * constructs the skill. InitializeAsync connects the bridge only when it is not yet connected and
 * the application is available, and Shutdown passes straight through to the bridge.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 将 INativeToolBridge 适配为 ISkill，使原生应用工具（如 Clip Studio Paint）
    /// 能在 Tool Search Tool 机制中作为 native 分类自动发现。
    /// </summary>
    public class NativeBridgeSkill : ISkill
    {
        private readonly INativeToolBridge _bridge;
        private readonly string _description;
        private readonly Dictionary<string, string> _toolDisplayNames;

        /// <summary>
        /// Only bridge is mandatory. A null description becomes "" and a null display-name map
        /// becomes an empty one, so later lookups need no null checks.
        /// </summary>
        public NativeBridgeSkill(INativeToolBridge bridge, string description, Dictionary<string, string> toolDisplayNames = null)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _description = description ?? "";
            _toolDisplayNames = toolDisplayNames ?? new Dictionary<string, string>();
        }

        public string SkillId => _bridge.BridgeId;
        public string DisplayName => _bridge.DisplayName;
        public string Description => _description;
        public string Category => "native";
        /// <summary>
        /// RequiresConnection is always true, and IsReady follows the bridge's live connection
        /// state.
        /// </summary>
        public bool RequiresConnection => true;
        public bool IsReady => _bridge.IsConnected;

        /// <summary>
        /// Checks run in order. An existing connection returns "Already connected" without
        /// reconnecting, and an unavailable application returns a message without trying to
        /// connect. Only otherwise is ConnectAsync awaited and its message returned.
        /// </summary>
        public async Task<string> InitializeAsync(CancellationToken ct)
        {
            if (_bridge.IsConnected)
                return "Already connected";
            if (!_bridge.IsApplicationAvailable())
                return "应用未启动";
            return await _bridge.ConnectAsync(ct);
        }

        public void RegisterTools(ToolRouter router)
        {
            _bridge.RegisterTools(router);
        }

        public List<SkillToolInfo> GetToolDescriptions()
        {
            var result = new List<SkillToolInfo>();
            foreach (var t in _bridge.GetToolDescriptions())
            {
                string displayName = t.Name;
                // TryGetValue overwrites displayName with null when the name is not in the map, so
                // the ?? below restores the tool name; a tool absent from the map is listed under
                // its own name.
                _toolDisplayNames.TryGetValue(t.Name, out displayName);
                result.Add(new SkillToolInfo
                {
                    Name = t.Name,
                    Description = t.Description,
                    DisplayName = displayName ?? t.Name
                });
            }
            return result;
        }

        public string GetToolDisplayName(string toolName)
        {
            if (_toolDisplayNames.TryGetValue(toolName, out var name))
                return name;
            return toolName;
        }

        public void Shutdown()
        {
            _bridge.Shutdown();
        }
    }
}
