/*
 * Chooses, configures and installs one of two Rhino MCP backends: a Python-script bridge (RhinoMCP
 * 1.0) and a packaged plugin reached through a router executable (RhinoMCP 2.0). EnsureDefaults
 * first rewrites the saved AgentConfig by migrating old ids, adding both presets and disabling
 * Rhino entries in the server list. GetActiveServer then resolves the active id, either set
 * explicitly or recommended from the detected Rhino versions and the preferred major version, and
 * returns a detached copy of that server. Install-state checks and installation branch on the same
 * resolved id: the 2.0 path reads the bundled .yak zip and extracts it under the per-user McNeel
 * packages folder, and the 1.0 path hands off to RhinoMcpInstaller. File-system and port probes
 * catch their own exceptions and report NotInstalled, null, false or -1 instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Holds no mutable state; every value below is a constant. Each detection call runs
    /// RhinoMcpInstaller.DetectRhinoVersions again rather than caching, so results follow the
    /// machine as it is at call time.
    /// </summary>
    public static class RhinoMcpBackends
    {
        /// <summary>
        /// Auto and VersionAuto are the same text but belong to different settings:
        /// ActiveRhinoBackendId and PreferredRhinoMajorVersion respectively.
        /// </summary>
        public const string Auto = "auto";
        public const string Legacy = "rhino_legacy";
        public const string VersionAuto = "auto";
        /// <summary>
        /// These three ids appear only in saved configs. NormalizeBackendId maps OldLegacyId to
        /// Legacy and both retired ids to Official, and EnsureDefaults migrates or removes server
        /// entries that carry them.
        /// </summary>
        private const string OldLegacyId = "rhino";
        private const string RetiredCommunityId = "rhino_community";
        private const string RetiredOfficialId = "rhino_official";
        public const string Official = "rhino_official_mcneel";

        /// <summary>
        /// For the 1.0 backend, NeedsUpdate means some pieces are present but not the full set. For
        /// 2.0 it means a .rhp exists under the package folder but not under the bundled .yak's
        /// version folder.
        /// </summary>
        public enum BackendInstallState
        {
            NotInstalled,
            NeedsUpdate,
            Installed,
        }

        public static class RhinoPorts
        {
            /// <summary>
            /// IsLegacyBridgeListening probes this TCP port to tell whether the 1.0 bridge script
            /// is running.
            /// </summary>
            public const int Legacy = 9876;
        }

        /// <summary>
        /// Default package folder name. ReadYakIdentity falls back to it when the manifest has no
        /// name, and FindOfficialRouterExe uses this constant directly rather than the manifest
        /// name.
        /// </summary>
        private const string OfficialPackageName = "Rhino-MCP-Platform";

        /// <summary>
        /// English is chosen only when CurrentLanguage is exactly "en-US". Every other value gives
        /// the Chinese text.
        /// </summary>
        private static string L(string zh, string en)
        {
            return LanguageManager.CurrentLanguage == "en-US" ? en : zh;
        }

        /// <summary>Official backend bridge start command — clipboard form.</summary>
        public static string GetOfficialStartClipboardCommand()
        {
            // A trailing newline makes it run itself when pasted into the command line.
            return "_MCPStart" + Environment.NewLine;
        }

        /// <summary>
        /// Normalizes first, so old and retired ids also count as Rhino backends. For example,
        /// "rhino_community" becomes Official and returns true, while "auto", blank or unknown ids
        /// become Auto and return false.
        /// </summary>
        public static bool IsRhinoBackendId(string id)
        {
            string normalized = NormalizeBackendId(id);
            return string.Equals(normalized, Legacy, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, Official, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching is case-insensitive, and the result is always the canonical constant, e.g.
        /// "RHINO_LEGACY" returns "rhino_legacy". The input is not trimmed, so " rhino_legacy" or
        /// any unknown text falls through to Auto, which means automatic selection.
        /// </summary>
        public static string NormalizeBackendId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return Auto;
            if (string.Equals(id, OldLegacyId, StringComparison.OrdinalIgnoreCase)) return Legacy;
            if (string.Equals(id, RetiredCommunityId, StringComparison.OrdinalIgnoreCase)) return Official;
            if (string.Equals(id, RetiredOfficialId, StringComparison.OrdinalIgnoreCase)) return Official;
            if (string.Equals(id, Legacy, StringComparison.OrdinalIgnoreCase)) return Legacy;
            if (string.Equals(id, Official, StringComparison.OrdinalIgnoreCase)) return Official;
            if (string.Equals(id, Auto, StringComparison.OrdinalIgnoreCase)) return Auto;
            return Auto;
        }

        /// <summary>
        /// Accepts only majors 7, 8 and 9, written with or without a "Rhino " prefix. "Rhino 8"
        /// gives "8". "8.29" keeps only its leading digits, "8". "10" gives digits "10", which is
        /// rejected, so the result is auto. "Rhino8" has no space after the prefix, so no digits
        /// lead and the result is auto.
        /// </summary>
        public static string NormalizeVersionPreference(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return VersionAuto;
            string value = version.Trim();
            if (string.Equals(value, VersionAuto, StringComparison.OrdinalIgnoreCase)) return VersionAuto;
            if (value.StartsWith("Rhino ", StringComparison.OrdinalIgnoreCase))
                value = value.Substring("Rhino ".Length).Trim();
            string digits = new string(value.TakeWhile(char.IsDigit).ToArray());
            if (digits == "7" || digits == "8" || digits == "9") return digits;
            return VersionAuto;
        }

        /// <summary>
        /// Returns 7, 8 or 9, or 0 when the config is null or the preference is auto, because
        /// "auto" fails int.TryParse. Callers treat 0 as "no preference".
        /// </summary>
        public static int GetPreferredMajorVersion(AgentConfig config)
        {
            return int.TryParse(NormalizeVersionPreference(config?.PreferredRhinoMajorVersion), out var major) ? major : 0;
        }

        /// <summary>
        /// Normalization first means retired ids display as "RhinoMCP 2.0" and unknown ids display
        /// as "Auto".
        /// </summary>
        public static string GetDisplayName(string backendId)
        {
            switch (NormalizeBackendId(backendId))
            {
                case Legacy: return "RhinoMCP 1.0";
                case Official: return "RhinoMCP 2.0";
                default: return "Auto";
            }
        }

        /// <summary>
        /// Mutates config in place and is run at the start of GetActiveServer, so every lookup also
        /// rewrites the stored server list. The order matters: the old "rhino" entry is migrated
        /// first, then enabled retired entries are honoured and removed, then both presets are
        /// ensured, and finally every Rhino entry in the list is disabled.
        /// </summary>
        public static void EnsureDefaults(AgentConfig config)
        {
            if (config == null) return;
            // The original id is kept because normalization at the next steps turns "rhino" into
            // Legacy. Without this copy, the check below could no longer see that the user had
            // picked the old id.
            var oldActiveBackendId = config.ActiveRhinoBackendId;
            if (string.IsNullOrWhiteSpace(config.ActiveRhinoBackendId))
                config.ActiveRhinoBackendId = Auto;
            config.ActiveRhinoBackendId = NormalizeBackendId(config.ActiveRhinoBackendId);
            config.PreferredRhinoMajorVersion = NormalizeVersionPreference(config.PreferredRhinoMajorVersion);
            if (config.McpServers == null)
                config.McpServers = new List<McpServerConfig>();

            var migratedEnabled = false;
            // Only the first entry with the old id is migrated.
            var oldLegacy = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, OldLegacyId, StringComparison.OrdinalIgnoreCase));
            if (oldLegacy != null)
            {
                migratedEnabled = oldLegacy.Enabled;
                config.McpServers.Remove(oldLegacy);

                // An old entry that ran uvx with a rhinomcp argument becomes Official. Every other
                // old entry becomes Legacy.
                var migrated = InferBackendId(oldLegacy);
                if (string.Equals(migrated, Official, StringComparison.OrdinalIgnoreCase))
                {
                    // For 2.0 the old command and args are thrown away and replaced by a fresh
                    // preset. Only the Enabled flag carries over.
                    oldLegacy = CreatePreset(Official);
                    oldLegacy.Enabled = migratedEnabled;
                }
                else
                {
                    // For 1.0 the user's command and args are kept. The name is replaced only when
                    // it is blank or exactly "Rhino".
                    oldLegacy.Id = migrated;
                    if (string.IsNullOrWhiteSpace(oldLegacy.Name) || string.Equals(oldLegacy.Name, "Rhino", StringComparison.OrdinalIgnoreCase))
                        oldLegacy.Name = CreatePreset(migrated).Name;
                }

                // The target id may already exist, because an earlier run could have added a
                // preset. In that case the existing entry is overwritten rather than duplicated.
                UpsertMigratedServer(config, oldLegacy);

                if (migratedEnabled)
                {
                    // The active backend switches only when it was auto or was the old id. For
                    // example, active "rhino" plus an enabled uvx/rhinomcp entry makes the active
                    // backend Official.
                    if (string.Equals(config.ActiveRhinoBackendId, Auto, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(oldActiveBackendId, OldLegacyId, StringComparison.OrdinalIgnoreCase))
                        config.ActiveRhinoBackendId = migrated;
                }
            }

            // An enabled migrated entry turns on the global Rhino flag. That flag, not the
            // per-entry Enabled, is what GetActiveServer reads later.
            if (migratedEnabled)
                config.RhinoMcpEnabled = true;

            // Retired entries influence the settings only when enabled. They switch the backend to
            // Official only if it is still auto, so an explicit choice is kept.
            var retired = config.McpServers.FirstOrDefault(s =>
                (string.Equals(s.Id, RetiredCommunityId, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(s.Id, RetiredOfficialId, StringComparison.OrdinalIgnoreCase)) && s.Enabled);
            if (retired != null)
            {
                config.RhinoMcpEnabled = true;
                if (string.Equals(config.ActiveRhinoBackendId, Auto, StringComparison.OrdinalIgnoreCase))
                    config.ActiveRhinoBackendId = Official;
            }

            // All retired entries are removed whether enabled or not. This runs after the check
            // above, so their Enabled state has already been read.
            config.McpServers.RemoveAll(s =>
                string.Equals(s.Id, RetiredCommunityId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Id, RetiredOfficialId, StringComparison.OrdinalIgnoreCase));

            // Adds any missing preset, or fills blanks in an existing one, so both backend ids are
            // always present after this point.
            EnsurePreset(config, CreatePreset(Legacy));
            EnsurePreset(config, CreatePreset(Official));

            // Each Rhino entry in the list ends up disabled. Whether Rhino is on is carried only
            // by RhinoMcpEnabled, which GetActiveServer copies onto the returned clone.
            foreach (var server in config.McpServers)
            {
                if (IsRhinoBackendId(server.Id))
                    server.Enabled = false;
            }
        }

        /// <summary>
        /// Convenience form that returns null whenever the Rhino flag is off.
        /// </summary>
        public static McpServerConfig GetActiveServer(AgentConfig config)
        {
            return GetActiveServer(config, true);
        }

        /// <summary>
        /// Returns null for a null config, or when requireEnabled is set and RhinoMcpEnabled is
        /// false. With requireEnabled false, the clone may come back with Enabled false.
        /// </summary>
        public static McpServerConfig GetActiveServer(AgentConfig config, bool requireEnabled)
        {
            if (config == null || (requireEnabled && !config.RhinoMcpEnabled))
                return null;

            // Runs the migration and preset pass, so calling this method also changes the config.
            EnsureDefaults(config);
            var active = ResolveActiveBackendId(config);
            var source = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, active, StringComparison.OrdinalIgnoreCase))
                         ?? CreatePreset(active);
            // Callers get a copy, so edits to it do not reach config.McpServers.
            var clone = CloneServer(source);
            // List entries are kept disabled by EnsureDefaults, so the real state comes from the
            // global flag.
            clone.Enabled = config.RhinoMcpEnabled;
            if (string.Equals(clone.Id, Official, StringComparison.OrdinalIgnoreCase))
            {
                // The router path is looked up on every call and overrides the stored Command when
                // found. If it is not found, the stored command stays, and that may be the empty
                // string set by CreatePreset.
                var routerExe = FindOfficialRouterExe();
                if (!string.IsNullOrEmpty(routerExe))
                    clone.Command = routerExe;
            }
            return clone;
        }

        /// <summary>
        /// An explicit backend wins. Auto triggers detection, and RecommendBackendId returns only
        /// Legacy or Official, so this method never returns Auto.
        /// </summary>
        public static string ResolveActiveBackendId(AgentConfig config)
        {
            var configured = NormalizeBackendId(config?.ActiveRhinoBackendId);
            if (!string.Equals(configured, Auto, StringComparison.OrdinalIgnoreCase))
                return configured;
            return RecommendBackendId(config);
        }

        /// <summary>
        /// A null config means no preferred major, so the choice rests only on the detected
        /// installs.
        /// </summary>
        public static string RecommendBackendId()
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            return RecommendBackendId(null, versions);
        }

        public static string RecommendBackendId(AgentConfig config)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            return RecommendBackendId(config, versions);
        }

        /// <summary>
        /// Decision order: preferring 7 or 9 gives Legacy. Preferring 8 gives Official only if the
        /// detected Rhino 8 is SR29 or later. With no preference, a detected Rhino 8 is judged the
        /// same way, and anything else gives Legacy. Example with no preference: Rhino 7 and 8.28
        /// installed gives Legacy; 8.29 gives Official. Preferring 8 with no Rhino 8 found also
        /// gives Legacy.
        /// </summary>
        private static string RecommendBackendId(AgentConfig config, List<RhinoMcpInstaller.RhinoInfo> versions)
        {
            int preferred = GetPreferredMajorVersion(config);
            if (preferred == 7) return Legacy;
            if (preferred == 8)
            {
                if (!Rhino8SupportsOfficial(versions)) return Legacy;
                return Official;
            }
            if (preferred == 9) return Legacy;
            if (versions.Any(v => GetMajorVersion(v) == 8))
            {
                if (!Rhino8SupportsOfficial(versions)) return Legacy;
                return Official;
            }
            return Legacy;
        }

        /// <summary>Official RhinoMCP 2.0 needs Rhino 8 SR29+ (≥ 8.29). Returns
        /// false when no Rhino 8 install was found; otherwise true when the
        /// Rhino 8 binary's minor version is unknown or at or above 29.</summary>
        private static bool Rhino8SupportsOfficial(List<RhinoMcpInstaller.RhinoInfo> versions)
        {
            // Only the first Rhino 8 entry is checked, so with several Rhino 8 installs the
            // others' service releases are ignored.
            var r8 = versions?.FirstOrDefault(v => GetMajorVersion(v) == 8);
            if (r8 == null) return false;
            // -1 means the binary's version could not be read.
            int minor = GetRhinoMinorVersion(r8);
            // Unknown minor → assume capable (don't block off uncertainty).
            return minor < 0 || minor >= 29;
        }

        /// <summary>
        /// Builds a text with one line per fact, joined by "\n". For example, if the detected
        /// Version values are "7" and "8" and the preference is "9", the result is "Rhino v7, v8
        /// detected" followed by "Selected: Rhino 9 (not detected)". Distinct removes repeated
        /// version strings.
        /// </summary>
        public static string GetStatusSummary(AgentConfig config)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            if (versions.Count == 0) return "Rhino not detected";
            string pref = NormalizeVersionPreference(config?.PreferredRhinoMajorVersion);
            var detected = string.Join(", ", versions.Select(v => "v" + v.Version).Distinct());
            var lines = new List<string> { $"Rhino {detected} detected" };
            if (!string.Equals(pref, VersionAuto, StringComparison.OrdinalIgnoreCase))
            {
                // Reached only for a non-auto preference, so GetPreferredMajorVersion returns 7, 8
                // or 9 here.
                var hasPref = versions.Any(v => GetMajorVersion(v) == GetPreferredMajorVersion(config));
                lines.Add($"Selected: Rhino {pref}" + (hasPref ? "" : " (not detected)"));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// NeedsUpdate counts as not installed here.
        /// </summary>
        public static bool IsActiveBackendInstalled(AgentConfig config)
        {
            return GetActiveBackendInstallState(config) == BackendInstallState.Installed;
        }

        /// <summary>
        /// With no Rhino detected, the answer is NotInstalled for either backend. The 2.0 check
        /// then looks only at the package folder, while the 1.0 check combines the script states of
        /// all detected versions with the package check.
        /// </summary>
        public static BackendInstallState GetActiveBackendInstallState(AgentConfig config)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            if (versions.Count == 0)
                return BackendInstallState.NotInstalled;

            var active = ResolveActiveBackendId(config);
            if (string.Equals(active, Official, StringComparison.OrdinalIgnoreCase))
                return GetOfficialInstallState();

            // True if the first item of GetScriptInstallInfo is true for any detected version.
            var hasPlugin = versions.Any(v => RhinoMcpInstaller.GetScriptInstallInfo(v).Item1);
            var hasScriptOnly = versions.Any(v => RhinoMcpInstaller.GetScriptInstallState(v)
                                                  == RhinoMcpInstaller.ScriptInstallState.Installed);
            var hasPackage = RhinoMcpInstaller.IsMcpPackageInstalled();

            // Installed needs at least one version whose script state is Installed, plus the
            // package. Any partial combination gives NeedsUpdate, and nothing at all gives
            // NotInstalled.
            if (hasScriptOnly && hasPackage)
                return BackendInstallState.Installed;
            return (hasPlugin || hasPackage) ? BackendInstallState.NeedsUpdate : BackendInstallState.NotInstalled;
        }

        /// <summary>
        /// Looks recursively for any .rhp under the package folder for the given major. A missing
        /// folder or any exception gives false.
        /// </summary>
        private static bool HasRhpUnderPackage(string packageName, int major)
        {
            try
            {
                var nameRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "McNeel", "Rhinoceros", "packages", $"{major}.0", packageName);
                return Directory.Exists(nameRoot)
                    && Directory.GetFiles(nameRoot, "*.rhp", SearchOption.AllDirectories).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The package name comes from the bundled .yak manifest when one is found, so the folder
        /// checked is the same one ExtractYakToPackages writes to.
        /// </summary>
        private static BackendInstallState GetOfficialInstallState()
        {
            // Installed when a .rhp sits under %APPDATA%\McNeel\Rhinoceros\packages\8.0\<package>\;
            // NeedsUpdate when the bundled .yak's version folder holds none.
            try
            {
                string packageName = OfficialPackageName;
                string yakVersion = null;
                var bundledYak = FindBundledOfficialYak();
                if (!string.IsNullOrEmpty(bundledYak))
                {
                    var identity = ReadYakIdentity(bundledYak);
                    if (!string.IsNullOrWhiteSpace(identity.Name))
                        packageName = identity.Name;
                    yakVersion = identity.Version;
                }

                // Always checks the Rhino 8 packages folder, whichever Rhino versions were
                // detected.
                var nameRoot = GetPackageNameRoot(packageName, 8);
                if (!Directory.Exists(nameRoot))
                    return BackendInstallState.NotInstalled;

                bool hasPayload = Directory.GetFiles(nameRoot, "*.rhp", SearchOption.AllDirectories).Length > 0;
                if (!hasPayload)
                    return BackendInstallState.NotInstalled;

                // With no bundled version to compare against, any .rhp in the package folder
                // counts as installed.
                if (string.IsNullOrWhiteSpace(yakVersion))
                    return BackendInstallState.Installed;

                // Example: bundled version "1.2.0" with a .rhp only under "1.1.0" gives
                // NeedsUpdate.
                var versionDir = Path.Combine(nameRoot, yakVersion);
                return HasRhpUnderDirectory(versionDir)
                    ? BackendInstallState.Installed
                    : BackendInstallState.NeedsUpdate;
            }
            catch
            {
                // IO or permission errors anywhere above are reported as not installed.
                return BackendInstallState.NotInstalled;
            }
        }

        /// <summary>
        /// Produces a path of the form
        /// %APPDATA%\McNeel\Rhinoceros\packages\&lt;major&gt;.0\&lt;packageName&gt;, e.g.
        /// ...\packages\8.0\Rhino-MCP-Platform.
        /// </summary>
        private static string GetPackageNameRoot(string packageName, int major)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "McNeel", "Rhinoceros", "packages", $"{major}.0", packageName);
        }

        /// <summary>
        /// Searches recursively. A missing directory gives false, but other IO exceptions are not
        /// caught here, so callers must handle them.
        /// </summary>
        private static bool HasRhpUnderDirectory(string directory)
        {
            return Directory.Exists(directory)
                && Directory.GetFiles(directory, "*.rhp", SearchOption.AllDirectories).Length > 0;
        }

        /// <summary>
        /// Flow: detect Rhino, resolve the backend, then pick the Rhino install to target. Official
        /// then needs Rhino 8 before extraction; Legacy installs the Python bridge. Failures come
        /// back as results with a message, not as exceptions.
        /// </summary>
        public static async Task<RhinoBackendInstallResult> InstallActiveBackendAsync(AgentConfig config, CancellationToken cancellationToken)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            if (versions.Count == 0)
                return new RhinoBackendInstallResult { Success = false, Message = L("未检测到 Rhino", "Rhino not detected") };

            int preferredMajor = GetPreferredMajorVersion(config);
            var activeId = ResolveActiveBackendId(config);
            // Returns null only when a preferred major is set but not detected, so the message
            // below always names a real major.
            var rhino = SelectRhinoForBackend(versions, activeId, preferredMajor);
            if (rhino == null)
            {
                var selectedText = $"Rhino {preferredMajor}";
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    BackendId = activeId,
                    Message = L($"已选 {selectedText},但未检测到该版本。", $"{selectedText} selected, but that version was not detected."),
                    NextStep = L($"请选择已安装的 Rhino 版本,或安装 {selectedText}。", $"Select an installed Rhino version or install {selectedText}."),
                };
            }

            if (string.Equals(activeId, Official, StringComparison.OrdinalIgnoreCase))
            {
                // With no preference, an explicitly chosen Official backend can still land on a
                // non-8 install, for example when only Rhino 7 is detected. SelectRhinoForBackend
                // then falls back to the first version, and the request is refused here.
                if (GetMajorVersion(rhino) != 8)
                {
                    return new RhinoBackendInstallResult
                    {
                        Success = false,
                        BackendId = Official,
                        Message = L("RhinoMCP 2.0(官方)仅支持 Rhino 8(SR29+)。", "RhinoMCP 2.0 targets Rhino 8 (SR29+)."),
                        NextStep = L("请选择 Rhino 8(SR29+)。", "Select Rhino 8 (SR29+) for the RhinoMCP 2.0 backend."),
                    };
                }
                // The SR29 service-release check happens inside InstallOfficialAsync.
                return await InstallOfficialAsync(rhino, cancellationToken).ConfigureAwait(false);
            }

            // Python is resolved before the bridge install, because InstallAllAsync takes it as an
            // argument.
            var python = await ScriptExecutor.EnsurePythonAsync(null, cancellationToken).ConfigureAwait(false);
            var installResult = await RhinoMcpInstaller.InstallAllAsync(rhino, python).ConfigureAwait(false);
            return new RhinoBackendInstallResult
            {
                Success = installResult.Success,
                BackendId = Legacy,
                Message = installResult.Message,
                NextStep = installResult.Success
                    ? L("在 Rhino 命令行粘贴运行:", "Paste & run in the Rhino command line: ") + (BuildLegacyStartCommand(rhino) ?? "RunPythonScript")
                      + L("(每次开 Rhino 都要运行一次);然后回来启用 Rhino。", " (once per Rhino session), then enable Rhino here.")
                    : "",
            };
        }

        /// <summary>The exact command the user must run each Rhino session to
        /// start the legacy bridge. Targets Rhino 7/9; falls back to the generic
        /// RunPythonScript prompt.</summary>
        public static string GetLegacyStartCommand()
        {
            // Any detection error falls back to the bare command below.
            try
            {
                var versions = RhinoMcpInstaller.DetectRhinoVersions();
                // Prefers Rhino 7, then 9, then whatever was detected first. Rhino 8 is used only
                // when it is the first entry and no 7 or 9 exists.
                var rhino = versions.FirstOrDefault(v => GetMajorVersion(v) == 7)
                            ?? versions.FirstOrDefault(v => GetMajorVersion(v) == 9)
                            ?? versions.FirstOrDefault();
                // Null when nothing was detected or the chosen install has no ScriptsDir.
                var cmd = BuildLegacyStartCommand(rhino);
                if (cmd != null) return cmd;
            }
            catch { }
            return "RunPythonScript";
        }

        /// <summary>
        /// The path is wrapped in quotes so spaces in ScriptsDir survive. Example: ScriptsDir
        /// C:\R\scripts gives -_RunPythonScript "C:\R\scripts\rhino_mcp_bridge.py".
        /// </summary>
        private static string BuildLegacyStartCommand(RhinoMcpInstaller.RhinoInfo rhino)
        {
            if (rhino == null || string.IsNullOrWhiteSpace(rhino.ScriptsDir)) return null;
            var path = Path.Combine(rhino.ScriptsDir, "rhino_mcp_bridge.py");
            return "-_RunPythonScript \"" + path + "\"";
        }

        /// <summary>True if the legacy bridge is currently bound to its port
        /// (i.e. the user has run the script this session).</summary>
        public static bool IsLegacyBridgeListening()
        {
            return IsPortListening(RhinoMcpBackends.RhinoPorts.Legacy);
        }

        /// <summary>
        /// Counts only TCP listeners bound to loopback or to the IPv4/IPv6 wildcard address, so a
        /// listener on a specific LAN address is not counted. Any process holding the port counts,
        /// and errors give false.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            try
            {
                var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                return listeners.Any(l => l.Port == port && (IPAddress.IsLoopback(l.Address)
                    || l.Address.Equals(IPAddress.Any) || l.Address.Equals(IPAddress.IPv6Any)));
            }
            catch { return false; }
        }

        /// <summary>
        /// Any id other than Official, including Auto or null, yields the 1.0 preset. Both presets
        /// start disabled, matching what EnsureDefaults enforces.
        /// </summary>
        public static McpServerConfig CreatePreset(string backendId)
        {
            if (NormalizeBackendId(backendId) == Official)
            {
                // Command is empty when the router is not yet on disk. GetActiveServer fills it in
                // once FindOfficialRouterExe finds one.
                return new McpServerConfig
                {
                    Id = Official,
                    Name = "RhinoMCP 2.0",
                    Command = FindOfficialRouterExe() ?? "",
                    Args = new[] { "--default-version", "8", "--startup-timeout", "120" },
                    Enabled = false,
                };
            }

            return new McpServerConfig
            {
                Id = Legacy,
                Name = "RhinoMCP 1.0",
                Command = "python",
                Args = new[] { "-m", "rhino_mcp.server" },
                Enabled = false,
            };
        }

        /// <summary>
        /// Looks next to the running application in Resources\rhino_mcp. Any error or a missing
        /// folder gives null.
        /// </summary>
        private static string FindBundledOfficialYak()
        {
            try
            {
                var appBase = AppDomain.CurrentDomain.BaseDirectory;
                var resourcesDir = Path.Combine(appBase, "Resources", "rhino_mcp");
                if (!Directory.Exists(resourcesDir)) return null;
                // Rhino-MCP-Platform-<ver>.yak sits directly under Resources/rhino_mcp.
                var matches = Directory.GetFiles(resourcesDir, "rhino-mcp-platform-*.yak");
                // If several .yak files match, the first in GetFiles order wins, and that order is
                // not guaranteed to be sorted.
                return matches.Length > 0 ? matches[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Locate rhino-mcp-router.exe under the Rhino 8 packages
        /// directory. Prefers the OS-native RID matching the host architecture
        /// (win-arm64 on ARM, win-x64 otherwise); falls back to any router
        /// sub-dir that ships one. Version folders are scanned in descending
        /// name order.</summary>
        private static string FindOfficialRouterExe()
        {
            // Any IO error during the scan gives null.
            try
            {
                // Always searches the 8.0 folder under OfficialPackageName, not under a name read
                // from the .yak manifest.
                var nameRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "McNeel", "Rhinoceros", "packages", "8.0",
                    OfficialPackageName);
                if (!Directory.Exists(nameRoot)) return null;

                var rid = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                          == System.Runtime.InteropServices.Architecture.Arm64
                    ? "win-arm64"
                    : "win-x64";

                // Folder names are compared as strings, not as versions. Example: "1.9.0" sorts
                // above "1.10.0", because '9' is greater than '1' at the third character, so 1.9.0
                // is searched first.
                foreach (var ver in Directory.GetDirectories(nameRoot)
                             .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var direct = Path.Combine(ver, "router", rid, "rhino-mcp-router.exe");
                    if (File.Exists(direct)) return direct;

                    var routerRoot = Path.Combine(ver, "router");
                    if (Directory.Exists(routerRoot))
                    {
                        // This fallback can return a router built for another architecture, found
                        // anywhere under router.
                        var any = Directory
                            .GetFiles(routerRoot, "rhino-mcp-router.exe", SearchOption.AllDirectories)
                            .FirstOrDefault();
                        if (any != null) return any;
                    }
                }
                return null;
            }
            catch
            {
                // Null makes GetActiveServer keep the stored command, and makes
                // InstallOfficialAsync add a warning to its message.
                return null;
            }
        }

        /// <summary>Extracts the bundled official Rhino-MCP-Platform .yak into
        /// %APPDATA%\McNeel\Rhinoceros\packages\&lt;major&gt;.0\ so Rhino will
        /// auto-load the new backend without the user having to import anything.</summary>
        private static async Task<RhinoBackendInstallResult> InstallOfficialAsync(
            RhinoMcpInstaller.RhinoInfo rhino, CancellationToken cancellationToken)
        {
            // An unknown minor (-1) passes the gate. Example: a binary version of 8.28.x gives
            // minor 28 and is refused with "detected 8.28".
            int minor = GetRhinoMinorVersion(rhino);
            if (minor >= 0 && minor < 29)
            {
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    BackendId = Official,
                    Message = L($"官方 MCP 需要 Rhino 8 SR29+(8.29 或更高),当前检测到 8.{minor}。",
                                $"RhinoMCP 2.0 requires Rhino 8 SR29+ (8.29 or later); detected 8.{minor}."),
                    NextStep = L("请先把 Rhino 8 更新到 SR29 或更高,再安装官方 MCP。",
                                 "Update Rhino 8 to SR29 or later, then install again."),
                };
            }

            string bundledYak = FindBundledOfficialYak();
            if (bundledYak == null)
            {
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    BackendId = Official,
                    Message = L("随包的官方 MCP .yak 未找到(Resources/rhino_mcp)。",
                                "Bundled Official MCP .yak not found under Resources/rhino_mcp."),
                    NextStep = "",
                };
            }

            try
            {
                // The zip work runs on a thread-pool thread. The target major comes from the
                // selected Rhino, and ExtractYakToPackages turns 0 into 8.
                var extractedPath = await Task.Run(() => ExtractYakToPackages(bundledYak, GetMajorVersion(rhino))).ConfigureAwait(false);
                if (extractedPath != null)
                {
                    // A missing router does not fail the install. It only adds a warning to the
                    // message.
                    var routerExe = FindOfficialRouterExe();
                    return new RhinoBackendInstallResult
                    {
                        Success = true,
                        BackendId = Official,
                        Message = L($"官方 MCP 已离线安装(随包 .yak)→ {extractedPath}",
                                    $"Official MCP installed offline from bundled .yak → {extractedPath}")
                                  + (routerExe == null
                                        ? L(" (router.exe 未定位到,启用前请确认安装完整)",
                                            " (router.exe not located; verify the install before enabling)")
                                        : ""),
                        NextStep = L("1) 重启 Rhino;2) 回来点「连接」即可 —— app 会自动在后台起 router 并挂载,显示已连接,全程无需在 Rhino 里敲任何命令。",
                                     "1) Restart Rhino; 2) come back and click \"Connect\" — the app starts the router and attaches in the background and shows connected; no Rhino command needed."),
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and then fall through to the same failure result as a null
                // extraction path.
                System.Diagnostics.Trace.WriteLine("[RhinoMcp] official .yak extract failed: " + ex.Message);
            }

            return new RhinoBackendInstallResult
            {
                Success = false,
                BackendId = Official,
                Message = L("随包官方 MCP .yak 解压失败。", "Failed to extract the bundled Official MCP .yak."),
                NextStep = "",
            };
        }

        /// <summary>
        /// A missing file or an unreadable zip gives (null, null). Once the zip opens, the name
        /// always falls back to OfficialPackageName, but the version can still be null.
        /// </summary>
        private static (string Name, string Version) ReadYakIdentity(string yakPath)
        {
            if (string.IsNullOrEmpty(yakPath) || !File.Exists(yakPath))
                return (null, null);

            try
            {
                using (var zip = System.IO.Compression.ZipFile.OpenRead(yakPath))
                {
                    return ReadYakIdentity(zip, yakPath);
                }
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// This is a line scan, not a YAML parser. The first trimmed line starting with "name:" or
        /// "version:" wins, even if it is indented inside a nested block. Example: `version:
        /// "1.2.3"` gives 1.2.3.
        /// </summary>
        private static (string Name, string Version) ReadYakIdentity(System.IO.Compression.ZipArchive zip, string yakPath)
        {
            string name = null;
            string version = null;

            var manifestEntry = zip.GetEntry("manifest.yml");
            if (manifestEntry != null)
            {
                using (var reader = new StreamReader(manifestEntry.Open()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var trimmed = line.Trim();
                        if (name == null && trimmed.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
                            name = CleanYamlScalar(trimmed.Substring("name:".Length));
                        else if (version == null && trimmed.StartsWith("version:", StringComparison.OrdinalIgnoreCase))
                            version = CleanYamlScalar(trimmed.Substring("version:".Length));
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(name))
                name = OfficialPackageName;
            // Falls back to the version embedded in the .yak file name.
            if (string.IsNullOrWhiteSpace(version))
                version = ParseYakVersionFromFileName(yakPath);
            return (name, version);
        }

        /// <summary>
        /// Removes one pair of matching outer quotes only. A mismatched pair, such as 'abc", is
        /// returned unchanged apart from trimming.
        /// </summary>
        private static string CleanYamlScalar(string value)
        {
            var s = (value ?? "").Trim();
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') || (s[0] == '\'' && s[s.Length - 1] == '\'')))
                return s.Substring(1, s.Length - 2).Trim();
            return s;
        }

        /// <summary>
        /// Splits the file name without its extension on '-' and returns the first piece
        /// Version.TryParse accepts. Example: rhino-mcp-platform-1.2.3.yak gives "1.2.3". A bare
        /// "1" is rejected, because Version needs at least two components.
        /// </summary>
        private static string ParseYakVersionFromFileName(string yakPath)
        {
            var stem = Path.GetFileNameWithoutExtension(yakPath) ?? "";
            foreach (var part in stem.Split('-'))
            {
                if (Version.TryParse(part, out _))
                    return part;
            }
            return null;
        }

        /// <summary>Extracts a .yak (zip) into the per-user McNeel package
        /// directory, under a sub-folder named after the package version, so
        /// Rhino can load the bundled plugin.</summary>
        private static string ExtractYakToPackages(string yakPath, int major)
        {
            if (string.IsNullOrEmpty(yakPath) || !File.Exists(yakPath))
                return null;
            // An undetected major, which GetMajorVersion reports as 0, is treated as Rhino 8.
            if (major <= 0) major = 8;

            string packageName;
            string version;
            string nameRoot;
            string versionDir;
            string directoryPrefix;
            using (var zip = System.IO.Compression.ZipFile.OpenRead(yakPath))
            {
                var identity = ReadYakIdentity(zip, yakPath);
                packageName = identity.Name;
                version = identity.Version;
                // Extraction needs both name and version, because the version becomes the target
                // subfolder.
                if (string.IsNullOrWhiteSpace(packageName) || string.IsNullOrWhiteSpace(version))
                    return null;

                nameRoot = GetPackageNameRoot(packageName, major);
                versionDir = Path.Combine(nameRoot, version);
                // An existing version folder with a .rhp is not re-extracted. Only the marker is
                // refreshed.
                if (HasRhpUnderDirectory(versionDir))
                {
                    WriteYakInstalledMarker(nameRoot, version);
                    return versionDir;
                }
                Directory.CreateDirectory(versionDir);
                // The trailing separator makes the prefix test below match only paths inside
                // versionDir, and not a sibling folder such as "1.2.30" when the version is
                // "1.2.3".
                directoryPrefix = Path.GetFullPath(versionDir) + Path.DirectorySeparatorChar;

                foreach (var entry in zip.Entries)
                {
                    // Directory entries have an empty Name and are skipped. Their folders are
                    // created as the files inside them are written.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    var target = Path.GetFullPath(Path.Combine(versionDir, relative));
                    // Entries whose resolved path lands outside versionDir, for example through
                    // "..", are skipped.
                    if (!target.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    try
                    {
                        entry.ExtractToFile(target, overwrite: true);
                    }
                    catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                                               && File.Exists(target))
                    {
                        System.Diagnostics.Trace.WriteLine("[RhinoMcp] skip locked existing file: " + target);
                    }
                }
            }

            // Success requires at least one .rhp in the version folder. Otherwise the call returns
            // null, and any files already extracted stay on disk.
            if (!HasRhpUnderDirectory(versionDir))
                return null;

            WriteYakInstalledMarker(nameRoot, version);
            return versionDir;
        }

        /// <summary>Best-effort marker that records the installed package version
        /// under the McNeel packages folder.</summary>
        private static void WriteYakInstalledMarker(string nameRoot, string version)
        {
            try
            {
                Directory.CreateDirectory(nameRoot);
                // Writes the version followed by a newline to manifest.txt in the package name
                // folder. Errors are only logged.
                File.WriteAllText(Path.Combine(nameRoot, "manifest.txt"), version + "\n");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[RhinoMcp] write manifest.txt marker failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the preset if its id is missing. Otherwise it fills in only the blank fields, so
        /// the user's command, args, env values and custom name are kept.
        /// </summary>
        private static void EnsurePreset(AgentConfig config, McpServerConfig preset)
        {
            var existing = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                config.McpServers.Add(preset);
                return;
            }

            // An Official entry still running the old uvx command has its command, args and env
            // replaced outright, not merged.
            if (string.Equals(preset.Id, Official, StringComparison.OrdinalIgnoreCase) && IsRetiredUvxRunner(existing))
            {
                existing.Command = preset.Command;
                existing.Args = preset.Args;
                existing.Env = preset.Env == null
                    ? null
                    : new Dictionary<string, string>(preset.Env, StringComparer.OrdinalIgnoreCase);
            }

            if (string.IsNullOrWhiteSpace(existing.Command))
                existing.Command = preset.Command;
            if (existing.Args == null || existing.Args.Length == 0)
                existing.Args = preset.Args;
            if (existing.Env == null && preset.Env != null)
                existing.Env = new Dictionary<string, string>(preset.Env, StringComparer.OrdinalIgnoreCase);
            else if (existing.Env != null && preset.Env != null)
            {
                // Adds only the keys the existing env lacks, so values the user set are never
                // overwritten.
                foreach (var kv in preset.Env)
                {
                    if (!existing.Env.ContainsKey(kv.Key))
                        existing.Env[kv.Key] = kv.Value;
                }
            }
            // A blank name, a name starting with "Rhino MCP (", or an Official entry named
            // "GrasshopperMCP" is renamed to the preset name.
            if (string.IsNullOrWhiteSpace(existing.Name))
                existing.Name = preset.Name;
            else if (existing.Name.StartsWith("Rhino MCP (", StringComparison.OrdinalIgnoreCase)
                     || (string.Equals(preset.Id, Official, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(existing.Name, "GrasshopperMCP", StringComparison.OrdinalIgnoreCase)))
                existing.Name = preset.Name;
        }

        /// <summary>
        /// Unlike EnsurePreset, this overwrites command, args, env and Enabled on an existing
        /// entry. The name changes only when the migrated entry has one.
        /// </summary>
        private static void UpsertMigratedServer(AgentConfig config, McpServerConfig migrated)
        {
            if (config == null || migrated == null) return;

            var existing = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, migrated.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                config.McpServers.Add(migrated);
                return;
            }

            existing.Name = string.IsNullOrWhiteSpace(migrated.Name) ? existing.Name : migrated.Name;
            existing.Command = migrated.Command;
            existing.Args = migrated.Args;
            existing.Env = migrated.Env == null
                ? null
                : new Dictionary<string, string>(migrated.Env, StringComparer.OrdinalIgnoreCase);
            existing.Enabled = migrated.Enabled;
        }

        private static string InferBackendId(McpServerConfig server)
        {
            if (IsRetiredUvxRunner(server))
                return Official;
            return Legacy;
        }

        private static bool IsRetiredUvxRunner(McpServerConfig server)
        {
            var command = server?.Command ?? "";
            var args = server?.Args == null ? "" : string.Join(" ", server.Args);
            return command.Equals("uvx", StringComparison.OrdinalIgnoreCase)
                   && args.IndexOf("rhinomcp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Copies the Args array and the Env dictionary so the clone shares no collections with the
        /// stored entry. Null Args becomes an empty array, and Env is rebuilt with a
        /// case-insensitive key comparer.
        /// </summary>
        private static McpServerConfig CloneServer(McpServerConfig source)
        {
            if (source == null) return null;
            return new McpServerConfig
            {
                Id = source.Id,
                Name = source.Name,
                Command = source.Command,
                Args = source.Args == null ? new string[0] : source.Args.ToArray(),
                Env = source.Env == null ? null : new Dictionary<string, string>(source.Env, StringComparer.OrdinalIgnoreCase),
                Enabled = source.Enabled,
            };
        }

        /// <summary>
        /// A preferred major overrides the backend choice and has no fallback, so it returns null
        /// when that major is missing. Without a preference, Official takes Rhino 8 and Legacy
        /// takes 7 then 9; otherwise both, like any other id, take the first detected install.
        /// </summary>
        private static RhinoMcpInstaller.RhinoInfo SelectRhinoForBackend(List<RhinoMcpInstaller.RhinoInfo> versions, string backendId, int preferredMajor)
        {
            if (versions == null || versions.Count == 0) return null;

            if (preferredMajor > 0)
                return versions.FirstOrDefault(v => GetMajorVersion(v) == preferredMajor);

            if (string.Equals(backendId, Official, StringComparison.OrdinalIgnoreCase))
                return versions.FirstOrDefault(v => GetMajorVersion(v) == 8) ?? versions[0];

            if (string.Equals(backendId, Legacy, StringComparison.OrdinalIgnoreCase))
                return versions.FirstOrDefault(v => GetMajorVersion(v) == 7)
                       ?? versions.FirstOrDefault(v => GetMajorVersion(v) == 9)
                       ?? versions[0];

            return versions[0];
        }

        /// <summary>
        /// Parses the leading digits only. "8.0" gives 8. A null or blank Version, a non-digit
        /// start, or digits too long for int all give 0.
        /// </summary>
        private static int GetMajorVersion(RhinoMcpInstaller.RhinoInfo info)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.Version)) return 0;
            int.TryParse(new string(info.Version.TakeWhile(char.IsDigit).ToArray()), out int major);
            return major;
        }

        /// <summary>The installed Rhino build's *minor* (service-release) version,
        /// e.g. 28 for "8.28…". Used to gate RhinoMCP 2.0, which needs SR29+.
        /// Reads the Rhino binary's own file version info. Returns -1 if unknown.</summary>
        private static int GetRhinoMinorVersion(RhinoMcpInstaller.RhinoInfo info)
        {
            // Any failure, such as access denied or unreadable version info, gives -1, which the
            // SR29 gate treats as capable.
            try
            {
                // The minor is read from the binary's own FileVersion ("8.28.x.x"), not from info.Version.
                string exe = null;
                // Prefers System\Rhino.exe under InstallPath, then Rhino.exe at its root.
                if (!string.IsNullOrWhiteSpace(info?.InstallPath))
                {
                    var systemExe = System.IO.Path.Combine(info.InstallPath, "System", "Rhino.exe");
                    var rootExe = System.IO.Path.Combine(info.InstallPath, "Rhino.exe");
                    exe = System.IO.File.Exists(systemExe) ? systemExe
                        : System.IO.File.Exists(rootExe) ? rootExe : null;
                }
                if (exe == null)
                {
                    // With no usable InstallPath, guesses Program Files\Rhino
                    // <major>\System\Rhino.exe from the major version.
                    int major = GetMajorVersion(info);
                    if (major > 0)
                    {
                        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        if (!string.IsNullOrWhiteSpace(pf))
                        {
                            var cand = System.IO.Path.Combine(pf, "Rhino " + major, "System", "Rhino.exe");
                            if (System.IO.File.Exists(cand)) exe = cand;
                        }
                    }
                }
                if (exe == null) return -1;
                var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                return ver.FileMinorPart; // e.g. 8.29.26265.10001 → 29
            }
            catch
            {
                return -1;
            }
        }
    }
}
