/*
 * Keeps native tool bridges keyed by BridgeId, ignoring case, and exposes lookups and connection
 * checks. Only bridges connected at call time register tools or give descriptions. Dispose shuts
 * down and disposes every bridge, then empties the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 管理所有原生工具桥接。
    /// 与 <see cref="McpToolBridge"/> 平级：一个管理 MCP 协议工具，
    /// 一个管理原生工具桥接。
    /// </summary>
    public class NativeToolBridgeManager : IDisposable
    {
        /// <summary>
        /// Case-insensitive keys, so ids differing only in case name the same bridge.
        /// </summary>
        private readonly Dictionary<string, INativeToolBridge> _bridges =
            new Dictionary<string, INativeToolBridge>(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------------------
        //  生命周期
        // ------------------------------------------------------------------

        /// <summary>注册一个原生工具桥接。</summary>
        public void Register(INativeToolBridge bridge)
        {
            // Bridges without an id are ignored; registering an existing id replaces the earlier
            // bridge without shutting it down or disposing it.
            if (bridge != null && !string.IsNullOrEmpty(bridge.BridgeId))
                _bridges[bridge.BridgeId] = bridge;
        }

        // ------------------------------------------------------------------
        //  查询
        // ------------------------------------------------------------------

        /// <summary>获取指定桥接。</summary>
        public INativeToolBridge GetBridge(string bridgeId)
        {
            // A null id becomes "" because the dictionary rejects null keys; unknown ids return
            // null.
            _bridges.TryGetValue(bridgeId ?? "", out var b);
            return b;
        }

        /// <summary>检查桥接是否已连接。</summary>
        public bool IsBridgeConnected(string bridgeId)
        {
            // Comparing to true turns a missing bridge into false.
            return GetBridge(bridgeId)?.IsConnected == true;
        }

        /// <summary>检查桥接是否存在（已注册，无论是否连接）。</summary>
        public bool HasBridge(string bridgeId)
        {
            return !string.IsNullOrEmpty(bridgeId) && _bridges.ContainsKey(bridgeId);
        }

        /// <summary>
        /// 为所有已连接的桥接开通 Agent 侧工具路由。
        /// </summary>
        public void RegisterAllTools(ToolRouter router)
        {
            foreach (var bridge in _bridges.Values)
            {
                // Connection is checked now, so a bridge that connects later needs another call to
                // expose its tools.
                if (bridge.IsConnected)
                    bridge.RegisterTools(router);
            }
        }

        /// <summary>获取所有已连接桥接的工具描述集合。</summary>
        public List<NativeToolDefinition> GetAllToolDescriptions()
        {
            var result = new List<NativeToolDefinition>();
            foreach (var b in _bridges.Values)
            {
                if (b.IsConnected)
                    result.AddRange(b.GetToolDescriptions());
            }
            return result;
        }

        // ------------------------------------------------------------------
        //  清理
        // ------------------------------------------------------------------

        public void Dispose()
        {
            foreach (var b in _bridges.Values)
            {
                // Shutdown runs before Dispose, each in its own guard, so one bridge's failure
                // does not stop cleanup of the rest; Dispose errors are swallowed without logging.
                try { b.Shutdown(); } catch (Exception ex) { Trace.WriteLine($"[NativeToolBridge] Shutdown error for '{b.BridgeId}': {ex.Message}"); }
                try { b.Dispose(); } catch { }
            }
            _bridges.Clear();
        }
    }
}
