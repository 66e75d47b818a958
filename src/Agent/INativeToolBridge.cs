/*
 * Contract for a disposable bridge to a native application: check availability, connect
 * asynchronously, register tools with a ToolRouter, describe them, report status and shut down.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    public interface INativeToolBridge : IDisposable
    {
        string BridgeId { get; }
        string DisplayName { get; }
        bool IsConnected { get; }

        bool IsApplicationAvailable();
        Task<string> ConnectAsync(CancellationToken cancellationToken);
        void RegisterTools(ToolRouter router);
        List<NativeToolDefinition> GetToolDescriptions();
        string GetStatusText();
        void Shutdown();
    }
}
