using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 管理多个 MCP Client 连接，将 MCP 工具桥接到 ToolRouter。
    /// 注册 MCP 工具到 ToolRouter 后，`BuildToolDefinitions()` 就能让 LLM 看到并调用。
    /// </summary>
    public class McpToolBridge : IDisposable
    {
        private readonly List<McpClient> clients = new List<McpClient>();
        private readonly HashSet<string> connectedServerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>检查指定 server 是否已连接。</summary>
        public bool IsServerConnected(string serverId)
        {
            return !string.IsNullOrEmpty(serverId) && connectedServerIds.Contains(serverId);
        }

        /// <summary>
        /// Connect to a single MCP server and discover its tools.
        /// </summary>
        public async Task ConnectAsync(McpServerConfig config, CancellationToken cancellationToken)
        {
            // Disabled servers and configs without a command are skipped silently; nothing is
            // tracked for them.
            if (config == null || !config.Enabled || string.IsNullOrWhiteSpace(config.Command))
                return;

            // Check if already connected by server Id (not McpClient.ServerId which may differ)
            if (connectedServerIds.Contains(config.Id ?? ""))
                return;

            var client = new McpClient();
            try
            {
                await client.ConnectAsync(config.Command, config.Args, config.Env, cancellationToken);
                // The client is added only after a successful connect. On failure it is disposed
                // and the exception is rethrown, so the caller sees the error and no half-open
                // client is kept.
                clients.Add(client);
                // Track by config Id so we know this server is already connected
                connectedServerIds.Add(config.Id ?? client.ServerName);
                Trace.WriteLine($"[McpToolBridge] Connected '{client.ServerName}', {client.Tools.Count} tools");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[McpToolBridge] Failed to connect '{config.Id}': {ex.Message}");
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Register all connected MCP tools to the ToolRouter.
        /// Call this after ConnectAsync so the router can produce correct tool definitions.
        /// </summary>
        public void RegisterAll(ToolRouter router)
        {
            if (router == null) return;

            // Clients that disconnected after connecting are skipped, but they stay in the list
            // until Dispose.
            foreach (var client in clients)
            {
                if (!client.IsConnected) continue;

                foreach (var tool in client.Tools)
                {
                    var toolName = tool.Name;
                    // Skip if already registered
                    if (router.CanHandle(toolName)) continue;

                    // Handlers call the client they were registered from, even if other clients
                    // expose the same name.
                    var fc = client; // capture for closure
                    var schema = SanitizeSchema(tool.InputSchema);

                    var toolDef = new
                    {
                        type = "function",
                        function = new
                        {
                            name = toolName,
                            description = tool.Description ?? "",
                            parameters = schema
                        }
                    };

                    router.RegisterWithSchema(toolName, async (argsJson) =>
                    {
                        try
                        {
                            // The cancellation token is read from AgentContext at call time, not
                            // when the tool is registered.
                            return await fc.CallToolAsync(toolName, argsJson, AgentContext.CancellationToken);
                        }
                        catch (Exception ex)
                        {
                            return $"MCP 工具调用失败: {ex.Message}";
                        }
                    }, toolDef);
                }
            }
        }

        /// <summary>
        /// Get all tool names from all connected MCP clients.
        /// </summary>
        public List<string> GetAllToolNames()
        {
            var result = new List<string>();
            foreach (var client in clients)
            {
                if (!client.IsConnected) continue;
                foreach (var tool in client.Tools)
                    result.Add(tool.Name);
            }
            return result;
        }

        /// <summary>
        /// Get all tool descriptions from all connected MCP clients.
        /// </summary>
        public List<McpToolDefinition> GetAllToolDescriptions()
        {
            var result = new List<McpToolDefinition>();
            foreach (var client in clients)
            {
                if (!client.IsConnected) continue;
                foreach (var tool in client.Tools)
                    result.Add(tool);
            }
            return result;
        }

        // ------------------------------------------------------------------
        //  Schema sanitization
        // ------------------------------------------------------------------

        private static JObject SanitizeSchema(JObject schema)
        {
            if (schema == null)
                return new JObject { ["type"] = "object", ["properties"] = new JObject() };

            var result = (JObject)schema.DeepClone();

            // Remove JSON Schema meta fields that might confuse the LLM
            result.Remove("$schema");
            result.Remove("additionalProperties");

            // Ensure required "type" field
            if (result["type"] == null)
                result["type"] = "object";

            // Ensure "properties" exists
            if (result["properties"] == null)
                result["properties"] = new JObject();

            // Clean up nested properties: remove meta fields from each param
            if (result["properties"] is JObject props)
            {
                // Only top-level parameters are stripped; deeper nested schemas keep their meta
                // fields.
                foreach (var prop in props.Properties())
                {
                    if (prop.Value is JObject paramObj)
                    {
                        paramObj.Remove("$schema");
                        paramObj.Remove("additionalProperties");
                    }
                }
            }

            return result;
        }

        // ------------------------------------------------------------------
        //  Cleanup
        // ------------------------------------------------------------------

        public void Dispose()
        {
            foreach (var client in clients)
            {
                // Each client's errors are swallowed, so one failing dispose does not stop the
                // others from being cleaned up.
                try { client.Dispose(); } catch { }
            }
            clients.Clear();
            // The Id set is cleared together with the clients, so the same configs can be
            // connected again later.
            connectedServerIds.Clear();
        }
    }
}
