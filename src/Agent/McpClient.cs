/*
 * Holds one MCP server connection. ConnectAsync starts the server process, performs the handshake,
 * fills Tools from the server's tool list, and only then stores the client. CallToolAsync throws
 * until that has happened. It converts the model's JSON arguments for the SDK and turns the SDK's
 * result back into text. Dispose closes the connection and clears the field, which turns
 * IsConnected false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// One MCP tool server, started as a child process and spoken to over its stdin/stdout through
    /// ModelContextProtocol.Core's client. Its tools are listed once, when it connects.
    /// </summary>
    public sealed class McpClient : IDisposable
    {
        /// <summary>
        /// Stays null until ConnectAsync has succeeded, so a connect that fails midway never leaves
        /// a half-ready client here.
        /// </summary>
        private ModelContextProtocol.Client.McpClient _client;

        public string ServerName { get; private set; } = "";
        public List<McpToolDefinition> Tools { get; } = new List<McpToolDefinition>();
        public bool IsConnected => _client != null;

        public async Task ConnectAsync(string command, string[] args, Dictionary<string, string> env, CancellationToken cancellationToken)
        {
            // The environment variables are copied into a new dictionary. A null env leaves
            // EnvironmentVariables null.
            var transport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Command = command,
                Arguments = args ?? new string[0],
                EnvironmentVariables = env?.ToDictionary(e => e.Key, e => (string)e.Value)
            });
            var client = await ModelContextProtocol.Client.McpClient.CreateAsync(transport, cancellationToken: cancellationToken).ConfigureAwait(false);
            try
            {
                foreach (var tool in await client.ListToolsAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
                {
                    Tools.Add(new McpToolDefinition
                    {
                        Name = tool.Name,
                        Description = tool.Description,
                        InputSchema = JObject.Parse(tool.JsonSchema.GetRawText())
                    });
                }
            }
            catch
            {
                // The new client is disposed before the error is rethrown, so a connection whose
                // tool listing failed is not kept.
                await client.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            // Falls back to the command text when the server reports no name.
            ServerName = client.ServerInfo?.Name ?? command;
            _client = client;
        }

        /// <summary>
        /// Calls a tool with its JSON arguments; the result comes back as text for the model, with any
        /// image saved to a file (see McpImageResultNormalizer), and "错误: " before a tool's own error.
        /// </summary>
        public async Task<string> CallToolAsync(string name, string argsJson, CancellationToken cancellationToken)
        {
            if (_client == null) throw new InvalidOperationException("MCP server is not connected.");
            // Blank arguments become an empty map. Otherwise each value stays a System.Text.Json
            // JsonElement, boxed as an object for the SDK.
            var args = string.IsNullOrWhiteSpace(argsJson)
                ? new Dictionary<string, object>()
                : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(argsJson).ToDictionary(a => a.Key, a => (object)a.Value);
            var result = await _client.CallToolAsync(name, args, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The result is serialized with the MCP options and parsed again as a JObject, the
            // form McpImageResultNormalizer reads.
            var json = JObject.Parse(JsonSerializer.Serialize(result, McpJsonUtilities.DefaultOptions));
            var text = McpImageResultNormalizer.Default.NormalizeToolCallResult(json).ProviderText;
            // IsError is a nullable bool, so only an explicit true adds the error prefix.
            return result.IsError == true ? "错误: " + text : text;
        }

        public void Dispose()
        {
            var client = _client;
            // The field is cleared before disposing, so a second Dispose finds null and does
            // nothing.
            _client = null;
            client?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    public class McpToolDefinition
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public JObject InputSchema { get; set; }
    }
}
