/*
 * Finds Rhino installations by reading registry keys first and Program Files folders second, with
 * both steps sharing one set of version keys so the first entry found for a version is kept. It
 * installs a bridge script by copying a file shipped beside the app into each version's roaming
 * scripts folder, and judges an installed copy by an exact header, ASCII-only bytes and an
 * embedded version marker of at least a minimum. Pip installs and import checks run Python as a
 * child process with a private user-site folder, fixed environment variables and hard timeouts. A
 * successful import check stores the Python path in a volatile static field that later checks try
 * first. EnsureMcpPackageReadyAsync chains these steps: obtain Python, test the import, repair
 * with pip, test again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Detects Rhino installations and installs the RhinoMCP components
    /// (bridge script + reer-rhino-mcp pip package) for v3.
    /// </summary>
    public static class RhinoMcpInstaller
    {
        /// <summary>
        /// Resolved against the app's base directory; InstallScript copies this file byte for byte.
        /// </summary>
        private const string SCRIPT_RESOURCE = "Resources/rhino_mcp/rhino_script.py";
        private const string SCRIPT_FILE_NAME = "rhino_mcp_bridge.py";
        /// <summary>
        /// An installed script must begin with exactly this text, compared after CRLF is turned
        /// into LF; otherwise it is never treated as current.
        /// </summary>
        private const string SCRIPT_HEADER = "#! python 3\n# -*- coding: utf-8 -*-\n";
        /// <summary>
        /// Minimum accepted script version, parsed again on every check.
        /// </summary>
        private const string RequiredScriptVersion = "3.1.0.0";
        private static readonly Regex ScriptVersionRegex = new Regex(
            "DESIGNTOOLBOX_RHINO_MCP_SCRIPT_VERSION\\s*=\\s*(?<version>[0-9]+(?:\\.[0-9]+){1,3})",
            RegexOptions.Compiled);

        /// <summary>
        /// NotInstalled when the script file is missing, NeedsUpdate when it exists but fails the
        /// header, byte or version check, Installed otherwise.
        /// </summary>
        public enum ScriptInstallState
        {
            NotInstalled,
            NeedsUpdate,
            Installed
        }

        // Cache of the python path that successfully imported rhino_mcp.server
        // (see IsMcpPackageInstalled). IsMcpPackageInstalled checks this cache first
        // and falls back to spawning python.exe only if the cached path fails.
        private static volatile string? _verifiedMcpPythonPath = null;

        /// <summary>
        /// Used as the fallback pip spec when the recipe cannot be read, and as the package name in
        /// messages.
        /// </summary>
        private const string PIP_PACKAGE = "reer-rhino-mcp";

        /// <summary>
        /// English is chosen only when the current language is exactly "en-US"; every other value
        /// yields the Chinese text.
        /// </summary>
        private static string L(string zh, string en)
            => LanguageManager.CurrentLanguage == "en-US" ? en : zh;

        /// <summary>
        /// Version is a registry major number or the remainder of a "Rhino N" folder name;
        /// ScriptsDir is built from it.
        /// </summary>
        public class RhinoInfo
        {
            public string Version { get; set; }
            public string InstallPath { get; set; }
            public string ScriptsDir { get; set; }
        }

        /// <summary>
        /// Detect installed Rhino versions.
        /// </summary>
        public static List<RhinoInfo> DetectRhinoVersions()
        {
            var results = new List<RhinoInfo>();
            // Keys are version strings shared by both strategies, so a version found in the
            // registry is not added again from Program Files.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Strategy 1: Registry (per-host version + install path)
            DetectFromRegistry(results, seen);

            // Strategy 2: Common install directories
            DetectFromProgramFiles(results, seen);

            // Descending version sort: Rhino 7 wins over Rhino 6 when both are installed.
            results.Sort((a, b) => string.Compare(b.Version, a.Version, StringComparison.OrdinalIgnoreCase));
            // Comparison is character by character, so "8" sorts before "7"; callers such as
            // GetStatusSummary take element 0 as the primary install.
            return results;
        }

        /// <summary>
        /// Scans machine keys before user keys and native before WOW6432Node views; the first view
        /// that yields a version wins.
        /// </summary>
        private static void DetectFromRegistry(List<RhinoInfo> results, HashSet<string> seen)
        {
            try
            {
                var roots = new[] { Registry.LocalMachine, Registry.CurrentUser };
                var subKeys = new[] { @"SOFTWARE\McNeel\Rhinoceros", @"SOFTWARE\WOW6432Node\McNeel\Rhinoceros" };

                foreach (var root in roots)
                {
                    foreach (var subKey in subKeys)
                    {
                        using var key = root.OpenSubKey(subKey);
                        if (key == null) continue;

                        // Each subkey is a version folder such as "7.0" or "8.0".
                        foreach (var verFolder in key.GetSubKeyNames())
                        {
                            // Extract major version (e.g. "7.2" -> "7", "8.0" -> "8")
                            if (!verFolder.Contains(".")) continue;
                            // Keeps the text before the first dot; a name such as ".5" leaves an
                            // empty major and is skipped on the next line.
                            var major = verFolder.Substring(0, verFolder.IndexOf('.'));
                            if (major.Length == 0 || !char.IsDigit(major[0])) continue;
                            // Checked before opening the Install key, so duplicates in later hives
                            // cost no further registry reads.
                            if (seen.Contains(major)) continue;

                            using var installKey = key.OpenSubKey(verFolder + @"\Install");
                            if (installKey == null) continue;

                            // Prefers the "Path" value and falls back to "InstallPath"; a value
                            // that is not a string counts as absent.
                            var installPath = installKey.GetValue("Path") as string
                                           ?? installKey.GetValue("InstallPath") as string;
                            // The registered folder must still exist on disk, so leftover keys
                            // from uninstalled versions are ignored.
                            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
                                continue;

                            seen.Add(major);
                            results.Add(new RhinoInfo
                            {
                                Version = major,
                                InstallPath = installPath,
                                ScriptsDir = GetScriptsDir(major),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole registry scan, but entries already added stay in
                // the list.
                Trace.WriteLine($"[RhinoMcp] Registry detection error: {ex.Message}");
            }
        }

        private static void DetectFromProgramFiles(List<RhinoInfo> results, HashSet<string> seen)
        {
            try
            {
                var programDirs = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                };

                foreach (var dir in programDirs)
                {
                    if (string.IsNullOrEmpty(dir)) continue;
                    // Matches folders such as "Rhino 7" or "Rhino 8" directly under each Program
                    // Files root.
                    foreach (var rhinoDir in Directory.GetDirectories(dir, "Rhino *"))
                    {
                        // Removes every "Rhino " occurrence and trims, so "Rhino 8" becomes "8",
                        // the same key form the registry scan stores.
                        var name = Path.GetFileName(rhinoDir).Replace("Rhino ", "").Trim();
                        if (seen.Contains(name)) continue;

                        // Verify Rhino.exe exists
                        var exePath = Path.Combine(rhinoDir, "System", "Rhino.exe");
                        // A folder without System\Rhino.exe is skipped and its version stays free
                        // for a later match.
                        if (!File.Exists(exePath)) continue;

                        seen.Add(name);
                        results.Add(new RhinoInfo
                        {
                            Version = name,
                            InstallPath = rhinoDir,
                            ScriptsDir = GetScriptsDir(name),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, for example from GetDirectories, abandons any remaining roots.
                Trace.WriteLine($"[RhinoMcp] ProgramFiles detection error: {ex.Message}");
            }
        }

        private static string GetScriptsDir(string majorVersion)
        {
            // Rhino stores scripts in AppData\Roaming\McNeel\Rhinoceros\{ver}.0\scripts
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // E.g. "7" gives AppData\Roaming\McNeel\Rhinoceros\7.0\scripts; the folder need not
            // exist yet.
            return Path.Combine(appData, "McNeel", "Rhinoceros", $"{majorVersion}.0", "scripts");
        }

        /// <summary>
        /// Check if the bridge script is installed for a Rhino version.
        /// </summary>
        public static bool IsScriptInstalled(RhinoInfo rhino)
            => GetScriptInstallState(rhino) == ScriptInstallState.Installed;

        public static ScriptInstallState GetScriptInstallState(RhinoInfo rhino)
        {
            // The second element is true only when the header, ASCII-only and minimum-version
            // checks all pass.
            var (exists, readySafeVersion, _) = GetScriptInstallInfo(rhino);
            if (!exists) return ScriptInstallState.NotInstalled;
            if (!readySafeVersion) return ScriptInstallState.NeedsUpdate;
            return ScriptInstallState.Installed;
        }

        /// <summary>
        /// Returns (false, false, "") for a null Rhino, empty ScriptsDir or missing file; a read
        /// failure returns (true, false, ""), which GetScriptInstallState reports as NeedsUpdate.
        /// </summary>
        public static (bool exists, bool rhino7SafeVersion, string version) GetScriptInstallInfo(RhinoInfo rhino)
        {
            if (rhino == null || string.IsNullOrEmpty(rhino.ScriptsDir))
                return (false, false, "");
            var path = Path.Combine(rhino.ScriptsDir, SCRIPT_FILE_NAME);
            if (!File.Exists(path))
                return (false, false, "");
            try
            {
                var bytes = File.ReadAllBytes(path);
                // Line endings are normalised so the LF-only header also matches a file saved with
                // CRLF.
                var content = Encoding.ASCII.GetString(bytes).Replace("\r\n", "\n");
                // The raw bytes are passed as well, because ASCII decoding turns non-ASCII bytes
                // into '?' and would hide them from the text.
                bool safe = IsBridgeScriptRhino7SafeText(bytes, content);
                var version = ParseScriptVersion(content);
                bool supported = safe && IsScriptVersionSupported(version);
                // The version string is empty when no marker is found, even if the file is
                // otherwise valid.
                return (true, supported, version?.ToString() ?? "");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[RhinoMcp] Script install info failed: {ex.Message}");
                return (true, false, "");
            }
        }

        /// <summary>
        /// Same header and byte check as GetScriptInstallInfo without the version test; a missing
        /// or unreadable file gives false.
        /// </summary>
        private static bool IsBridgeScriptRhino7Safe(string path)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                var bytes = File.ReadAllBytes(path);
                var content = Encoding.ASCII.GetString(bytes).Replace("\r\n", "\n");
                return IsBridgeScriptRhino7SafeText(bytes, content);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[RhinoMcp] Script validation failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Header first, then every byte: a UTF-8 byte-order mark fails both, since it decodes to
        /// '?' characters and its bytes exceed 0x7F.
        /// </summary>
        private static bool IsBridgeScriptRhino7SafeText(byte[] bytes, string text)
        {
            if (!text.StartsWith(SCRIPT_HEADER, StringComparison.Ordinal))
                return false;

            // Rhino 7's loader does not give the plugin a real console encoding. Any non-ASCII
            // comment, shebang, or string constant must live outside this immutable installed script.
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] > 0x7F)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Check whether the installed Rhino script protocol is supported by this app.
        /// </summary>
        public static bool IsScriptVersionSupported(string? version)
        {
            // Null or unparseable text gives false without reaching the comparison.
            return Version.TryParse(version ?? "", out var parsed)
                ? IsScriptVersionSupported(parsed)
                : false;
        }

        private static bool IsScriptVersionSupported(Version? installed)
        {
            if (installed == null) return false;
            // If the constant cannot be parsed, any parsed installed version is accepted.
            if (!Version.TryParse(RequiredScriptVersion, out var required))
                return true;
            return installed.CompareTo(required) >= 0;
        }

        /// <summary>
        /// Null for blank text, no marker, or numbers that Version cannot parse, such as parts too
        /// large for an int.
        /// </summary>
        private static Version? ParseScriptVersion(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return null;
            var match = ScriptVersionRegex.Match(content);
            if (!match.Success)
                return null;

            return Version.TryParse(match.Groups["version"].Value.Trim(), out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Install the RhinoMCP bridge script for a specific Rhino version.
        /// </summary>
        public static bool InstallScript(RhinoInfo rhino)
        {
            // A null RhinoInfo throws inside the try and is reported as failure like any I/O
            // error.
            try
            {
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                var sourcePath = Path.Combine(exeDir, SCRIPT_RESOURCE);

                if (!File.Exists(sourcePath))
                {
                    Trace.WriteLine($"[RhinoMcp] Source script not found: {sourcePath}");
                    return false;
                }

                // CreateDirectory also creates missing parent folders such as the version folder.
                if (!Directory.Exists(rhino.ScriptsDir))
                    Directory.CreateDirectory(rhino.ScriptsDir);

                var destPath = Path.Combine(rhino.ScriptsDir, SCRIPT_FILE_NAME);
                // Overwrite replaces an older or edited script; the copy is not validated here,
                // GetScriptInstallState judges it afterwards.
                File.Copy(sourcePath, destPath, overwrite: true);

                Trace.WriteLine($"[RhinoMcp] Script installed to: {destPath}");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[RhinoMcp] Script install failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 自建 Python 的 spec 来自版本化 recipe(单一真相)。
        /// 读 recipe 失败时退回裸 PIP_PACKAGE 名。
        /// </summary>
        public static string PipSpec
        {
            // The recipe is read again on every access; any failure falls back to the package name
            // with no version constraint.
            get
            {
                try { return PythonRuntimeConfig.LoadDefault().ReerRhinoMcpSpec; }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[RhinoMcp] PipSpec: failed to read recipe, falling back to bare package name ({ex.Message})");
                    return PIP_PACKAGE;
                }
            }
        }

        /// <summary>Install PipSpec via `python -m pip install "<spec>"` with the Python found on this machine.
        /// The first attempt uses pip's configured index; on failure it retries through the
        /// Aliyun, USTC and Tencent mirrors. Every attempt has a hard timeout.</summary>
        public static (bool ok, string message) InstallPipPackage()
        {
            // An empty result returns the localized message without starting any process.
            var python = ScriptExecutor.FindPython();
            if (string.IsNullOrEmpty(python))
                return (false, L("未找到 Python,请安装 Python 3.10+", "Python not found. Please install Python 3.10+"));

            // PIP_PACKAGE is only the name used in logs and the success message; PipSpec is what
            // gets installed.
            return InstallPipPackageSpec(python, PipSpec, PIP_PACKAGE);
        }

        /// <summary>Install an explicit pip spec: pip's configured index first, then each mirror in turn.</summary>
        public static (bool ok, string message) InstallPipPackageSpec(
            string python,
            string spec,
            string packageNameForLog)
        {
            if (string.IsNullOrEmpty(python))
                return (false, L("未找到 Python,请安装 Python 3.10+", "Python not found. Please install Python 3.10+"));

            // Passed as PYTHONUSERBASE, so user-site installs and the later import check use the
            // same folder under LocalApplicationData.
            var userBase = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox",
                "python");

            // Mirrors tried in order after the first attempt fails.
            var mirrors = new[]
            {
                "https://mirrors.aliyun.com/pypi/simple",
                "https://pypi.mirrors.ustc.edu.cn/simple",
                "https://mirrors.cloud.tencent.com/pypi/simple",
            };

            // First attempt uses pip's configured index with a 150 s hard cap.
            var (okMirror, errMirror, timedOutMirror) = RunPipInstall(
                python, userBase, $"-m pip install \"{spec}\" -q --retries 1 --timeout 15", 150_000);
            if (okMirror)
            {
                Trace.WriteLine($"[RhinoMcp] pip install success (mirror): {packageNameForLog}");
                return (true, packageNameForLog + L(" 安装成功", " installed successfully"));
            }

            var lastErr = errMirror;
            var lastTimedOut = timedOutMirror;
            // Each fallback index gets 180 s, so the worst case is 150 + 3 × 180 = 690 s before
            // failure is reported.
            foreach (var mirror in mirrors)
            {
                Trace.WriteLine($"[RhinoMcp] mirror install failed, retry via {mirror}");
                var (okAliyun, errAliyun, timedOutAliyun) = RunPipInstall(
                    python,
                    userBase,
                    $"-m pip install \"{spec}\" -q --index-url {mirror} --retries 1 --timeout 20",
                    180_000);
                if (okAliyun)
                {
                    Trace.WriteLine($"[RhinoMcp] pip install success ({mirror}): {packageNameForLog}");
                    return (true, packageNameForLog + L(" 安装成功", " installed successfully"));
                }

                // Only the most recent fallback's error and timeout flag are kept.
                lastErr = errAliyun;
                lastTimedOut = timedOutAliyun;
            }

            // The timeout message needs a timeout in the first attempt or the last fallback;
            // timeouts in earlier fallbacks alone do not trigger it.
            if (timedOutMirror || lastTimedOut)
                return (false, L("pip install 超时(清华/阿里/USTC/腾讯 等国内镜像均无法连接)。请检查网络后重试。", "pip install timed out (Tsinghua/Aliyun/USTC/Tencent mirrors all unreachable). Check the network and retry."));

            // Prefers the last fallback's error text and uses the first attempt's when that is
            // blank.
            return (false, $"pip install failed: {(!string.IsNullOrWhiteSpace(lastErr) ? lastErr : errMirror)}");
        }

        /// <summary>Run `python -m pip install` with the given arguments and a hard wall-clock timeout.
        /// Consumes stdout/stderr asynchronously (same pattern as CheckMcpPackageImport) so the caller
        /// is never blocked by a non-terminating pip operation. Returns (ok, errMessage, timedOut).</summary>
        private static (bool ok, string errMessage, bool timedOut) RunPipInstall(
            string python,
            string userBase,
            string arguments,
            int timeoutMs)
        {
            try
            {
                // Shell execution must be off for stream redirection; no console window is shown.
                var psi = new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                ApplyPythonEnvironment(psi, userBase);

                var sbOut = new StringBuilder();
                var sbErr = new StringBuilder();

                using var p = new Process { StartInfo = psi };
                // Handlers run on pool threads; a null Data marks the end of that stream and is
                // not appended.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) sbOut.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };

                p.Start();
                // Both streams are read asynchronously before waiting, so a full pipe cannot stall
                // the child while this thread waits.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // On timeout the process is killed and given up to 3 s to exit; the result is
                // marked timedOut.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { /* pip 可能已经自然退出,无所谓 */ }
                    try { p.WaitForExit(3000); } catch { }
                    return (false, $"timed out after {timeoutMs / 1000}s", true);
                }

                // After a successful timed wait, this parameterless wait lets the async output
                // handlers finish, so the buffers are complete before they are read.
                p.WaitForExit(); // 让 OutputDataReceived / ErrorDataReceived 刷完(race guard)
                if (p.ExitCode == 0) return (true, "", false);

                // Uses stderr when it has anything, stdout otherwise.
                var errText = sbErr.Length > 0 ? sbErr.ToString() : sbOut.ToString();
                return (false, errText.Trim(), false);
            }
            catch (Exception ex) { return (false, ex.Message, false); }
        }

        /// <summary>
        /// True 当 reer_rhino_mcp 包已安装 AND 可以导入。
        /// </summary>
        public static bool IsMcpPackageInstalled()
        {
            // Fast path: cached path from a prior successful import check.
            if (!string.IsNullOrEmpty(_verifiedMcpPythonPath)
                && IsMcpPackageInstalled(_verifiedMcpPythonPath))
                return true;

            // Second probe: an already present runtime; a success is cached by the overload it
            // calls.
            var existingRuntime = ScriptExecutor.FindExistingPythonRuntime();
            if (!string.IsNullOrEmpty(existingRuntime)
                && IsMcpPackageInstalled(existingRuntime))
            {
                return true;
            }

            // Last probe: the general Python lookup. An empty path makes the import check return
            // false without starting a process. In the worst case three 15 s import checks run in
            // sequence.
            var python = ScriptExecutor.FindPython();
            return IsMcpPackageInstalled(python);
        }

        public static bool IsRhinoRunning()
        {
            // True when at least one process with the image name "Rhino" is running.
            var procs = Process.GetProcessesByName("Rhino");
            return procs.Length > 0;
        }

        /// <summary>
        /// Full installation: bridge script + MCP server pip package.
        /// </summary>
        public static (bool success, string message) InstallAll(RhinoInfo rhino)
        {
            // A failed script copy does not stop the pip step; both outcomes are joined into one
            // newline-separated message.
            var messages = new List<string>();
            bool allOk = true;

            // 1. Install bridge script
            if (InstallScript(rhino))
                messages.Add($"✓ Bridge script → Rhino {rhino.Version}");
            else
            {
                messages.Add("✗ Bridge script install failed");
                allOk = false;
            }

            // 2. Install MCP python package
            if (!IsMcpPackageInstalled())
            {
                // Pip runs only when the import check fails, using the Python from
                // ScriptExecutor.FindPython.
                var (pipOk, pipMsg) = InstallPipPackage();
                if (pipOk)
                    messages.Add($"✓ reer-rhino-mcp (pip)");
                else
                {
                    messages.Add($"✗ {pipMsg}");
                    allOk = false;
                }
            }
            else
                messages.Add("✓ reer-rhino-mcp already installed");

            return (allOk, string.Join("\n", messages));
        }

        /// <summary>Install reer-rhino-mcp pip package using the specified Python.</summary>
        public static (bool ok, string message) InstallPipPackage(string pythonPath)
        {
            // Two attempts: pip's configured index, then pypi.org with two retries; PipSpec is
            // read from the recipe on each attempt.
            if (string.IsNullOrEmpty(pythonPath))
                return (false, "Python not found.");

            var userBase = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox",
                "python");

            // 先用 pip 默认配置的 index 安装,失败时回 pypi.org 兜底。
            var (okMirror, errMirror, timedOutMirror) = RunPipInstall(
                pythonPath, userBase, $"-m pip install \"{PipSpec}\" -q --retries 1 --timeout 15", 150_000);
            if (okMirror)
                return (true, PIP_PACKAGE + L(" 安装成功", " installed successfully"));

            // 官方 fallback 也要 hard timeout(180s),防止极差网络下挂死 WPF Task.Run 线程
            var (ok2, err2, timedOutDirect) = RunPipInstall(
                pythonPath, userBase, $"-m pip install \"{PipSpec}\" -q --index-url https://pypi.org/simple --retries 2 --timeout 20", 180_000);
            if (ok2)
                return (true, PIP_PACKAGE + L(" 安装成功", " installed successfully"));

            // The timeout message needs both attempts to have timed out; otherwise the error text
            // is returned.
            if (timedOutMirror && timedOutDirect)
                return (false, L("pip install 超时(镜像与 pypi.org 均不可达)。请检查网络/代理后重试。", "pip install timed out (mirror & pypi.org unreachable). Check network/proxy and retry."));

            // Prefers the pypi.org attempt's error and uses the first attempt's when it is blank.
            return (false, $"pip install failed: {(!string.IsNullOrWhiteSpace(err2) ? err2 : errMirror)}");
        }

        /// <summary>
        /// Ensure the MCP runtime is complete before treating Rhino Proxy as ready.
        /// Fresh installs may have the Python executable but be missing rhino_mcp.server and/or
        /// mcp.server.fastmcp; this repairs/updates packages without deleting the selected venv.
        /// </summary>
        public static async Task<(bool ok, string message, string pythonPath)> EnsureMcpPackageReadyAsync(
            CancellationToken cancellationToken)
        {
            string python;
            try
            {
                // A PythonUnavailableException is mapped to its localized message, cancellation
                // propagates to the caller, and any other failure is wrapped in a generic message
                // with an empty path.
                python = await ScriptExecutor.EnsurePythonAsync(null, cancellationToken).ConfigureAwait(false);
            }
            catch (PythonUnavailableException exception)
            {
                return (false, LanguageManager.GetString(exception.MessageKey), "");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                return (false,
                    L("无法准备内置 Python: ", "Could not prepare bundled Python: ") + exception.Message,
                    "");
            }

            // Checked before any install, so a working environment returns at once without
            // touching pip.
            var (imported, importError) = CheckMcpPackageImport(python);
            if (imported)
            {
                // Cache the verified path so subsequent checks take the cached branch.
                _verifiedMcpPythonPath = python;
                return (true, "", python);
            }

            Trace.WriteLine($"[RhinoMcp] rhino_mcp.server import failed before repair: {importError}");

            // The token only stops the task from starting; once pip runs it ends only by its own
            // timeouts.
            var (installed, installMessage) = await Task.Run(
                () => InstallPipPackage(python),
                cancellationToken).ConfigureAwait(false);
            if (!installed)
            {
                // The import error from before the repair is appended when present, so the
                // original cause is still visible.
                var repairDetail = L("RhinoMCP 1.0 Python 依赖修复失败。", "RhinoMCP 1.0 Python dependency repair failed.")
                    + "\n" + installMessage
                    + (string.IsNullOrWhiteSpace(importError)
                        ? ""
                        : "\n\n" + L("原始导入错误: ", "Original import error: ") + importError);
                return (false, repairDetail, python);
            }

            // Re-checked because a zero pip exit code does not prove the module imports.
            var (importedAfterRepair, errorAfterRepair) = CheckMcpPackageImport(python);
            if (!importedAfterRepair)
            {
                var detail = L("RhinoMCP 1.0 依赖已安装,但仍无法导入 rhino_mcp.server。", "RhinoMCP 1.0 dependencies were installed, but rhino_mcp.server still cannot be imported.")
                    + "\n" + errorAfterRepair;
                return (false, detail, python);
            }

            _verifiedMcpPythonPath = python;
            Trace.WriteLine("[RhinoMcp] rhino_mcp.server import repaired successfully");
            // On success after repair the install message is returned instead of an empty string.
            return (true, installMessage, python);
        }

        /// <summary>Full async install: bridge script + pip package with the given Python.</summary>
        public static async Task<(bool Success, string Message)> InstallAllAsync(RhinoInfo rhino, string pythonPath)
        {
            // Unlike InstallAll, this always runs pip, without checking whether the package
            // already imports.
            var messages = new List<string>();
            bool allOk = true;

            // The script copy runs synchronously on the caller's thread before the first await.
            if (InstallScript(rhino))
                messages.Add($"✓ Bridge script → Rhino {rhino.Version}");
            else { messages.Add("✗ Bridge script install failed"); allOk = false; }

            // Runs on the thread pool with no cancellation token.
            var (pipOk, pipMsg) = await Task.Run(() => InstallPipPackage(pythonPath)).ConfigureAwait(false);
            if (pipOk)
                messages.Add($"✓ {PIP_PACKAGE} (pip)");
            else { messages.Add($"✗ {pipMsg}"); allOk = false; }

            return (allOk, string.Join("\n", messages));
        }

        /// <summary>
        /// True when the mcp server runtime can be imported with the given Python;
        /// caches the path on success.
        /// </summary>
        public static bool IsMcpPackageInstalled(string pythonPath)
        {
            // A failure never clears the cache; only a success overwrites it.
            var (ok, _) = CheckMcpPackageImport(pythonPath);
            if (ok)
                _verifiedMcpPythonPath = pythonPath;
            return ok;
        }

        /// <summary>
        /// Success means the child exited with code 0 after importing rhino_mcp.server; any other
        /// outcome returns a detail string.
        /// </summary>
        public static (bool ok, string detail) CheckMcpPackageImport(string pythonPath)
        {
            if (string.IsNullOrEmpty(pythonPath))
                return (false, "Python not found.");

            // Same user base as the pip installs, so packages installed there are visible to this
            // check.
            var userBase = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox", "python");

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = "-c \"import rhino_mcp.server\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                ApplyPythonEnvironment(psi, userBase);

                var sbOut = new StringBuilder();
                var sbErr = new StringBuilder();

                using var p = new Process { StartInfo = psi };
                p.OutputDataReceived += (s, e) => { if (e.Data != null) sbOut.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };

                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // After 15 s the process is killed and the check fails with a timeout detail.
                if (!p.WaitForExit(15_000))
                {
                    try { p.Kill(); } catch { }
                    return (false, "import rhino_mcp.server timed out after 15s");
                }

                p.WaitForExit();
                if (p.ExitCode == 0) return (true, "");
                var errText = sbErr.Length > 0 ? sbErr.ToString() : sbOut.ToString();
                // Prefers stderr, where Python writes tracebacks, and caps the text through
                // TrimDetail.
                return (false, TrimDetail(errText));
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        private static void ApplyPythonEnvironment(ProcessStartInfo psi, string userBase)
        {
            // Sets the user-site base used by both pip and the import check.
            psi.EnvironmentVariables["PYTHONUSERBASE"] = userBase;
            // Replaces any inherited PYTHONHOME and PYTHONPATH with empty values in the child's
            // environment.
            psi.EnvironmentVariables["PYTHONHOME"] = "";
            psi.EnvironmentVariables["PYTHONPATH"] = "";
            // UTF-8 mode and IO encoding make the child's output use UTF-8.
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        }

        private static string TrimDetail(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Trim();
            // Blank text gives "", otherwise trimmed and capped at 1600 characters plus "...",
            // e.g. 2000 characters become 1603.
            return text.Length <= 1600 ? text : text.Substring(0, 1600) + "...";
        }

        /// <summary>Get a human-readable status summary</summary>
        public static string GetStatusSummary()
        {
            // The primary install is the first after the descending sort.
            var versions = DetectRhinoVersions();
            if (versions.Count == 0)
                return "Rhino not detected";

            var primary = versions[0];
            bool scriptOk = IsScriptInstalled(primary);
            // The package check runs even when the script check has failed.
            bool pkgOk = IsMcpPackageInstalled();

            var status = $"Rhino v{primary.Version} detected";
            // A missing package is reported before a missing script, so only one problem shows at
            // a time.
            if (scriptOk && pkgOk)
                status += " — Ready";
            else if (!pkgOk)
                status += " — MCP package not installed";
            else
                status += " — Script not installed";

            return status;
        }
    }
}
