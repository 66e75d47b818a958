/*
 * Keeps registered skills in order, with a case-insensitive table of enabled flags. It drives the
 * skills through config load and save, connection setup, tool registration, prompt text and
 * shutdown. A skill counts as enabled unless the table says otherwise, and LoadConfig may fill the
 * table before or after Register. Every pass skips disabled skills. The registration and prompt
 * passes also skip skills that need a connection but are not ready, so those contribute tools only
 * once IsReady is true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    public class SkillManager : IDisposable
    {
        /// <summary>
        /// Registration order decides initialization order, which backend wins in
        /// RegisterEnabledTools, and which skill answers GetToolDisplayName first. Duplicates are
        /// not rejected.
        /// </summary>
        private readonly List<ISkill> _allSkills = new List<ISkill>();
        private readonly Dictionary<string, bool> _enabledState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 本地工具 schema 缓存是否已有内容。
        /// </summary>
        public bool HasRegisteredTools => LocalToolSchemaCache.IsPopulated;

        /// <summary>
        /// Keeps an existing flag, so a value loaded by LoadConfig before registration is not reset
        /// to enabled.
        /// </summary>
        public void Register(ISkill skill)
        {
            if (skill == null) return;
            _allSkills.Add(skill);
            if (!_enabledState.ContainsKey(skill.SkillId))
            {
                _enabledState[skill.SkillId] = true;
            }
        }

        /// <summary>
        /// Entries with an empty id are ignored, and a later entry for the same id overwrites an
        /// earlier one. Ids with no registered skill stay in the table.
        /// </summary>
        public void LoadConfig(List<SkillConfig> configs)
        {
            if (configs == null) return;
            foreach (var cfg in configs)
            {
                if (!string.IsNullOrEmpty(cfg.SkillId))
                    _enabledState[cfg.SkillId] = cfg.Enabled;
            }
        }

        /// <summary>
        /// Writes one entry per registered skill, so table entries for unregistered ids are left
        /// out of the saved config.
        /// </summary>
        public List<SkillConfig> SaveConfig()
        {
            var list = new List<SkillConfig>();
            foreach (var skill in _allSkills)
            {
                list.Add(new SkillConfig
                {
                    SkillId = skill.SkillId,
                    Enabled = IsEnabled(skill.SkillId)
                });
            }
            return list;
        }

        public bool IsEnabled(string skillId)
        {
            // Unknown ids count as enabled.
            return _enabledState.TryGetValue(skillId, out var enabled) ? enabled : true;
        }

        public void SetEnabled(string skillId, bool enabled)
        {
            _enabledState[skillId] = enabled;
        }

        /// <summary>
        /// 外部开关的通知入口，只更新启用状态表。
        /// </summary>
        public void SyncEnabledFromExternal(string skillId, bool enabled)
        {
            // Unlike SetEnabled, this ignores a null or empty id instead of storing it.
            if (string.IsNullOrEmpty(skillId)) return;
            _enabledState[skillId] = enabled;
        }

        /// <summary>
        /// 重置所有 MCP Skill 的连接失败状态。
        /// </summary>
        public void ResetFailedConnections()
        {
            foreach (var skill in _allSkills)
            {
                // Only McpSkill instances have a failure state to reset; other skills are left
                // alone.
                if (skill is Skills.McpSkill mcpSkill)
                {
                    mcpSkill.ResetFailure();
                }
            }
        }

        public List<ISkill> GetAllSkills()
        {
            return new List<ISkill>(_allSkills);
        }

        public List<ISkill> GetEnabledSkills()
        {
            var list = new List<ISkill>();
            foreach (var s in _allSkills)
            {
                if (IsEnabled(s.SkillId)) list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Runs skills one at a time in registration order. A failure or timeout in one is recorded
        /// in the messages, and the loop goes on.
        /// </summary>
        public async Task<List<string>> InitializeEnabledSkillsAsync(System.Threading.CancellationToken ct)
        {
            var messages = new List<string>();
            foreach (var skill in _allSkills)
            {
                if (!IsEnabled(skill.SkillId)) continue;
                await InitializeOneSkillAsync(skill, messages, ct).ConfigureAwait(false);
            }
            return messages;
        }

        /// <summary>
        /// Initializes the first registered skill whose id matches, ignoring case. Returns an empty
        /// list when the id is blank, unknown or disabled.
        /// </summary>
        public async Task<List<string>> InitializeSkillAsync(string skillId, System.Threading.CancellationToken ct)
        {
            var messages = new List<string>();
            if (string.IsNullOrWhiteSpace(skillId)) return messages;

            foreach (var skill in _allSkills)
            {
                if (!string.Equals(skill.SkillId, skillId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsEnabled(skill.SkillId)) return messages;
                await InitializeOneSkillAsync(skill, messages, ct).ConfigureAwait(false);
                return messages;
            }
            return messages;
        }

        private static async Task InitializeOneSkillAsync(ISkill skill, List<string> messages, System.Threading.CancellationToken ct)
        {
            // For example, sketchup gets 60000 ms, so a timeout message reads (60s) after integer
            // division.
            var connectionTimeoutMs = GetConnectionInitTimeoutMs(skill);

            try
            {
                string msg;
                if (skill.RequiresConnection)
                {
                    // The linked source cancels on either the caller's token or the per-skill
                    // timer, and is disposed after the await.
                    using (var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        linkedCts.CancelAfter(connectionTimeoutMs);
                        msg = await skill.InitializeAsync(linkedCts.Token).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(msg))
                            messages.Add($"[{skill.DisplayName}] {msg}");
                    }
                }
                else
                {
                    msg = await skill.InitializeAsync(ct).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(msg))
                        messages.Add($"[{skill.DisplayName}] {msg}");
                }
            }
            catch (System.OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached on any cancellation while the caller's token is not cancelled, which is
                // reported as a timeout. The filter does not look at which branch threw.
                var timeoutMsg = $"[{skill.DisplayName}] 连接超时 ({connectionTimeoutMs / 1000}s)";
                messages.Add(timeoutMsg);
                System.Diagnostics.Trace.WriteLine($"[SkillManager] {timeoutMsg}");
            }
            catch (Exception ex)
            {
                // Other exceptions land here, including cancellation of the caller's own token,
                // which is reported as an initialization failure.
                var errMsg = $"[{skill.DisplayName}] 初始化失败: {ex.Message}";
                messages.Add(errMsg);
                System.Diagnostics.Trace.WriteLine($"[SkillManager] {errMsg}");
            }
        }

        /// <summary>
        /// Timeout by skill id, ignoring case: 90000 ms for blender, 60000 ms for sketchup, and
        /// 30000 ms for any other or null skill.
        /// </summary>
        private static int GetConnectionInitTimeoutMs(ISkill skill)
        {
            if (skill != null && string.Equals(skill.SkillId, "blender", StringComparison.OrdinalIgnoreCase))
                return 90000;
            if (skill != null && string.Equals(skill.SkillId, "sketchup", StringComparison.OrdinalIgnoreCase))
                return 60000;
            return 30000;
        }

        public void RegisterEnabledTools(ToolRouter router)
        {
            // Only the first enabled, ready skill that RhinoMcpBackends.IsRhinoBackendId
            // recognizes may register tools. Later matching skills are skipped with a trace line.
            var rhinoBackendRegistered = false;
            foreach (var skill in _allSkills)
            {
                if (!IsEnabled(skill.SkillId)) continue;
                if (skill.RequiresConnection && !skill.IsReady) continue;

                if (RhinoMcpBackends.IsRhinoBackendId(skill.SkillId))
                {
                    if (rhinoBackendRegistered)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            $"[SkillManager] skip Rhino backend '{skill.SkillId}': another Rhino backend already registered (防串台)");
                        continue;
                    }

                    // Set before RegisterTools runs, so a backend whose registration throws still
                    // blocks the later ones.
                    rhinoBackendRegistered = true;
                }

                // An exception from one skill is traced, and the next skill is still registered.
                try
                {
                    skill.RegisterTools(router);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[SkillManager] RegisterTools failed for '{skill.SkillId}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Uses the same filters as RegisterEnabledTools but without the one-backend limit. Each
        /// qualifying skill adds a blank line, a [DisplayName] header and one "- name: description"
        /// line per tool. The result is empty when nothing qualifies.
        /// </summary>
        public string BuildSkillsPromptSection()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var skill in _allSkills)
            {
                if (!IsEnabled(skill.SkillId)) continue;
                if (skill.RequiresConnection && !skill.IsReady) continue;

                var tools = skill.GetToolDescriptions();
                if (tools == null || tools.Count == 0) continue;

                sb.AppendLine();
                sb.AppendLine($"[{skill.DisplayName}]");
                foreach (var tool in tools)
                {
                    sb.AppendLine($"- {tool.Name}: {tool.Description}");
                }
            }
            return sb.ToString();
        }

        public string GetToolDisplayName(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return toolName;
            foreach (var skill in _allSkills)
            {
                var display = skill.GetToolDisplayName(toolName);
                // The first skill to return a non-empty name that differs from the input wins;
                // otherwise the raw name comes back.
                if (!string.IsNullOrEmpty(display) && display != toolName)
                    return display;
            }
            return toolName;
        }

        /// <summary>
        /// Shuts down every skill and traces failures so one skill cannot stop the rest, then
        /// empties both collections. Afterwards IsEnabled reports true for any id.
        /// </summary>
        public void Dispose()
        {
            foreach (var skill in _allSkills)
            {
                try { skill.Shutdown(); }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[SkillManager] Shutdown error for '{skill.SkillId}': {ex.Message}");
                }
            }
            _allSkills.Clear();
            _enabledState.Clear();
        }
    }
}
