// Stand-in for the add-ons inside Blender, Rhino and SketchUp (src/Resources): answers their commands from a plain scene kept in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HostBridgeStandIn
{
    /// <summary>
    /// A TCP server on 127.0.0.1 (port 0 takes a free one) framed like the Blender and Rhino add-ons, one bare
    /// JSON object {"type","params"} in and {"status","result"|"message"} out, or with jsonRpcLines like the
    /// SketchUp extension, line-delimited JSON-RPC 2.0 with the tool name as method.
    /// </summary>
    public sealed class HostStandIn : IDisposable
    {
        private static readonly string[] Commands = { "get_capabilities", "get_scene_info", "get_object_info", "get_selection", "create_box" };
        private readonly TcpListener _listener;
        private readonly bool _jsonRpcLines;
        private readonly List<JsonObject> _objects = new List<JsonObject>();
        private List<JsonObject> _selection = new List<JsonObject>();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public HostStandIn(int port, bool jsonRpcLines = false)
        {
            _jsonRpcLines = jsonRpcLines;
            _objects.Add(new JsonObject { ["name"] = "Cube", ["type"] = "MESH", ["location"] = new JsonArray(0, 0, 0) });
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync();
        }

        public JsonNode Run(string command, JsonObject args)
        {
            lock (_objects)
            {
                switch (command)
                {
                    case "get_capabilities":
                        return new JsonObject { ["protocol_version"] = 2, ["commands"] = new JsonArray(Commands.Select(c => (JsonNode)c).ToArray()) };
                    case "hello":
                    case "health":
                        return new JsonObject
                        {
                            ["success"] = true, ["plugin"] = "DesignToolbox SketchUp MCP", ["version"] = "0.3.2",
                            ["protocol_version"] = "dt-sketchup-jsonrpc-line-v1", ["port"] = Port,
                            ["tools"] = new JsonArray(Commands.Skip(1).Select(c => (JsonNode)c).ToArray())
                        };
                    case "get_scene_info":
                        return new JsonObject { ["object_count"] = _objects.Count, ["objects"] = new JsonArray(_objects.Select(o => o.DeepClone()).ToArray()) };
                    case "get_object_info":
                        var named = _objects.FirstOrDefault(o => o["name"].ToString() == args["name"]?.ToString())
                            ?? throw new InvalidOperationException("Object not found: " + args["name"]);
                        _selection = new List<JsonObject> { named };
                        return named.DeepClone();
                    case "get_selection":
                        // The objects last created or named.
                        return new JsonObject { ["count"] = _selection.Count, ["entities"] = new JsonArray(_selection.Select(o => o.DeepClone()).ToArray()) };
                    case "create_box":
                        var box = new JsonObject
                        {
                            ["name"] = args["name"]?.ToString() ?? "Box" + _objects.Count, ["type"] = "MESH",
                            ["location"] = args["position"]?.DeepClone() ?? new JsonArray(0, 0, 0),
                            ["dimensions"] = args["dimensions"]?.DeepClone() ?? new JsonArray(1, 1, 1)
                        };
                        _objects.Add(box);
                        _selection = new List<JsonObject> { box };
                        return box.DeepClone();
                    default:
                        throw new InvalidOperationException("Unknown command type: " + command);
                }
            }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    if (_jsonRpcLines)
                    {
                        var reader = new StreamReader(stream, Encoding.UTF8);
                        string line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            var request = JsonNode.Parse(line).AsObject();
                            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
                            try { reply["result"] = Run(request["method"]?.ToString(), request["params"] as JsonObject ?? new JsonObject()); }
                            catch (InvalidOperationException e) { reply["error"] = new JsonObject { ["code"] = -32000, ["message"] = e.Message }; }
                            await stream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"));
                        }
                        return;
                    }
                    var buffer = new MemoryStream();
                    var chunk = new byte[65536];
                    int read;
                    while ((read = await stream.ReadAsync(chunk)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        JsonObject command;
                        try { command = JsonNode.Parse(buffer.ToArray()).AsObject(); }
                        catch (JsonException) { continue; } // incomplete JSON: keep reading
                        buffer.SetLength(0);
                        JsonObject reply;
                        try { reply = new JsonObject { ["status"] = "success", ["result"] = Run(command["type"]?.ToString(), command["params"] as JsonObject ?? new JsonObject()) }; }
                        catch (InvalidOperationException e) { reply = new JsonObject { ["status"] = "error", ["message"] = e.Message }; }
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()));
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Sends one command to an add-on in the bare JSON framing and reads its one reply.
        /// </summary>
        public static async Task<JsonObject> SendAsync(int port, string type, JsonObject args, CancellationToken ct)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, ct);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["params"] = args }.ToJsonString()), ct);
            var buffer = new MemoryStream();
            var chunk = new byte[65536];
            while (true)
            {
                int read = await stream.ReadAsync(chunk, ct);
                if (read == 0) throw new IOException("The add-on closed the connection without a reply.");
                buffer.Write(chunk, 0, read);
                try { return JsonNode.Parse(buffer.ToArray()).AsObject(); }
                catch (JsonException) { }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
