/*
 * Installs and checks the Blender add-on, probes the running add-on over local TCP, and finds or
 * installs a Python or uvx runtime for the blender-mcp server. InstallAddon copies the bundled
 * addon.py into each Blender version's add-ons folder as blender_mcp/__init__.py, and
 * GetAddonInstallInfo reads that copy back to compare its version tuple and default port with the
 * bundled file and DefaultMcpPort. CheckAddonServerCompatibility first looks at the OS listener
 * table, then sends a get_capabilities JSON command to the port. On the runtime side,
 * EnsureBlenderMcpRuntimeAsync and ConfigureBlenderMcpServer share two static caches of resolved
 * executable paths. ConfigureBlenderMcpServer then rewrites a server config to use whichever
 * runtime resolves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Holds no instance state; only the semaphore and the two path caches persist between calls,
    /// and they are shared by every caller in the process.
    /// </summary>
    public static class BlenderAddonInstaller
    {
        /// <summary>
        /// Relative to the application base directory; both InstallAddon and GetBundledAddonVersion
        /// read this same file.
        /// </summary>
        private const string ADDON_RESOURCE = "Resources/blender_addon/addon.py";
        private const string UV_PACKAGE = "uv";
        private const string BLENDER_MCP_PACKAGE = "blender-mcp";
        private const string BLENDER_MCP_MODULE = "blender_mcp.server";
        /// <summary>
        /// Used only when the bundled add-on file is missing or has no parseable version, so
        /// installs are then judged against 1.5.0.0.
        /// </summary>
        private static readonly Version MinimumBundledAddonVersion = new Version(1, 5);
        /// <summary>
        /// Captures the text inside the parentheses after a quoted version key, e.g. "version": (1,
        /// 5, 2) yields "1, 5, 2"; only the first match in the file counts.
        /// </summary>
        private static readonly Regex AddonVersionRegex = new Regex(
            "\"version\"\\s*:\\s*\\((?<value>[^)]*)\\)",
            RegexOptions.Compiled);
        /// <summary>
        /// Captures the digits of the first DEFAULT_BLENDERMCP_PORT assignment; a value too large
        /// for int later fails TryParse and gives null.
        /// </summary>
        private static readonly Regex AddonDefaultPortRegex = new Regex(
            "DEFAULT_BLENDERMCP_PORT\\s*=\\s*(?<port>\\d+)",
            RegexOptions.Compiled);
        /// <summary>
        /// One permit, so at most one uv installation runs at a time across all EnsureUvxAsync
        /// callers.
        /// </summary>
        private static readonly SemaphoreSlim UvxInstallGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cached uvx path; ResolveUvxExecutable reruns --version on it before each reuse, so a
        /// removed or broken uvx is dropped.
        /// </summary>
        private static string _resolvedUvxPath = null;
        /// <summary>
        /// Cached Python that imported blender_mcp.server; ResolveBlenderMcpPython reuses it as
        /// long as the file still exists, without re-checking the import.
        /// </summary>
        private static string _resolvedBlenderMcpPython = null;

        /// <summary>
        /// NeedsUpdate means the add-on file exists but its version is older than the bundled one
        /// or its default port differs from DefaultMcpPort.
        /// </summary>
        public enum AddonInstallState
        {
            NotInstalled,
            NeedsUpdate,
            Installed
        }

        // Detect all installed Blender versions
        public static List<string> DetectBlenderPaths()
        {
            // Returns version folder names such as "4.1", not full paths; an empty list when
            // Blender's per-user config root does not exist.
            var result = new List<string>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string blenderDir = Path.Combine(appData, "Blender Foundation", "Blender");

            if (!Directory.Exists(blenderDir)) return result;

            foreach (string dir in Directory.GetDirectories(blenderDir))
            {
                string name = Path.GetFileName(dir);
                // Folders without a dot are skipped, so only names shaped like version numbers are
                // kept.
                if (name.Contains(".")) result.Add(name);
            }

            // Sorted descending as text, so "4.1" comes before "3.6"; callers that take element 0
            // treat it as the newest version.
            result.Sort((a, b) => string.Compare(b, a, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        // Get add-ons directory
        public static string GetAddonsDir(string blenderVersion)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Only builds the path; nothing here checks that it exists, and InstallAddon creates
            // the subfolder it needs.
            return Path.Combine(appData, "Blender Foundation", "Blender", blenderVersion, "scripts", "addons");
        }

        // Install add-on
        public static bool InstallAddon(string blenderVersion)
        {
            try
            {
                // The source is resolved next to the application binaries, not the working
                // directory, so launching from another folder still finds it.
                string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADDON_RESOURCE);
                if (!File.Exists(source)) { Trace.WriteLine("[BlenderAddon] Source not found: " + source); return false; }

                string addonsDir = GetAddonsDir(blenderVersion);
                string mcpDir = Path.Combine(addonsDir, "blender_mcp");
                string dest = Path.Combine(mcpDir, "__init__.py");

                // Writing the add-on as __init__.py inside a blender_mcp folder makes it a package
                // folder; an existing copy is overwritten, and any IO or permission error returns
                // false.
                if (!Directory.Exists(mcpDir)) Directory.CreateDirectory(mcpDir);
                File.Copy(source, dest, overwrite: true);

                Trace.WriteLine("[BlenderAddon] Installed to " + dest);
                return true;
            }
            catch (Exception ex) { Trace.WriteLine("[BlenderAddon] Install failed: " + ex.Message); return false; }
        }

        // Check if installed (check the first detected version)
        public static bool IsAddonInstalled()
        {
            var paths = DetectBlenderPaths();
            // Only the first entry of DetectBlenderPaths is checked, so an install in an older
            // Blender version alone reports false.
            return paths.Count > 0 && IsAddonInstalled(paths[0]);
        }

        // Check installation status of a specified version
        public static bool IsAddonInstalled(string blenderVersion)
        {
            try
            {
                // Presence of the file is the only test; its version and port are not read here,
                // unlike GetAddonInstallInfo.
                string dest = Path.Combine(GetAddonsDir(blenderVersion), "blender_mcp", "__init__.py");
                return File.Exists(dest);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reports NotInstalled both when the add-on is missing and when no Blender version folder
        /// is found at all.
        /// </summary>
        public static AddonInstallState GetAddonInstallState()
        {
            var paths = DetectBlenderPaths();
            return paths.Count > 0 ? GetAddonInstallState(paths[0]) : AddonInstallState.NotInstalled;
        }

        /// <summary>
        /// Folds the two flags of GetAddonInstallInfo into the enum; Installed requires both a
        /// current version and the current port.
        /// </summary>
        public static AddonInstallState GetAddonInstallState(string blenderVersion)
        {
            var info = GetAddonInstallInfo(blenderVersion);
            if (!info.Installed) return AddonInstallState.NotInstalled;
            return info.VersionCurrent ? AddonInstallState.Installed : AddonInstallState.NeedsUpdate;
        }

        /// <summary>
        /// Any exception while reading or parsing is reported the same as a missing file: not
        /// installed, empty version text and no port.
        /// </summary>
        public static (bool Installed, bool VersionCurrent, string InstalledVersion, int? DefaultPort) GetAddonInstallInfo(string blenderVersion)
        {
            try
            {
                string dest = Path.Combine(GetAddonsDir(blenderVersion), "blender_mcp", "__init__.py");
                if (!File.Exists(dest))
                    return (false, false, "", null);

                string content = File.ReadAllText(dest);
                Version installedVersion = ParseAddonVersion(content);
                int? installedPort = ParseAddonDefaultPort(content);
                Version bundledVersion = GetBundledAddonVersion();
                bool versionCurrent = installedVersion != null && installedVersion.CompareTo(bundledVersion) >= 0;
                // An add-on still set to port 9876 or with no port assignment is outdated even
                // when its version matches, which GetAddonInstallState turns into NeedsUpdate.
                bool portCurrent = installedPort.HasValue && installedPort.Value == DefaultMcpPort;
                return (true, versionCurrent && portCurrent, FormatAddonVersion(installedVersion), installedPort);
            }
            catch { return (false, false, "", null); }
        }

        /// <summary>
        /// Reads the version from the bundled add-on each call; read errors and unparseable content
        /// fall back to MinimumBundledAddonVersion.
        /// </summary>
        private static Version GetBundledAddonVersion()
        {
            try
            {
                string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADDON_RESOURCE);
                if (File.Exists(source))
                {
                    var bundledVersion = ParseAddonVersion(File.ReadAllText(source));
                    if (bundledVersion != null) return bundledVersion;
                }
            }
            catch { }
            return MinimumBundledAddonVersion;
        }

        /// <summary>
        /// Returns null for empty content, no version tuple or no integer items, so callers can
        /// tell unknown from a real version.
        /// </summary>
        private static Version ParseAddonVersion(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            var match = AddonVersionRegex.Match(content);
            if (!match.Success) return null;

            var parts = new List<int>();
            foreach (var raw in match.Groups["value"].Value.Split(','))
            {
                // Items that are not plain integers are dropped silently, so (1, "x", 2) becomes
                // 1.2.0.0.
                if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int part))
                    parts.Add(part);
            }
            if (parts.Count == 0) return null;

            while (parts.Count < 2) parts.Add(0);
            while (parts.Count < 4) parts.Add(0);
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        /// <summary>
        /// Returns null when the assignment is absent or the digits overflow int.
        /// </summary>
        private static int? ParseAddonDefaultPort(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            var match = AddonDefaultPortRegex.Match(content);
            if (!match.Success) return null;
            return int.TryParse(match.Groups["port"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)
                ? port
                : (int?)null;
        }

        private static string FormatAddonVersion(Version version)
        {
            if (version == null) return "";
            return version.Build > 0 || version.Revision > 0
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : $"{version.Major}.{version.Minor}";
        }

        /// <summary>
        /// Errors while listing processes are reported as not running.
        /// </summary>
        public static bool IsBlenderRunning()
        {
            try { return Process.GetProcessesByName("blender").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// The port the add-on and the MCP server are expected to share; BLENDER_PORT in the server
        /// environment is set from it.
        /// </summary>
        public const int DefaultMcpPort = 17654;
        /// <summary>
        /// This and the next two ports are only probed to explain a failed check; nothing connects
        /// to them.
        /// </summary>
        public const int LegacyMcpPort = 9876;
        public const int PreviousDesignToolboxMcpPort = 9878;
        public const int RecentDesignToolboxMcpPort = 23878;
        /// <summary>
        /// The minimum protocol_version the add-on must report in its get_capabilities result.
        /// </summary>
        public const int RequiredAddonProtocolVersion = 2;

        /// <summary>
        /// Reads the OS listener table only; it does not confirm that the listener is the add-on.
        /// </summary>
        public static bool IsAddonServerListening()
        {
            return IsPortListening(DefaultMcpPort);
        }

        /// <summary>
        /// Returns (true, "") only after four checks pass in order: a listener on the port, a
        /// success status, a high enough protocol version and both required commands.
        /// </summary>
        public static (bool Compatible, string Error) CheckAddonServerCompatibility(int timeoutMs = 2000)
        {
            // Zero or negative timeouts fall back to 2000 ms, since the value is used for connect,
            // send and receive waits.
            if (timeoutMs <= 0) timeoutMs = 2000;

            // Checking the listener table first avoids waiting for a connect timeout when nothing
            // is on the port.
            if (!IsAddonServerListening())
            {
                string detail = "";
                // Each older port that still has a listener adds one clause, and the closing note
                // about the current port is added only when at least one matched.
                if (IsPortListening(LegacyMcpPort))
                    detail += $" A service is still listening on legacy port {LegacyMcpPort};";
                if (IsPortListening(PreviousDesignToolboxMcpPort))
                    detail += $" an older DesignToolbox Blender MCP service is still listening on port {PreviousDesignToolboxMcpPort};";
                if (IsPortListening(RecentDesignToolboxMcpPort))
                    detail += $" an older DesignToolbox Blender MCP service is still listening on port {RecentDesignToolboxMcpPort};";
                if (!string.IsNullOrEmpty(detail))
                    detail += $" DesignToolbox Blender MCP now uses port {DefaultMcpPort}.";

                return (false, $"Blender MCP add-on is not listening on port {DefaultMcpPort}.{detail} Reinstall the Blender add-on from DesignToolbox, restart Blender, and make sure the BlenderMCP panel shows port {DefaultMcpPort}.");
            }

            try
            {
                // Connection timeouts, socket errors and malformed JSON in the reply all surface
                // as exceptions caught below.
                var response = SendAddonJsonCommand("get_capabilities", timeoutMs);
                if (response == null)
                    return (false, "Blender MCP add-on returned no data.");

                string status = response["status"]?.ToString();
                if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
                {
                    string msg = response["message"]?.ToString() ?? response.ToString();
                    // A reply of "unknown command type" means something answered on the port but
                    // does not know get_capabilities, which gets its own message.
                    if (LooksLikeWrongBlenderService(msg))
                        return (false, $"Port {DefaultMcpPort} is open, but it is not the current DesignToolbox Blender MCP add-on. Reinstall the Blender add-on from DesignToolbox, restart Blender, and make sure the BlenderMCP panel shows port {DefaultMcpPort}. Raw error: {msg}");
                    return (false, "Blender MCP add-on capability check failed: " + msg);
                }

                var result = response["result"] as JObject;
                // A missing result or protocol_version reads as 0, so such a reply is always
                // treated as outdated.
                int protocolVersion = result?["protocol_version"]?.Value<int>() ?? 0;
                if (protocolVersion < RequiredAddonProtocolVersion)
                {
                    string installed = result?["addon_version"]?.ToString() ?? "unknown";
                    return (false, $"Blender MCP add-on is outdated ({installed}). Reinstall it from DesignToolbox and restart Blender.");
                }

                var commands = result?["commands"] as JArray;
                // Both commands must appear in the list, compared without case; a missing or
                // non-array list fails this check.
                if (!HasCommand(commands, "get_scene_info") || !HasCommand(commands, "get_sketchfab_status"))
                    return (false, "Blender MCP add-on is missing required commands. Reinstall it from DesignToolbox and restart Blender.");

                return (true, "");
            }
            catch (Exception ex)
            {
                return (false, "Blender MCP add-on capability check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one command with empty params to the loopback add-on port and parses the first
        /// chunk it answers as one JSON object, or returns null if the peer closes without sending.
        /// </summary>
        private static JObject SendAddonJsonCommand(string commandType, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                // BeginConnect with a wait handle gives the connect step its own timeout, since
                // TcpClient.Connect has none.
                var iar = client.BeginConnect(IPAddress.Loopback, DefaultMcpPort, null, null);
                try
                {
                    if (!iar.AsyncWaitHandle.WaitOne(timeoutMs))
                        throw new TimeoutException("Timed out connecting to Blender MCP add-on.");
                    client.EndConnect(iar);
                }
                finally
                {
                    // The wait handle is closed in finally so it is released on the timeout path
                    // as well as on success.
                    iar.AsyncWaitHandle.Close();
                }

                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = timeoutMs;
                using (var stream = client.GetStream())
                {
                    var command = new JObject
                    {
                        ["type"] = commandType,
                        ["params"] = new JObject()
                    };
                    // Compact JSON encoded as UTF-8 without a byte-order mark, so the first byte
                    // the add-on receives is the opening brace.
                    byte[] payload = new UTF8Encoding(false).GetBytes(command.ToString(Newtonsoft.Json.Formatting.None));
                    stream.Write(payload, 0, payload.Length);
                    stream.Flush();

                    var buffer = new byte[32768];
                    // A single Read of up to 32768 bytes; the reply is expected to arrive in this
                    // one read, and a partial object makes JObject.Parse throw.
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                        return null;
                    // ReceiveTimeout set above makes a silent add-on raise an IOException instead
                    // of blocking here forever.
                    return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, bytesRead));
                }
            }
        }

        /// <summary>
        /// Compares each array item's text form without case; a null array or empty name is false.
        /// </summary>
        private static bool HasCommand(JArray commands, string commandName)
        {
            if (commands == null || string.IsNullOrWhiteSpace(commandName)) return false;
            foreach (var item in commands)
            {
                if (string.Equals(item?.ToString(), commandName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the phrase without case, e.g. "Unknown command type: get_capabilities" is true.
        /// </summary>
        private static bool LooksLikeWrongBlenderService(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            return message.ToLowerInvariant().Contains("unknown command type");
        }

        /// <summary>
        /// True when the port has a listener bound to a loopback address or to the IPv4 or IPv6
        /// any-address; a listener bound only to another interface is ignored.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            try
            {
                var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                foreach (var endpoint in listeners)
                {
                    if (endpoint.Port != port) continue;
                    if (IPAddress.IsLoopback(endpoint.Address) ||
                        endpoint.Address.Equals(IPAddress.Any) ||
                        endpoint.Address.Equals(IPAddress.IPv6Any))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs the full resolution in ResolveUvxExecutable, which may launch uvx --version for
        /// several candidates.
        /// </summary>
        public static bool IsUvxAvailable()
        {
            return !string.IsNullOrEmpty(ResolveUvxExecutable());
        }

        /// <summary>
        /// A cheap check: file existence and PATH lookups only, with no import test and no uvx run,
        /// so true does not promise that EnsureBlenderMcpRuntimeAsync will succeed.
        /// </summary>
        public static bool IsBlenderMcpRuntimeAvailable()
        {
            return HasBlenderMcpPythonCandidate() || HasUvxCandidate();
        }

        /// <summary>
        /// Tries three sources in order: a bundled Python that already imports the server module,
        /// then installing the package into the Python that ScriptExecutor provides, then uvx. On
        /// success Message holds the resolved executable path, not an error.
        /// </summary>
        public static async Task<(bool Success, string Message)> EnsureBlenderMcpRuntimeAsync(CancellationToken ct = default)
        {
            string bundledPython = ResolveBlenderMcpPython();
            if (!string.IsNullOrEmpty(bundledPython))
                return (true, bundledPython);

            var packageResult = await EnsureBlenderMcpPackageAsync(ct).ConfigureAwait(false);
            if (packageResult.Ok)
                return packageResult;

            var uvResult = await EnsureUvxAsync(ct).ConfigureAwait(false);
            if (uvResult.Ok)
                return uvResult;

            // When both fallbacks fail, the package error is preferred if it has text, because it
            // usually says why the Python route broke.
            return string.IsNullOrWhiteSpace(packageResult.Error) ? uvResult : packageResult;
        }

        /// <summary>
        /// Gets a Python from ScriptExecutor, tests the import, installs the configured spec with
        /// pip only if the import fails, then tests again; the Python path is cached only after a
        /// successful import.
        /// </summary>
        private static async Task<(bool Ok, string Error)> EnsureBlenderMcpPackageAsync(CancellationToken ct)
        {
            string python;
            try
            {
                python = await ScriptExecutor.EnsurePythonAsync(cancellationToken: ct).ConfigureAwait(false);
            }
            catch (PythonUnavailableException ex)
            {
                return (false, LanguageManager.GetString(ex.MessageKey));
            }
            catch (OperationCanceledException)
            {
                return (false, LanguageManager.GetString("Python_Err_Cancelled"));
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }

            // A Python that already imports the module skips pip entirely and is cached for
            // ResolveBlenderMcpPython.
            var check = CheckPythonModuleImport(python, BLENDER_MCP_MODULE);
            if (check.Ok)
            {
                _resolvedBlenderMcpPython = python;
                return (true, python);
            }

            (bool ok, string detail) result;
            try
            {
                // The pip install is blocking, so it runs on the thread pool; the token cancels
                // only before the task starts, not the install itself.
                result = await Task.Run(() =>
                    RhinoMcpInstaller.InstallPipPackageSpec(python, GetBlenderMcpSpec(), BLENDER_MCP_PACKAGE), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (false, LanguageManager.GetString("Python_Err_Cancelled"));
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }

            // The failure text joins the pip detail, the import error seen before installing, if
            // any, and the Python path used.
            if (!result.ok)
                return (false, L("Blender MCP Python 依赖修复失败。", "Blender MCP Python dependency repair failed.") + "\n" + result.detail +
                    (string.IsNullOrWhiteSpace(check.Error) ? "" : "\n\n" + L("原始导入错误: ", "Original import error: ") + check.Error) +
                    "\nPython: " + python);

            // Re-checking after pip matters because a package can install yet still fail to
            // import, e.g. from a broken dependency.
            check = CheckPythonModuleImport(python, BLENDER_MCP_MODULE);
            if (check.Ok)
            {
                _resolvedBlenderMcpPython = python;
                return (true, python);
            }

            return (false, L("blender-mcp 已安装,但内置 Python 仍无法加载 blender_mcp.server。请重启应用后重试。", "blender-mcp was installed, but bundled Python still cannot load blender_mcp.server. Restart the app and retry.") +
                (string.IsNullOrWhiteSpace(check.Error) ? "" : "\n" + check.Error) + "\nPython: " + python);
        }

        /// <summary>
        /// Tries the cached path, then the managed locations in order, then PATH, and returns the
        /// first that answers --version with exit code 0, or null.
        /// </summary>
        public static string ResolveUvxExecutable()
        {
            // Revalidating the cached path costs one process launch per call but drops a uvx that
            // has been removed or broken.
            if (!string.IsNullOrEmpty(_resolvedUvxPath) && TestUvx(_resolvedUvxPath))
                return _resolvedUvxPath;

            // Candidates are yielded lazily, so the search stops at the first working one and
            // later paths are never probed.
            foreach (var candidate in GetManagedUvxCandidates())
            {
                if (File.Exists(candidate) && TestUvx(candidate))
                {
                    _resolvedUvxPath = candidate;
                    return candidate;
                }
            }

            // The PATH lookup skips zero-byte and reparse-point stubs, so a stub alias is not
            // taken as uvx.
            string fromPath = ResolveExecutableInPath("uvx");
            if (!string.IsNullOrEmpty(fromPath) && TestUvx(fromPath))
            {
                _resolvedUvxPath = fromPath;
                return fromPath;
            }

            return null;
        }

        /// <summary>
        /// On success the Error field holds the uvx path, matching EnsureBlenderMcpRuntimeAsync,
        /// which returns this tuple unchanged.
        /// </summary>
        public static async Task<(bool Ok, string Error)> EnsureUvxAsync(CancellationToken ct = default)
        {
            string existing = ResolveUvxExecutable();
            if (!string.IsNullOrEmpty(existing))
                return (true, existing);

            // Serialize concurrent installers; re-check after acquiring so the second
            // caller does not reinstall what the first one just placed.
            await UvxInstallGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                existing = ResolveUvxExecutable();
                if (!string.IsNullOrEmpty(existing))
                    return (true, existing);

                string python;
                try
                {
                    python = await ScriptExecutor.EnsurePythonAsync(cancellationToken: ct).ConfigureAwait(false);
                }
                catch (PythonUnavailableException ex)
                {
                    return (false, LanguageManager.GetString(ex.MessageKey));
                }
                catch (OperationCanceledException)
                {
                    return (false, LanguageManager.GetString("Python_Err_Cancelled"));
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }

                (bool ok, string detail) result;
                try
                {
                    // Installs the uv package into the Python from ScriptExecutor; uvx is expected
                    // to appear in one of the managed Scripts or bin folders.
                    result = await Task.Run(() => RhinoMcpInstaller.InstallPipPackageSpec(python, UV_PACKAGE, UV_PACKAGE), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return (false, LanguageManager.GetString("Python_Err_Cancelled"));
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
                if (!result.ok)
                    return (false, result.detail);

                // A fresh resolve is needed because the install only places files; if uvx landed
                // outside every searched location, this returns null.
                existing = ResolveUvxExecutable();
                if (!string.IsNullOrEmpty(existing))
                    return (true, existing);

                return (false, L("uv 已安装,但未找到 uvx 可执行文件。请重试或重启应用。", "uv was installed, but the uvx executable was not found. Retry or restart the app."));
            }
            finally
            {
                UvxInstallGate.Release();
            }
        }

        /// <summary>
        /// Only the config whose Id is "blender" is touched; any other config and null are left
        /// unchanged.
        /// </summary>
        public static void ConfigureBlenderMcpServer(DataItems.McpServerConfig server)
        {
            if (server == null || !string.Equals(server.Id, "blender", StringComparison.OrdinalIgnoreCase)) return;

            EnsurePythonMcpEnvironment(server);

            // Only a config still using the default runner is switched to the bundled Python; a
            // custom command is kept.
            if (UsesBlenderMcpDefaultRunner(server) && TryConfigureBundledBlenderMcpServer(server))
                return;

            // Otherwise a bare uvx command is replaced by the resolved absolute path when one is
            // found, leaving Args unchanged; if none resolves, the command stays as it was.
            if (IsUvxCommand(server.Command))
            {
                string uvx = ResolveUvxExecutable();
                if (!string.IsNullOrEmpty(uvx))
                    server.Command = uvx;
            }
        }

        /// <summary>
        /// True for uvx with a blender-mcp argument, or for a command whose file name without
        /// extension is blender-mcp, e.g. "blender-mcp.exe".
        /// </summary>
        private static bool UsesBlenderMcpDefaultRunner(DataItems.McpServerConfig server)
        {
            if (server == null) return false;

            if (IsUvxCommand(server.Command) && ArgsContain(server.Args, BLENDER_MCP_PACKAGE))
                return true;

            // Surrounding whitespace and quotes are removed first; if the text has characters Path
            // rejects, the raw text is compared instead.
            string command = (server.Command ?? "").Trim().Trim('"');
            string fileName;
            try { fileName = Path.GetFileNameWithoutExtension(command); }
            catch { fileName = command; }

            return string.Equals(fileName, BLENDER_MCP_PACKAGE, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ArgsContain(string[] args, string value)
        {
            if (args == null || string.IsNullOrWhiteSpace(value)) return false;
            foreach (string arg in args)
            {
                if (string.Equals(arg, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rewrites the config to run python -m blender_mcp.server, replacing any previous command
        /// and args, but only when a bundled Python that imports the module is found.
        /// </summary>
        private static bool TryConfigureBundledBlenderMcpServer(DataItems.McpServerConfig server)
        {
            string python = ResolveBlenderMcpPython();
            if (string.IsNullOrEmpty(python)) return false;

            server.Command = python;
            // Running the module with -m avoids needing a blender-mcp launcher script on PATH.
            server.Args = new[] { "-m", BLENDER_MCP_MODULE };
            EnsurePythonMcpEnvironment(server);
            return true;
        }

        /// <summary>
        /// Called twice on the bundled path; that is harmless because the two keys set only when
        /// missing keep their first value and the others are overwritten with the same values.
        /// </summary>
        private static void EnsurePythonMcpEnvironment(DataItems.McpServerConfig server)
        {
            if (server.Env == null)
                server.Env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string pythonUserBase = GetPythonUserBase();
            // A user-supplied PYTHONUSERBASE is kept, unlike in ApplyPythonEnvironment, which
            // always overwrites it.
            if (!server.Env.ContainsKey("PYTHONUSERBASE"))
                server.Env["PYTHONUSERBASE"] = pythonUserBase;

            // Clear interpreter paths inherited from other software (e.g. Rhino's PythonHome/PythonPath).
            server.Env["PYTHONHOME"] = "";
            // Empty values override whatever the parent process had, so the server does not load
            // modules from another interpreter's paths.
            server.Env["PYTHONPATH"] = "";
            server.Env["PYTHONUTF8"] = "1";
            server.Env["PYTHONIOENCODING"] = "utf-8";
            server.Env["BLENDER_HOST"] = "localhost";
            // Always overwritten, so the server connects to the same port the compatibility check
            // probes.
            server.Env["BLENDER_PORT"] = DefaultMcpPort.ToString(CultureInfo.InvariantCulture);
            // Only a default; a value already in the config wins.
            if (!server.Env.ContainsKey("DISABLE_TELEMETRY"))
                server.Env["DISABLE_TELEMETRY"] = "true";
        }

        /// <summary>
        /// Returns the cached Python if its file still exists, otherwise the first candidate that
        /// imports blender_mcp.server, or null.
        /// </summary>
        private static string ResolveBlenderMcpPython()
        {
            // The cache is trusted on file existence alone, so a module removed after caching is
            // not noticed here.
            if (!string.IsNullOrEmpty(_resolvedBlenderMcpPython) && File.Exists(_resolvedBlenderMcpPython))
                return _resolvedBlenderMcpPython;

            foreach (string candidate in GetBlenderMcpPythonCandidates())
            {
                if (File.Exists(candidate) && CheckPythonModuleImport(candidate, BLENDER_MCP_MODULE).Ok)
                {
                    _resolvedBlenderMcpPython = candidate;
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// True if the bundled Python exists or any python, python3 or py is on PATH, whether or
        /// not it has blender-mcp.
        /// </summary>
        private static bool HasBlenderMcpPythonCandidate()
        {
            if (!string.IsNullOrEmpty(_resolvedBlenderMcpPython) && File.Exists(_resolvedBlenderMcpPython))
                return true;

            foreach (string candidate in GetBlenderMcpPythonCandidates())
            {
                if (File.Exists(candidate)) return true;
            }

            // A PATH Python counts because EnsureBlenderMcpRuntimeAsync can install the package
            // into a Python it obtains.
            return !string.IsNullOrEmpty(ResolveExecutableInPath("python")) ||
                !string.IsNullOrEmpty(ResolveExecutableInPath("python3")) ||
                !string.IsNullOrEmpty(ResolveExecutableInPath("py"));
        }

        /// <summary>
        /// Existence checks only, in the same order as ResolveUvxExecutable but without running
        /// --version.
        /// </summary>
        private static bool HasUvxCandidate()
        {
            if (!string.IsNullOrEmpty(_resolvedUvxPath) && File.Exists(_resolvedUvxPath))
                return true;

            foreach (string candidate in GetManagedUvxCandidates())
            {
                if (File.Exists(candidate)) return true;
            }

            return !string.IsNullOrEmpty(ResolveExecutableInPath("uvx"));
        }

        /// <summary>
        /// Only the Python under the application's runtime folder is a candidate; PATH Pythons are
        /// never used to run the server directly.
        /// </summary>
        private static IEnumerable<string> GetBlenderMcpPythonCandidates()
        {
            string bundledPython = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "python.exe");
            yield return bundledPython;
        }

        /// <summary>
        /// Runs python -c "import &lt;module&gt;" with a 15 s limit; exit code 0 means the import
        /// worked, and otherwise the captured stderr, or stdout if stderr is empty, is returned
        /// trimmed.
        /// </summary>
        private static (bool Ok, string Error) CheckPythonModuleImport(string python, string module)
        {
            if (string.IsNullOrWhiteSpace(python) || string.IsNullOrWhiteSpace(module))
                return (false, "Python or module name is empty.");

            try
            {
                // The module name is placed inside the -c argument unquoted, so callers pass only
                // dotted module names.
                var psi = new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = $"-c \"import {module}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                // Uses the same isolated Python settings as the server environment, so the test
                // matches what the server will see.
                ApplyPythonEnvironment(psi);

                var sbOut = new StringBuilder();
                var sbErr = new StringBuilder();
                using (var process = new Process { StartInfo = psi })
                {
                    // Output is read asynchronously so a child that writes a lot cannot block on a
                    // full pipe while this side waits for exit.
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) sbOut.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // On timeout the process is killed and the result is a failure, even if the
                    // import would later succeed.
                    if (!process.WaitForExit(15000))
                    {
                        try { process.Kill(); } catch { }
                        return (false, $"import {module} timed out after 15s");
                    }
                    // The parameterless wait lets the asynchronous readers finish, so the buffers
                    // hold all output before they are read.
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        return (true, "");

                    string detail = sbErr.Length > 0 ? sbErr.ToString() : sbOut.ToString();
                    return (false, TrimDetail(detail));
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Caps error text at 1600 characters plus "..." so long tracebacks stay readable in
        /// messages.
        /// </summary>
        private static string TrimDetail(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Trim();
            return text.Length > 1600 ? text.Substring(0, 1600) + "..." : text;
        }

        /// <summary>
        /// Always overwrites all five variables, including PYTHONUSERBASE, so probe processes
        /// ignore the caller's Python settings.
        /// </summary>
        private static void ApplyPythonEnvironment(ProcessStartInfo psi)
        {
            psi.EnvironmentVariables["PYTHONUSERBASE"] = GetPythonUserBase();
            psi.EnvironmentVariables["PYTHONHOME"] = "";
            psi.EnvironmentVariables["PYTHONPATH"] = "";
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        }

        /// <summary>
        /// A fixed per-user folder under local application data, shared as PYTHONUSERBASE by the
        /// probes and the server config, and searched for user-installed uvx.
        /// </summary>
        private static string GetPythonUserBase()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox",
                "python");
        }

        /// <summary>
        /// A non-blank spec from the runtime config wins; a config that fails to load falls back to
        /// the plain package name.
        /// </summary>
        private static string GetBlenderMcpSpec()
        {
            try
            {
                string configured = PythonRuntimeConfig.LoadDefault().BlenderMcpSpec;
                if (!string.IsNullOrWhiteSpace(configured)) return configured;
            }
            catch { }
            return BLENDER_MCP_PACKAGE;
        }

        /// <summary>
        /// Surrounding whitespace and quotes are stripped, so "\"uvx.exe\"" matches; comparison is
        /// without case and ignores the directory.
        /// </summary>
        private static bool IsUvxCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return false;
            string cmd = command.Trim().Trim('"');
            string fileName;
            try { fileName = Path.GetFileNameWithoutExtension(cmd); }
            catch { fileName = cmd; }
            return string.Equals(fileName, "uvx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Bundled runtime locations come before the user base, and within each the Windows Scripts
        /// forms come before the bin/uvx form.
        /// </summary>
        private static IEnumerable<string> GetManagedUvxCandidates()
        {
            string bundledScripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "Scripts");
            yield return Path.Combine(bundledScripts, "uvx.exe");
            yield return Path.Combine(bundledScripts, "uvx.cmd");
            yield return Path.Combine(bundledScripts, "uvx.bat");
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "bin", "uvx");

            string userBase = GetPythonUserBase();
            string scripts = Path.Combine(userBase, "Scripts");
            yield return Path.Combine(scripts, "uvx.exe");
            yield return Path.Combine(scripts, "uvx.cmd");
            yield return Path.Combine(scripts, "uvx.bat");
            yield return Path.Combine(userBase, "bin", "uvx");
        }

        /// <summary>
        /// A candidate is accepted only if it runs and exits with code 0; a start failure or any
        /// exception counts as unusable.
        /// </summary>
        private static bool TestUvx(string uvxCommand)
        {
            if (string.IsNullOrWhiteSpace(uvxCommand)) return false;
            try
            {
                string fileName = uvxCommand;
                string args = "--version";
                string ext = Path.GetExtension(uvxCommand);
                // Batch scripts are run through cmd.exe /c with the script path quoted, so paths
                // with spaces still work.
                if (string.Equals(ext, ".cmd", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".bat", StringComparison.OrdinalIgnoreCase))
                {
                    fileName = "cmd.exe";
                    args = $"/c \"{uvxCommand}\" --version";
                }

                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
                {
                    // If the process has not exited within 5 s, reading ExitCode throws and the
                    // catch returns false.
                    process.WaitForExit(5000);
                    return process.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Searches each PATH folder in order and returns the first real file found, or null.
        /// </summary>
        private static string ResolveExecutableInPath(string command)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            string pathExt = Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM";
            // A name that already has an extension is tried as-is; otherwise each PATHEXT entry is
            // appended, e.g. "python" with ".COM;.EXE" tries python.COM then python.EXE in each
            // folder.
            string[] extensions = Path.HasExtension(command)
                ? new[] { string.Empty }
                : pathExt.Split(';');

            // PATH is split on ';' and blank entries are skipped; a folder that makes Path.Combine
            // throw is skipped too.
            foreach (string dir in path.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                foreach (string ext in extensions)
                {
                    string candidate;
                    try { candidate = Path.Combine(dir.Trim(), command + ext); }
                    catch { continue; }

                    if (File.Exists(candidate))
                    {
                        // Skip 0-byte or reparse-point stubs (e.g. MSIX App Execution Aliases like python.exe / python3.exe under
                        // %LocalAppData%\Microsoft\WindowsApps) — they appear in PATH but spawn nothing (no window, no output).
                        try
                        {
                            var info = new FileInfo(candidate);
                            if (info.Length == 0) continue;
                            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch { continue; }
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// English only when the current language is exactly "en-US"; any other value gets the
        /// Chinese text.
        /// </summary>
        private static string L(string zh, string en) =>
            LanguageManager.CurrentLanguage == "en-US" ? en : zh;
    }
}
