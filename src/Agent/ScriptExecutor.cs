using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Utils;
using Newtonsoft.Json;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Runs the skill scripts shipped in Skills/ beside the program with a Python 3 found on this machine. A
    /// script gets the tool's JSON arguments as its one argument and prints its result (UTF-8), also when it
    /// fails ("错误: ..." with exit code 1), so the printed text is the tool result either way.
    /// </summary>
    public static class ScriptExecutor
    {
        private static string _python;

        public static string GetSkillsDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Skills");
        }

        public static async Task<string> RunPythonScriptAsync(string relativePath, string argsJson)
        {
            string python;
            try { python = await EnsurePythonAsync(null, AgentContext.CancellationToken).ConfigureAwait(false); }
            catch (PythonUnavailableException ex) { return "错误: " + LanguageManager.GetString(ex.MessageKey); }

            var psi = NewPythonStartInfo(python);
            psi.ArgumentList.Add(Path.Combine(GetSkillsDir(), relativePath));
            psi.ArgumentList.Add(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            using (var process = Process.Start(psi))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                try { await process.WaitForExitAsync(AgentContext.CancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    try { process.Kill(true); } catch { }
                    return "错误: 操作已取消";
                }
                // A script that died before printing (e.g. a syntax error) leaves only its stderr.
                string text = (await output.ConfigureAwait(false)).Trim();
                return text.Length > 0 ? text : "错误: " + (await errors.ConfigureAwait(false)).Trim();
            }
        }

        /// <summary>
        /// The Python to use, or throws PythonUnavailableException when none works. A given path that
        /// exists is taken as it is.
        /// </summary>
        public static Task<string> EnsurePythonAsync(string pythonPath = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(pythonPath) && File.Exists(pythonPath))
                return Task.FromResult(pythonPath);
            return Task.Run(() => FindPython() ?? throw new PythonUnavailableException("Python_Err_NotFound"), cancellationToken);
        }

        /// <summary>
        /// The first Python 3 that runs, in this order: PythonPath in the runtime recipe, the runtime shipped
        /// in runtime/python, the system's /usr/bin/python3 (not on Windows), then python3 and python on PATH.
        /// The answer is kept once found; null when none runs.
        /// </summary>
        public static string FindPython()
        {
            if (_python != null) return _python;
            foreach (var candidate in GetCandidates())
            {
                if (!string.IsNullOrWhiteSpace(candidate) && IsPython3(candidate))
                    return _python = candidate;
            }
            return null;
        }

        /// <summary>
        /// The configured or shipped runtime when it runs, without looking on PATH.
        /// </summary>
        public static string FindExistingPythonRuntime()
        {
            var configured = PythonRuntimeConfig.LoadDefault().PythonPath;
            if (!string.IsNullOrWhiteSpace(configured) && IsPython3(configured)) return configured;
            return IsPython3(GetBundledPath()) ? GetBundledPath() : null;
        }

        public static PythonRuntimeDiagnostic GetPythonRuntimeDiagnostic()
        {
            var d = new PythonRuntimeDiagnostic
            {
                BaseDirectory = AppDomain.CurrentDomain.BaseDirectory,
                BundledPath = GetBundledPath(),
                PathPython = FindOnPath("python3") ?? FindOnPath("python") ?? ""
            };
            d.BundledExists = File.Exists(d.BundledPath);
            d.BundledValid = d.BundledExists && IsPython3(d.BundledPath);
            d.SelectedPath = FindPython() ?? "";
            if (d.SelectedPath.Length > 0)
                d.SelectedSource = d.SelectedPath == d.BundledPath ? "bundled"
                    : d.SelectedPath == PythonRuntimeConfig.LoadDefault().PythonPath ? "configured" : "system";
            d.Message = d.SelectedPath.Length > 0
                ? $"Python ({d.SelectedSource}): {d.SelectedPath}"
                : LanguageManager.GetString("Python_Err_NotFound");
            return d;
        }

        private static string[] GetCandidates()
        {
            return new[]
            {
                PythonRuntimeConfig.LoadDefault().PythonPath,
                GetBundledPath(),
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? null : "/usr/bin/python3",
                FindOnPath("python3"),
                FindOnPath("python")
            };
        }

        private static string GetBundledPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python",
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "python.exe" : "bin/python3");
        }

        private static string FindOnPath(string name)
        {
            string exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? name + ".exe" : name;
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, exe))) return Path.Combine(dir, exe);
            }
            return null;
        }

        private static bool IsPython3(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                var psi = NewPythonStartInfo(path);
                psi.ArgumentList.Add("--version");
                using (var process = Process.Start(psi))
                {
                    string version = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    // The Windows Store alias "python.exe" prints a hint and fails instead of running.
                    return process.WaitForExit(10000) && process.ExitCode == 0 && version.StartsWith("Python 3");
                }
            }
            catch { return false; }
        }

        private static ProcessStartInfo NewPythonStartInfo(string python)
        {
            var psi = new ProcessStartInfo(python)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            psi.Environment["PYTHONUTF8"] = "1";
            return psi;
        }
    }

    /// <summary>
    /// The Python runtime recipe, Resources/python_runtime.json beside the program; each key may be left out.
    /// PythonPath names the interpreter to use; the specs are what pip installs for the Rhino and Blender MCP
    /// servers.
    /// </summary>
    public sealed class PythonRuntimeConfig
    {
        public string PythonPath { get; set; } = "";
        public string ReerRhinoMcpSpec { get; set; } = "reer-rhino-mcp";
        public string BlenderMcpSpec { get; set; } = "blender-mcp";

        public static PythonRuntimeConfig LoadDefault()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "python_runtime.json");
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<PythonRuntimeConfig>(File.ReadAllText(path)) ?? new PythonRuntimeConfig()
                : new PythonRuntimeConfig();
        }
    }

    /// <summary>
    /// No usable Python; MessageKey names the language text that tells the user.
    /// </summary>
    public class PythonUnavailableException : Exception
    {
        public string MessageKey { get; }

        public PythonUnavailableException(string messageKey) : base(messageKey)
        {
            MessageKey = messageKey;
        }
    }
}
