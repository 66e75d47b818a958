/*
 * Sends JSON-RPC requests to a local SketchUp bridge. Each call opens a new TCP connection to the
 * loopback port, writes one request line, reads one reply line and closes the connection. The only
 * state shared between calls is the request id counter. For that reason Dispose has nothing to
 * release.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Talks to the SketchUp extension on 127.0.0.1:port in line-delimited JSON-RPC 2.0: one request line out,
    /// one reply line back, on a connection of its own. The reply comes back whole, "result" or "error".
    /// </summary>
    public sealed class SketchUpBridgeClient : IDisposable
    {
        private readonly int _port;
        /// <summary>
        /// Incremented with Interlocked, so calls made at the same time still get different ids,
        /// starting at 1.
        /// </summary>
        private int _nextId;

        public SketchUpBridgeClient(int port)
        {
            _port = port;
        }

        public Task<JObject> HelloAsync(CancellationToken cancellationToken)
        {
            return SendAsync("hello", new JObject(), cancellationToken);
        }

        public Task<JObject> CallToolAsync(string name, JObject args, CancellationToken cancellationToken)
        {
            return SendAsync(name, args ?? new JObject(), cancellationToken);
        }

        private async Task<JObject> SendAsync(string method, JObject args, CancellationToken cancellationToken)
        {
            using (var tcp = new TcpClient())
            {
                // A refused or cancelled connect surfaces as an exception to the caller.
                await tcp.ConnectAsync(IPAddress.Loopback, _port, cancellationToken).ConfigureAwait(false);
                var stream = tcp.GetStream();
                var request = new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = Interlocked.Increment(ref _nextId),
                    ["method"] = method,
                    ["params"] = args
                };
                // Formatting.None keeps the JSON on a single line, and the trailing newline marks
                // where the request ends.
                var bytes = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
                await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // Only the first line is read. The parsed reply is returned as it stands, with
                    // "error" left for the caller to check.
                    var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    // ReadLineAsync returns null when the stream ends before any line arrives.
                    if (line == null) throw new IOException("The SketchUp plugin closed the connection without a reply.");
                    return JObject.Parse(line);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
