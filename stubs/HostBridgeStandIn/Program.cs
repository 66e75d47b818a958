// Stand-in for the blender-mcp server (uvx blender-mcp, python -m blender_mcp.server): an MCP server on stdin/stdout whose tools are the add-on's commands.
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace HostBridgeStandIn
{
    /// <summary>
    /// Lists the commands the add-on at 127.0.0.1:BLENDER_PORT reports as tools, and forwards each call to it.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            // Unset, it looks where the add-on used to listen (BlenderAddonInstaller.LegacyMcpPort), not on today's add-on port.
            int port = int.Parse(Environment.GetEnvironmentVariable("BLENDER_PORT") ?? "9876");
            var schema = JsonDocument.Parse("{\"type\":\"object\"}").RootElement;
            var options = new McpServerOptions
            {
                ServerInfo = new Implementation { Name = "blender-mcp", Version = "1.0.0" },
                Handlers = new McpServerHandlers
                {
                    ListToolsHandler = async (request, ct) =>
                    {
                        var capabilities = await HostStandIn.SendAsync(port, "get_capabilities", new JsonObject(), ct);
                        return new ListToolsResult
                        {
                            Tools = capabilities["result"]["commands"].AsArray()
                                .Select(c => new Tool { Name = c.ToString(), Description = "Blender: " + c, InputSchema = schema }).ToList()
                        };
                    },
                    CallToolHandler = async (request, ct) =>
                    {
                        var args = JsonSerializer.SerializeToNode(request.Params.Arguments ?? new Dictionary<string, JsonElement>()).AsObject();
                        var reply = await HostStandIn.SendAsync(port, request.Params.Name, args, ct);
                        bool ok = reply["status"]?.ToString() == "success";
                        return new CallToolResult
                        {
                            IsError = !ok,
                            Content = new List<ContentBlock> { new TextContentBlock { Text = ok ? reply["result"].ToJsonString() : reply["message"]?.ToString() } }
                        };
                    }
                }
            };
            await using var server = McpServer.Create(new StdioServerTransport("blender-mcp"), options);
            await server.RunAsync();
        }
    }
}
