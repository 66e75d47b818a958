/*
 * Makes one configured MCP server usable as a skill through an McpToolBridge. InitializeAsync
 * connects once and afterwards reports readiness through the bridge. A failed connect stores its
 * message, and later calls return that message without trying again until ResetFailure clears it.
 * Tool registration and descriptions come straight from the bridge, and Shutdown disposes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// One MCP tool server (Blender, Rhino, ...) as a skill: it connects when initialised and then offers the
    /// server's tools. A failed connect is not tried again until ResetFailure.
    /// </summary>
    public class McpSkill : ISkill
    {
        private readonly McpServerConfig _config;
        private readonly McpToolBridge _bridge = new McpToolBridge();
        /// <summary>
        /// Null means no failure is remembered; otherwise holds the message InitializeAsync keeps
        /// returning.
        /// </summary>
        private string _failure;

        public McpSkill(McpServerConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public string SkillId => _config.Id;
        public string DisplayName => string.IsNullOrEmpty(_config.Name) ? _config.Id : _config.Name;
        public string Description => DisplayName + " (MCP)";
        public string Category => "mcp";
        public bool RequiresConnection => true;
        public bool IsReady => _bridge.IsServerConnected(_config.Id);

        public async Task<string> InitializeAsync(CancellationToken ct)
        {
            // Readiness is checked before the stored failure, so a server that is connected again
            // reports success.
            if (IsReady) return "";
            if (_failure != null) return _failure;
            try
            {
                await _bridge.ConnectAsync(_config, ct).ConfigureAwait(false);
                return "";
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The message is stored as well as returned. Cancellation is not caught here, so a
                // cancelled connect is not remembered and can be tried again.
                return _failure = "连接失败: " + ex.Message;
            }
        }

        public void ResetFailure()
        {
            // The next InitializeAsync will try to connect again.
            _failure = null;
        }

        public void RegisterTools(ToolRouter router)
        {
            _bridge.RegisterAll(router);
        }

        public List<SkillToolInfo> GetToolDescriptions()
        {
            var list = new List<SkillToolInfo>();
            foreach (var tool in _bridge.GetAllToolDescriptions())
                list.Add(new SkillToolInfo { Name = tool.Name, Description = tool.Description ?? "", DisplayName = tool.Name });
            return list;
        }

        public string GetToolDisplayName(string toolName)
        {
            return toolName;
        }

        public void Shutdown()
        {
            _bridge.Dispose();
        }
    }
}
