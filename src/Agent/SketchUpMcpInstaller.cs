/*
 * Finds per-user SketchUp profile folders under the roaming application-data directory and checks
 * whether the bundled MCP Ruby plugin there declares a supported version and the expected port. It
 * installs the plugin by deleting the old loader and folder, then extracting the bundled RBZ
 * archive with path checks on every entry. It also probes the running plugin in two stages: a
 * cheap scan of the OS TCP listener table for the port, then a one-line JSON-RPC request over
 * loopback ("hello", falling back to "health"). That reply's result is checked for plugin name,
 * version, protocol, port and core tools. The parameterless overloads act on the first folder name
 * from DetectSketchUpVersions, and InstallAddon judges success by re-reading the installed files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// SketchUp MCP Add-on 安装器
    ///
    /// 功能:
    ///   1. 解压内嵌的 Ruby 插件包 .rbz (ZIP 格式，SketchUp 原生支持)
    ///   2. 复制到 SketchUp 的 Plugins 目录
    ///   3. 自动检测 SketchUp 版本号和 Plugins 路径
    /// </summary>
    public static class SketchUpMcpInstaller
    {
        /// <summary>内嵌 RBZ 资源名</summary>
        private const string ADDON_RESOURCE = "Resources/sketchup_mcp/sketchup_mcp.rbz";
        /// <summary>
        /// The installed main.rb must declare this value as DEFAULT_PORT, and it is also the
        /// loopback port probed; a plugin on any other port counts as needing an update.
        /// </summary>
        public const int DefaultMcpPort = 23877;
        /// <summary>
        /// A minimum rather than an exact match, compared through System.Version: 0.3.2 and 0.4
        /// pass, 0.3.1 fails.
        /// </summary>
        public const string RequiredPluginVersion = "0.3.2";
        /// <summary>
        /// Unlike the plugin version, the protocol must match this text exactly (ignoring case).
        /// </summary>
        public const string RequiredProtocolVersion = "dt-sketchup-jsonrpc-line-v1";
        /// <summary>
        /// Takes the first VERSION = 'x' or "x" in main.rb; the capture then goes through
        /// Version.TryParse, so a value such as "0.3.2-beta" yields no version and counts as
        /// incompatible.
        /// </summary>
        private static readonly Regex PluginVersionRegex = new Regex(
            @"VERSION\s*=\s*['""](?<version>[^'""]+)['""]",
            RegexOptions.Compiled);
        /// <summary>
        /// Takes the digits of the first DEFAULT_PORT assignment; the value is parsed separately
        /// and may still fail on overflow.
        /// </summary>
        private static readonly Regex PluginPortRegex = new Regex(
            @"DEFAULT_PORT\s*=\s*(?<port>\d+)",
            RegexOptions.Compiled);

        /// <summary>
        /// NeedsUpdate means both plugin files exist but the parsed version or port failed the
        /// check.
        /// </summary>
        public enum AddonInstallState
        {
            NotInstalled,
            NeedsUpdate,
            Installed
        }

        // ================================================================
        // SketchUp 版本检测
        // ================================================================

        /// <summary>
        /// 检测已安装的 SketchUp 版本列表
        /// </summary>
        public static List<string> DetectSketchUpVersions()
        {
            var versions = new List<string>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string sketchupBase = Path.Combine(appData, "SketchUp");

            if (!Directory.Exists(sketchupBase))
                return versions;

            // Only direct subfolders whose names start with "SketchUp " are kept, and the full
            // name is stored because GetPluginsDir expects exactly that folder name.
            foreach (var dir in Directory.GetDirectories(sketchupBase))
            {
                string name = Path.GetFileName(dir);
                if (name != null && name.StartsWith("SketchUp ", StringComparison.OrdinalIgnoreCase))
                    versions.Add(name);
            }

            // 按版本号降序排列
            versions.Sort((a, b) => string.Compare(b, a, StringComparison.OrdinalIgnoreCase));
            // The list is sorted by ordinal text in descending order, so "SketchUp 2024" comes
            // before "SketchUp 2023"; callers treat element 0 as the newest, which is text order,
            // not numeric.
            return versions;
        }

        /// <summary>
        /// 获取指定 SketchUp 版本的 Plugins 目录路径
        /// </summary>
        public static string GetPluginsDir(string sketchUpVersion)
        {
            // Builds a path such as AppData\Roaming\SketchUp\SketchUp 2024\SketchUp\Plugins
            // without checking that it exists.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SketchUp", sketchUpVersion, "SketchUp", "Plugins");
        }

        /// <summary>
        /// 检测插件是否已安装
        /// </summary>
        public static bool IsAddonInstalled()
        {
            var versions = DetectSketchUpVersions();
            // Only the first sorted profile is checked; with no profiles the result is false.
            return versions.Count > 0 && IsAddonInstalled(versions[0]);
        }

        public static bool IsAddonInstalled(string sketchUpVersion)
        {
            try
            {
                // True only means both plugin files are present; a stale version or wrong port
                // still returns true here.
                return GetAddonInstallInfo(sketchUpVersion).Installed;
            }
            catch
            {
                return false;
            }
        }

        public static AddonInstallState GetAddonInstallState()
        {
            var versions = DetectSketchUpVersions();
            // No SketchUp profile folder at all is reported the same as a missing plugin.
            if (versions.Count == 0)
                return AddonInstallState.NotInstalled;
            return GetAddonInstallState(versions[0]);
        }

        public static AddonInstallState GetAddonInstallState(string sketchUpVersion)
        {
            var info = GetAddonInstallInfo(sketchUpVersion);
            if (!info.Installed)
                return AddonInstallState.NotInstalled;
            if (!info.CompatibleVersion)
                return AddonInstallState.NeedsUpdate;
            return AddonInstallState.Installed;
        }

        /// <summary>
        /// Reads the loader and main.rb from the profile's Plugins folder and parses VERSION and
        /// DEFAULT_PORT from main.rb; any IO or parse exception yields the not-installed tuple.
        /// </summary>
        public static (bool Installed, bool CompatibleVersion, string Version, int? Port) GetAddonInstallInfo(string sketchUpVersion)
        {
            try
            {
                string pluginsDir = GetPluginsDir(sketchUpVersion);
                string loaderPath = Path.Combine(pluginsDir, "sketchup_mcp.rb");
                string mainRbPath = Path.Combine(pluginsDir, "sketchup_mcp", "main.rb");

                // The plugin counts as installed only when both the top-level loader and the
                // main.rb inside the plugin folder exist.
                if (!File.Exists(loaderPath) || !File.Exists(mainRbPath))
                    return (false, false, "", null);

                string mainContent = File.ReadAllText(mainRbPath, Encoding.UTF8);
                var installedVersion = ParsePluginVersion(mainContent);
                var installedPort = ParsePluginPort(mainContent);
                // Compatible requires a parsable version of at least RequiredPluginVersion and
                // DEFAULT_PORT equal to 23877; for example VERSION = "0.3.1" gives Installed true,
                // CompatibleVersion false, so the state becomes NeedsUpdate.
                bool compatibleVersion = installedVersion != null && IsPluginVersionSupported(installedVersion);
                bool compatiblePort = installedPort.HasValue && installedPort.Value == DefaultMcpPort;

                // Version is the parsed Version's text, or empty when VERSION was missing or
                // unparsable.
                return (true, compatibleVersion && compatiblePort, installedVersion?.ToString() ?? "", installedPort);
            }
            catch
            {
                return (false, false, "", null);
            }
        }

        // ================================================================
        // 安装
        // ================================================================

        /// <summary>
        /// 将内嵌的 RBZ 解压到 SketchUp Plugins 目录
        /// </summary>
        public static bool InstallAddon(string sketchUpVersion)
        {
            try
            {
                // 1. 获取内嵌的 RBZ 文件
                string rbzPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADDON_RESOURCE);

                if (!File.Exists(rbzPath))
                {
                    Trace.WriteLine($"[SketchUpMcp] RBZ not found: {rbzPath}");
                    return false;
                }

                // 2. 确保 Plugins 目录存在
                string pluginsDir = GetPluginsDir(sketchUpVersion);
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(pluginsDir);

                // 3. 清理旧版本（如果存在）
                string oldLoader = Path.Combine(pluginsDir, "sketchup_mcp.rb");
                string oldDir = Path.Combine(pluginsDir, "sketchup_mcp");
                // Old files are removed first so files dropped from the new package cannot linger;
                // a delete error throws into the catch below and the install returns false.
                DeleteIfExists(oldLoader);
                DeleteDirectoryIfExists(oldDir);

                // 4. 解压 RBZ（RBZ 本质上是 ZIP）
                SafeExtractRbz(rbzPath, pluginsDir);

                Trace.WriteLine($"[SketchUpMcp] Installed to: {pluginsDir}");
                // Success is re-derived from disk, so a package whose main.rb has an older version
                // or another port reports false even though extraction finished.
                return GetAddonInstallState(sketchUpVersion) == AddonInstallState.Installed;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SketchUpMcp] Install failed: {ex}");
                return false;
            }
        }

        private static void SafeExtractRbz(string rbzPath, string pluginsDir)
        {
            // Entries are extracted one at a time, so if a later entry is rejected, earlier
            // entries are already written and the old plugin has already been deleted.
            var fullPluginsDir = Path.GetFullPath(pluginsDir);
            // The base gets a trailing separator so a sibling folder such as "Plugins2" cannot
            // pass the prefix test below.
            var normalizedBase = fullPluginsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(rbzPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.FullName))
                        continue;

                    // Backslashes are unified to slashes first so the textual checks catch both
                    // separator styles.
                    string normalizedName = entry.FullName.Replace('\\', '/');
                    // Rejects rooted names, parent references and drive-style names like "C:/x"
                    // before any path is built.
                    if (normalizedName.StartsWith("/", StringComparison.Ordinal)
                        || normalizedName.Contains("../")
                        || normalizedName.Contains(":/"))
                    {
                        throw new InvalidDataException("Unsafe RBZ entry: " + entry.FullName);
                    }

                    string relative = normalizedName.Replace('/', Path.DirectorySeparatorChar);
                    // A second check on the fully resolved path catches anything the text tests
                    // missed; the comparison ignores case.
                    string destPath = Path.GetFullPath(Path.Combine(pluginsDir, relative));
                    if (!destPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(destPath, fullPluginsDir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("RBZ entry escapes plugin directory: " + entry.FullName);
                    }

                    // ZIP directory entries end with a slash and have no content to write.
                    if (normalizedName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destPath);
                        continue;
                    }

                    string destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir))
                        Directory.CreateDirectory(destDir);

                    // Overwrite is needed because the archive may list a file after a directory
                    // entry created the same path's parent, and older leftovers may remain.
                    entry.ExtractToFile(destPath, overwrite: true);
                }
            }
        }

        // ================================================================
        // 工具方法
        // ================================================================

        /// <summary>
        /// 检测 SketchUp 是否正在运行
        /// </summary>
        public static bool IsSketchUpRunning()
        {
            try
            {
                // Matches processes named exactly "SketchUp"; any failure to enumerate counts as
                // not running.
                return Process.GetProcessesByName("SketchUp").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 只检查端口是否被监听，用于快速状态刷新。
        /// 早期 sketchup_mcp Add-on 会创建端口监听但不会回复业务 JSON-RPC，所以不能只靠端口判断可用性。
        /// </summary>
        public static bool IsAddonServerListening()
        {
            // Only consults the OS listener table and sends nothing, so it is cheap enough for
            // frequent refreshes.
            return IsPortListening(DefaultMcpPort);
        }

        /// <summary>
        /// 检测内置 MCP Add-on 是否兼容 DesignToolbox 的最小协议。
        /// 注意：此方法会发送 hello/health，只能进入 probe 流程，不能由普通 UI 刷新线程频繁调用。
        /// </summary>
        public static bool IsAddonServerResponsive(int timeoutMs = 1500)
        {
            // Sends real requests to the plugin, taking up to the timeout per connect or read.
            return CheckAddonServerCompatibility(timeoutMs).Compatible;
        }

        public static (bool Compatible, string Detail) CheckAddonServerCompatibility(int timeoutMs = 2000)
        {
            // Zero or negative timeouts fall back to 2000 ms.
            if (timeoutMs <= 0)
                timeoutMs = 2000;

            // Skips any connection attempt when nothing listens, giving a reinstall hint instead
            // of a socket error.
            if (!IsAddonServerListening())
            {
                return (false,
                    $"SketchUp MCP plugin is not listening on port {DefaultMcpPort}. " +
                    $"Reinstall the SketchUp MCP plugin from DesignToolbox, restart SketchUp, and make sure no other local service occupies port {DefaultMcpPort}.");
            }

            try
            {
                bool usedHealthFallback = false;
                JObject response;
                try
                {
                    // If hello throws (timeout, refused connection, unparsable reply), health is
                    // tried once; an exception from health goes to the outer catch.
                    response = SendAddonJsonRpcCommand("hello", timeoutMs);
                }
                catch
                {
                    usedHealthFallback = true;
                    response = SendAddonJsonRpcCommand("health", timeoutMs);
                }

                if (response == null)
                    return (false, "SketchUp MCP plugin returned no data.");

                var error = response["error"];
                if (error != null)
                {
                    // Uses the error's message field when present, otherwise the whole error token
                    // as text.
                    var message = error?["message"]?.ToString() ?? error.ToString();

                    // 某些新插件的 hello 需要依赖组件上下文；失败后用 health 验证至少服务端可执行。
                    if (!usedHealthFallback)
                    {
                        // Only a hello that answered with an error gets the health retry; if
                        // health succeeds, validation runs in fallback mode without the tool-list
                        // requirement, otherwise the hello message is reported.
                        try
                        {
                            usedHealthFallback = true;
                            response = SendAddonJsonRpcCommand("health", timeoutMs);
                            if (response?["error"] == null)
                                return CheckAddonHelloPayload(response, usedHealthFallback);
                        }
                        catch
                        {
                        }
                    }

                    return (false, "SketchUp MCP plugin health check failed: " + message);
                }

                return CheckAddonHelloPayload(response, usedHealthFallback);
            }
            catch (Exception ex)
            {
                return (false, "SketchUp MCP plugin health check failed: " + ex.Message);
            }
        }

        private static (bool Compatible, string Detail) CheckAddonHelloPayload(JObject response, bool usedHealthFallback)
        {
            // A reply without an object-valued result fails; this also covers a reply that has
            // neither result nor error.
            var result = response["result"] as JObject;
            if (result == null)
                return (false, "SketchUp MCP plugin returned an invalid response.");

            var success = result["success"];
            // A missing or null success field is accepted; only an explicit false fails, and a
            // non-boolean value throws into the caller's catch.
            if (success != null && success.Type != JTokenType.Null && !success.Value<bool>())
                return (false, "SketchUp MCP plugin reported unhealthy status.");

            var plugin = result["plugin"]?.ToString() ?? "";
            // The plugin name is matched as a substring ignoring case, which tells another service
            // on the same port apart from this plugin.
            if (plugin.IndexOf("DesignToolbox SketchUp MCP", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return (false,
                    $"Port {DefaultMcpPort} is open, but it is not the current DesignToolbox SketchUp MCP plugin. " +
                    $"Service reported: {plugin}");
            }

            var reportedVersion = result["version"]?.ToString() ?? "";
            // The reported version uses the same minimum-version rule as the installed file, so an
            // empty or non-numeric version fails.
            if (!IsPluginVersionSupported(reportedVersion))
            {
                var displayVersion = string.IsNullOrWhiteSpace(reportedVersion) ? "unknown" : reportedVersion;
                return (false,
                    "SketchUp MCP plugin is outdated (" + displayVersion + "). " +
                    "Required version is " + RequiredPluginVersion + ". " +
                    "Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.");
            }

            var protocolVersion = result["protocol_version"]?.ToString() ?? "";
            // The protocol must equal RequiredProtocolVersion exactly; a missing field shows as
            // "unknown".
            if (!string.Equals(protocolVersion, RequiredProtocolVersion, StringComparison.OrdinalIgnoreCase))
            {
                var displayProtocol = string.IsNullOrWhiteSpace(protocolVersion) ? "unknown" : protocolVersion;
                return (false,
                    "SketchUp MCP plugin protocol is outdated (" + displayProtocol + "). " +
                    "Required protocol is " + RequiredProtocolVersion + ". " +
                    "Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.");
            }

            var reportedPort = result["port"]?.Value<int?>();
            // An absent port or 0 is accepted; only a different non-zero port fails.
            if (reportedPort.HasValue && reportedPort.Value != 0 && reportedPort.Value != DefaultMcpPort)
            {
                return (false,
                    $"SketchUp MCP plugin is running on port {reportedPort.Value}, but DesignToolbox expects port {DefaultMcpPort}. " +
                    "Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.");
            }

            // hello 是新插件的首选响应；health 是兼容回退，要求至少有核心工具。
            if (!usedHealthFallback)
            {
                // Only hello replies must list tools; health fallback replies are accepted without
                // them.
                var tools = result["tools"] as JArray;
                if (tools == null)
                {
                    return (false,
                        "SketchUp MCP plugin hello response is missing the tool list. " +
                        "Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.");
                }

                // All three core tools must be present, compared ignoring case.
                if (!HasTool(tools, "get_scene_info")
                    || !HasTool(tools, "get_selection")
                    || !HasTool(tools, "create_box"))
                {
                    return (false,
                        "SketchUp MCP plugin is missing required tools. " +
                        "Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.");
                }
            }

            return (true, "");
        }

        /// <summary>
        /// Opens a fresh loopback connection per call, sends one newline-terminated JSON-RPC
        /// request and parses only the first reply line.
        /// </summary>
        private static JObject SendAddonJsonRpcCommand(string method, int timeoutMs)
        {
            using (var client = new System.Net.Sockets.TcpClient())
            {
                var connectTask = client.BeginConnect(IPAddress.Loopback, DefaultMcpPort, null, null);
                try
                {
                    // The connect wait is bounded by timeoutMs; EndConnect then surfaces errors
                    // such as a refused connection.
                    bool connected = connectTask.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (!connected)
                        throw new TimeoutException("Timed out connecting to SketchUp MCP plugin.");
                    client.EndConnect(connectTask);
                }
                finally
                {
                    // The wait handle is closed whether or not the connect finished in time.
                    connectTask.AsyncWaitHandle.Close();
                }

                // These timeouts bound the write and the ReadLine below, which then throw instead
                // of blocking forever.
                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = timeoutMs;

                // The writer uses UTF-8 without a BOM, "\n" line endings and AutoFlush so the
                // request goes out as soon as WriteLine returns.
                using (var stream = client.GetStream())
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))
                {
                    AutoFlush = true,
                    NewLine = "\n"
                })
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // Requests carry a fixed id of 1 and no params, since each connection carries
                    // a single request.
                    var request = new JObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["method"] = method,
                        ["id"] = 1
                    };
                    writer.WriteLine(request.ToString(Formatting.None));

                    // 这里只读第一行响应，能避免旧版本不停止 TCPServer 时连接一直悬挂到超时。
                    var responseLine = reader.ReadLine();
                    // A closed connection or blank first line returns null, which the caller
                    // reports as no data.
                    if (string.IsNullOrWhiteSpace(responseLine))
                        return null;
                    return JObject.Parse(responseLine);
                }
            }
        }

        private static bool HasTool(JArray tools, string toolName)
        {
            if (tools == null || string.IsNullOrWhiteSpace(toolName))
                return false;

            foreach (var tool in tools)
            {
                // Each entry is compared by its string form, so only plain string entries can
                // match; an object entry renders as JSON text.
                if (string.Equals(tool?.ToString(), toolName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static bool IsPluginVersionSupported(string version)
        {
            // Null becomes an empty string, which fails to parse and returns false.
            if (!Version.TryParse(version ?? "", out var parsed))
                return false;
            return IsPluginVersionSupported(parsed);
        }

        private static bool IsPluginVersionSupported(Version installed)
        {
            if (installed == null)
                return false;
            // If the required constant ever failed to parse, every parsed version would be
            // accepted.
            if (!Version.TryParse(RequiredPluginVersion, out var required))
                return true;
            // Comparison is numeric per component: 0.3.10 against 0.3.2 compares build 10 with 2
            // and passes, where text comparison would fail.
            return installed.CompareTo(required) >= 0;
        }

        private static Version ParsePluginVersion(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return null;

            var match = PluginVersionRegex.Match(content);
            if (!match.Success)
                return null;

            // The captured text is trimmed before parsing; a value like "1" with one component
            // fails Version.TryParse.
            if (!Version.TryParse(match.Groups["version"].Value.Trim(), out var version))
                return null;
            return version;
        }

        private static int? ParsePluginPort(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return null;

            var match = PluginPortRegex.Match(content);
            if (!match.Success)
                return null;

            // Parsing uses the invariant culture; a digit run too large for int returns null.
            if (!int.TryParse(match.Groups["port"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
                return null;
            return port;
        }

        private static bool IsPortListening(int port)
        {
            try
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                // Lists every active TCP listener on the machine; the first matching port with an
                // acceptable address wins.
                foreach (var endpoint in properties.GetActiveTcpListeners())
                {
                    if (endpoint.Port != port)
                        continue;

                    // sketchup_mcp 默认只监听本机，但保留 Any 地址兼容并确认这是本机回环可验证的端口。
                    if (IPAddress.IsLoopback(endpoint.Address)
                        || endpoint.Address.Equals(IPAddress.Any)
                        || endpoint.Address.Equals(IPAddress.IPv6Any))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // 端口探测失败时视为未监听，交由 UI 继续给出重装/重启提示。
            }

            return false;
        }

        private static void DeleteIfExists(string path)
        {
            // Missing files are silently skipped; delete errors propagate to InstallAddon's catch.
            if (File.Exists(path))
                File.Delete(path);
        }

        private static void DeleteDirectoryIfExists(string path)
        {
            // Deletes the old plugin folder with all its contents.
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
    }
}
