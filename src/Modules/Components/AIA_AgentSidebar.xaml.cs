/*
 * Code-behind for an agent sidebar with a History tab and a Settings tab. The settings side reads
 * provider, tool-server and skill settings from the agent config and writes toggle changes back to
 * it. It also keeps three desktop-app connection rows (Blender, SketchUp, Rhino) up to date. A
 * 2.5-second dispatcher timer redraws those rows while the control is visible and not paused, and
 * a background probe fills the tri-state install fields that the row painters read. The row
 * painters start throttled auto-reconnects, with exponential backoff and in-flight flags so
 * attempts never overlap. Connect and Install buttons run the manual flows and write the
 * single-app selection into the config; doInit must supply the agent first, or most methods do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AIDesktopTools.Agent;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;

namespace AIDesktopTools.Modules.Components
{
    public partial class AIA_AgentSidebar : UserControl
    {
        /// <summary>
        /// Base gap between automatic reconnect attempts. ApplyFailureBackoff doubles it for each
        /// consecutive failure and caps it at DccAutoReconnectMaxInterval, so the waits run 45 s,
        /// 90 s, then 120 s from the second failure on.
        /// </summary>
        private static readonly TimeSpan BlenderAutoReconnectInterval = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan SketchUpAutoReconnectInterval = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Base gap between SketchUp health probes. With SketchUpHealthCheckMaxInterval as the cap,
        /// the backoff runs 10 s, 20 s, then 30 s after two or more failed probes.
        /// </summary>
        private static readonly TimeSpan SketchUpHealthCheckInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Legacy Rhino reconnects start after 3 s and back off to 6, 12, 24 and then 48 s. The
        /// shift is capped at 4, so 3 × 16 = 48 s is the longest wait the backoff can produce with
        /// this base.
        /// </summary>
        private static readonly TimeSpan RhinoLegacyAutoReconnectInterval = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan DccAutoReconnectMaxInterval = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan RhinoLegacyAutoReconnectMaxInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan SketchUpHealthCheckMaxInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Any single row update, or a whole poll, slower than this is written to the trace
        /// listener.
        /// </summary>
        private static readonly TimeSpan StatusRowSlowLogThreshold = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Only the first doInit call shows the Settings tab and schedules the initial settings
        /// load; later calls take the language-change branch instead.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// _settingsLoaded is set at the end of LoadSettingsFromConfig. _settingsLoadScheduled
        /// blocks a second idle load from being queued while one is pending.
        /// </summary>
        bool _settingsLoaded;
        bool _settingsLoadScheduled;
        bool _historyInitialized;
        /// <summary>
        /// Holds the UI language in effect when the settings were last loaded; doInit compares it
        /// with the current language to decide whether the localized texts need a reload.
        /// </summary>
        string _settingsLanguage = "";
        AIAgentAssist agentAssist;
        /// <summary>
        /// These install and runtime fields are tri-state: null means the background probe has not
        /// finished yet. The row painters test "== false" for the warning states, so an unknown
        /// state is not shown as "not installed", while the auto-reconnect guards require "==
        /// true".
        /// </summary>
        private bool? _rhinoBackendInstalled;
        private bool? _rhinoBackendCurrent;
        private bool? _blenderAddonInstalled;
        private bool? _blenderAddonCurrent;
        private bool? _blenderUvxAvailable;
        private bool? _sketchUpAddonInstalled;
        private bool? _sketchUpAddonCurrent;
        private DispatcherTimer? _rhinoStatusTimer;
        /// <summary>
        /// While this is set, timer ticks, scheduled refreshes and SketchUp health probes all
        /// return without doing anything.
        /// </summary>
        private bool _statusPollingPaused;
        private bool _statusRefreshScheduled;
        /// <summary>
        /// Each in-flight flag is raised on the UI thread before background work starts and cleared
        /// when that work finishes, so the same probe or reconnect is never run twice at once.
        /// </summary>
        private bool _toolInstallStatusRefreshInFlight;
        private bool _blenderReconnectInFlight;
        private bool _sketchUpReconnectInFlight;
        private bool _rhinoLegacyReconnectInFlight;
        private bool _rhinoManualConnectInFlight;
        private bool _sketchUpHealthCheckInFlight;
        /// <summary>
        /// Result of the last SketchUp health probe or compatibility check; it stays null until the
        /// first one completes, and IsSketchUpSkillReady treats null as not responsive.
        /// </summary>
        private bool? _sketchUpServerResponsive;
        /// <summary>
        /// Time of the last successful manual connect to the official Rhino backend. For ten
        /// minutes afterwards the row shows the attached state while Rhino is running, even if the
        /// skill does not report ready.
        /// </summary>
        private DateTime _mcpAttachOkUtc = DateTime.MinValue;
        /// <summary>
        /// Attempt timestamps start at DateTime.MinValue, so the first auto-reconnect or health
        /// probe is always due at once.
        /// </summary>
        private DateTime _lastBlenderReconnectAttemptUtc = DateTime.MinValue;
        private DateTime _lastSketchUpReconnectAttemptUtc = DateTime.MinValue;
        private DateTime _lastSketchUpHealthCheckUtc = DateTime.MinValue;
        private DateTime _lastRhinoLegacyReconnectAttemptUtc = DateTime.MinValue;
        /// <summary>
        /// Consecutive failure counters that feed ApplyFailureBackoff. They are capped at 6 and
        /// reset to 0 when the matching row is seen connected or when its probe succeeds.
        /// </summary>
        private int _blenderReconnectFailureCount;
        private int _sketchUpReconnectFailureCount;
        private int _sketchUpHealthCheckFailureCount;
        private int _rhinoLegacyReconnectFailureCount;
        /// <summary>
        /// Maps a skill id, ignoring case, to the suffix of its localized resource keys. For
        /// example "modeling_3d" looks up "AgentSidebar_Skill_Modeling3D" for the name and
        /// "AgentSidebar_Skill_Modeling3DDesc" for the description; ids that are not listed keep
        /// the skill's own text.
        /// </summary>
        private static readonly Dictionary<string, string> SkillKeyMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "image_processing", "ImageProcessing" },
            { "design_render", "DesignRender" },
            { "modeling_3d", "Modeling3D" },
            { "docx", "Docx" },
            { "xlsx", "Xlsx" },
            { "pptx", "Pptx" },
            { "pdf", "Pdf" },
            { "web_search", "WebSearch" },
            { "advanced_image", "AdvancedImage" },
            { "cloud_tools", "CloudTools" },
            { "dynamic_local", "DynamicLocal" }
        };
        public AIA_AgentSidebar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null agent is ignored and any earlier agent is kept. The method is safe to call
        /// repeatedly: the status timer is created once, the first call schedules an idle settings
        /// load, and later calls reload only when settings were loaded under a different UI
        /// language.
        /// </summary>
        public void doInit(AIAgentAssist agentAssist)
        {
            if (agentAssist == null) return;
            this.agentAssist = agentAssist;

            HideLlmModeSection();
            EnsureRhinoStatusPoll();

            if (isFirstInit)
            {
                isFirstInit = false;
                ApplyTabState(false);
                ScheduleSettingsLoad();
            }
            else if (_settingsLoaded &&
                     !string.Equals(_settingsLanguage, LanguageManager.CurrentLanguage, StringComparison.Ordinal))
            {
                // The loaded flag has to be cleared first, because ScheduleSettingsLoad returns
                // early while it is still set.
                _settingsLoaded = false;
                ScheduleSettingsLoad();
            }
        }

        /// <summary>
        /// Folds repeated requests into one ContextIdle dispatch, so the load runs after layout and
        /// input have settled. Inside the callback the loaded flag is checked again, because
        /// ShowSettingsTab or the Loaded handler may have loaded the settings synchronously in the
        /// meantime.
        /// </summary>
        private void ScheduleSettingsLoad()
        {
            if (_settingsLoaded || _settingsLoadScheduled) return;

            _settingsLoadScheduled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                _settingsLoadScheduled = false;
                if (!_settingsLoaded) LoadSettingsFromConfig();
            }));
        }

        /// <summary>
        /// Creates the poll timer once per control instance. Each tick repaints all three
        /// connection rows unless polling is paused or the control is hidden.
        /// </summary>
        private void EnsureRhinoStatusPoll()
        {
            if (_rhinoStatusTimer != null) return;
            _rhinoStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.5)
            };
            _rhinoStatusTimer.Tick += (s, e) =>
            {
                if (_statusPollingPaused || !IsVisible) return;
                RefreshMcpStatusRows();
            };
            _rhinoStatusTimer.Start();
        }

        /// <summary>
        /// Setting the same value again does nothing. Unpausing while visible queues an idle
        /// refresh at once instead of waiting up to 2.5 s for the next tick.
        /// </summary>
        public void SetStatusPollingPaused(bool paused)
        {
            if (_statusPollingPaused == paused) return;
            _statusPollingPaused = paused;
            if (!paused && IsVisible)
                ScheduleToolStatusRefresh();
        }

        /// <summary>
        /// Repaints the rows in a fixed order: Blender, SketchUp, Rhino. Each row runs inside
        /// UpdateMcpStatusRow, so one failing row does not stop the others; the outer catch only
        /// guards the timing and trace code around them.
        /// </summary>
        private void RefreshMcpStatusRows()
        {
            try
            {
                var swTotal = System.Diagnostics.Stopwatch.StartNew();
                UpdateMcpStatusRow("Blender", UpdateBlenderMcpStatusRow);
                UpdateMcpStatusRow("SketchUp", UpdateSketchUpMcpStatusRow);
                UpdateMcpStatusRow("Rhino", UpdateRhinoMcpStatusRow);
                swTotal.Stop();
                if (swTotal.Elapsed > StatusRowSlowLogThreshold)
                    System.Diagnostics.Trace.WriteLine($"[MCP Status Poll] total took {swTotal.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[MCP Status Poll] failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs one row painter, traces any exception under the given name, and in the finally
        /// block traces the elapsed time if it passed the slow-log threshold.
        /// </summary>
        private void UpdateMcpStatusRow(string name, Action update)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                update();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[MCP Status Poll] {name} row failed: {ex.Message}");
            }
            finally
            {
                sw.Stop();
                if (sw.Elapsed > StatusRowSlowLogThreshold)
                    System.Diagnostics.Trace.WriteLine($"[MCP Status Poll] {name} row took {sw.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// Doubles the base interval once per failure, with the doubling capped at four steps, then
        /// clamps the result to the maximum. For example, base 45 s and max 120 s give 90 s for one
        /// failure and 120 s for two (180 s clamped); zero or negative counts return the base
        /// unchanged.
        /// </summary>
        private static TimeSpan ApplyFailureBackoff(TimeSpan baseInterval, TimeSpan maxInterval, int failureCount)
        {
            if (failureCount <= 0)
                return baseInterval;
            int shift = Math.Min(failureCount, 4);
            double seconds = baseInterval.TotalSeconds * (1 << shift);
            if (seconds > maxInterval.TotalSeconds)
                seconds = maxInterval.TotalSeconds;
            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Caps the counter at 6. Since the backoff stops doubling after 4, counts from 4 to 6
        /// produce the same interval.
        /// </summary>
        private static int IncrementFailureCount(int failureCount)
        {
            return Math.Min(failureCount + 1, 6);
        }

        #region Initialize

        /// <summary>
        /// Collapses the section and sets its width and height to zero; the null checks let it run
        /// even when some named elements are not present. It is called from several places so the
        /// section stays hidden whatever else runs.
        /// </summary>
        private void HideLlmModeSection()
        {
            if (G_LlmModeSection != null)
            {
                G_LlmModeSection.Visibility = Visibility.Collapsed;
                G_LlmModeSection.Width = 0;
                G_LlmModeSection.Height = 0;
            }
            if (B_LlmModeContent != null)
                B_LlmModeContent.Visibility = Visibility.Collapsed;
            if (SP_CustomProvider != null)
                SP_CustomProvider.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Loads provider, tool servers and skills in that order, then records the current language
        /// and marks the settings as loaded. Without an agent it returns before the loaded flag is
        /// set, so a later call can still load.
        /// </summary>
        private void LoadSettingsFromConfig()
        {
            if (agentAssist == null) return;

            LoadProviderToUI();
            LoadToolServersToUI();
            LoadSkillsToUI();
            _settingsLanguage = LanguageManager.CurrentLanguage ?? "";
            _settingsLoaded = true;
        }

        /// <summary>
        /// Reloads the sidebar controls from the current agent config.
        /// </summary>
        public void ReloadSettingsFromConfig()
        {
            LoadSettingsFromConfig();
        }

        private void Btn_Tutorial_Click(object sender, RoutedEventArgs e)
        {
            // Chooses the tutorial page by an exact match on the current language code; every
            // other language gets the second address.
            string url = LanguageManager.CurrentLanguage == "zh-CN"
                ? "https://obnorex.example/zh/ai-courses"
                : "https://obnorex.example/ai-courses";
            ProcessUtils.OpenBrowser(url);
        }


        #endregion

        #region LLM Mode

        /// <summary>
        /// Forces the in-memory config to the cloud provider; nothing is saved here. The provider
        /// list is built from the presets minus the cloud entry, and a saved entry with the same id
        /// (ignoring case) replaces its preset so that stored keys and models appear.
        /// </summary>
        private void LoadProviderToUI()
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;

            // Only the cloud provider is used; reset any saved custom selection.
            config.UseCustomProvider = false;
            config.ActiveProviderId = "cloud";

            // isLoadingProvider makes CB_Provider_SelectionChanged return early while the list and
            // selection are set in code, so preset values are not copied into previousProvider.
            isLoadingProvider = true;
            try
            {
                // Custom provider presets; the cloud provider stays out of this list.
                var allProviders = new List<AgentProviderConfig>();
                foreach (var preset in LlmPresets.GetPresets())
                {
                    if (preset.ProviderId == "cloud") continue;
                    AgentProviderConfig savedEntry = null;
                    if (config.Providers != null)
                    {
                        foreach (var saved in config.Providers)
                        {
                            if (string.Equals(saved.ProviderId, preset.ProviderId, StringComparison.OrdinalIgnoreCase))
                            {
                                savedEntry = saved;
                                break;
                            }
                        }
                    }
                    // A saved entry takes the place of its preset; otherwise the preset object
                    // itself goes into the list, and later edits write into that preset object.
                    allProviders.Add(savedEntry ?? preset);
                }

                CB_Provider.ItemsSource = allProviders;
                RB_Cloud.IsChecked = true;
                RB_Custom.IsChecked = false;
                SP_CustomProvider.Visibility = Visibility.Collapsed;

                // activeId was just set to "cloud" and cloud presets are skipped, so the search
                // finds no match and idx stays 0, which selects the first custom preset.
                string activeId = config.ActiveProviderId ?? "";
                int idx = 0;
                for (int i = 0; i < allProviders.Count; i++)
                {
                    if (string.Equals(allProviders[i].ProviderId, activeId, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }
                CB_Provider.SelectedIndex = idx;
                // Remembers the shown provider so the next selection change can write the edited
                // fields back into it.
                previousProvider = CB_Provider.SelectedItem as AgentProviderConfig;
            }
            finally
            {
                isLoadingProvider = false;
            }

            // Runs after the loading flag is cleared, because filling the model box does not go
            // through the provider selection handler.
            PopulateProviderFields();

            // Keep the LLM mode section hidden.
            HideLlmModeSection();
        }

        /// <summary>
        /// Collapses the custom-provider panel whenever the cloud option is chosen.
        /// </summary>
        private void RB_Cloud_Checked(object sender, RoutedEventArgs e)
        {
            if (SP_CustomProvider != null) SP_CustomProvider.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Choosing the custom option immediately re-checks the cloud option and keeps the custom
        /// panel collapsed, so the UI cannot leave cloud mode.
        /// </summary>
        private void RB_Custom_Checked(object sender, RoutedEventArgs e)
        {
            if (SP_CustomProvider != null) SP_CustomProvider.Visibility = Visibility.Collapsed;
            if (RB_Cloud != null) RB_Cloud.IsChecked = true;
        }

        private bool isLoadingProvider = false;
        private AgentProviderConfig previousProvider;

        /// <summary>
        /// Before switching, copies the API key, model text and (for custom_openai only) base URL
        /// from the fields into the outgoing provider object. Then it shows the newly selected
        /// provider's values and tracks that provider.
        /// </summary>
        private void CB_Provider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLoadingProvider) return;

            // Save current fields to previous provider before switching
            if (previousProvider != null && PB_ApiKey != null)
            {
                previousProvider.ApiKey = PB_ApiKey.Password ?? "";
                previousProvider.Model = CB_Model.Text ?? "";
                if (previousProvider.ProviderId == "custom_openai" && TB_BaseUrl != null)
                    previousProvider.BaseUrl = TB_BaseUrl.Text ?? "";
            }

            PopulateProviderFields();

            // Update tracking
            previousProvider = CB_Provider.SelectedItem as AgentProviderConfig;
        }

        /// <summary>
        /// Fills the model list for the selected provider id. A saved model is put into the
        /// editable Text, so it survives even if it is not among the presets; with no saved model
        /// the first option is selected, and with neither the box text is left as it was.
        /// </summary>
        private void PopulateProviderFields()
        {
            var provider = CB_Provider.SelectedItem as AgentProviderConfig;
            if (provider == null) return;

            // Use Text (not SelectedItem) so that saved model persists even if not in preset list
            var modelOptions = LlmPresets.GetModelOptions(provider.ProviderId);
            CB_Model.ItemsSource = modelOptions;
            var savedModel = provider.Model ?? "";
            if (!string.IsNullOrEmpty(savedModel))
            {
                CB_Model.Text = savedModel;
            }
            else if (modelOptions.Count > 0)
            {
                CB_Model.SelectedIndex = 0;
            }

            // A null key becomes an empty password. The base URL row is shown only for
            // custom_openai; for other providers it is only collapsed and its text is left
            // unchanged.
            PB_ApiKey.Password = provider.ApiKey ?? "";

            if (provider.ProviderId == "custom_openai")
            {
                G_BaseUrlRow.Visibility = Visibility.Visible;
                TB_BaseUrl.Text = provider.BaseUrl ?? "";
            }
            else
            {
                G_BaseUrlRow.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Forces cloud mode in the config, then copies the field values into the selected provider
        /// object. It does not save, and it stops after forcing cloud mode if no provider is
        /// selected.
        /// </summary>
        private void SyncProviderSettings()
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;

            // Force cloud login mode
            config.UseCustomProvider = false;
            config.ActiveProviderId = "cloud";

            // Save UI fields to active provider
            var selected = CB_Provider.SelectedItem as AgentProviderConfig;
            if (selected == null) return;

            selected.ApiKey = PB_ApiKey.Password ?? "";
            selected.Model = CB_Model.Text ?? "";
            if (selected.ProviderId == "custom_openai")
                selected.BaseUrl = TB_BaseUrl.Text ?? "";
        }

        #endregion

        #region Tabs

        /// <summary>
        /// The header buttons and the tab labels both route to the same two tab methods.
        /// </summary>
        private void Btn_History_Click(object sender, RoutedEventArgs e)
        {
            ShowHistoryTab();
        }

        private void Btn_Settings_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsTab();
        }

        private void TB_TabHistory_Click(object sender, MouseButtonEventArgs e)
        {
            ShowHistoryTab();
        }

        private void TB_TabSettings_Click(object sender, MouseButtonEventArgs e)
        {
            ShowSettingsTab();
        }

        /// <summary>
        /// Reveal the Settings page, loading its values from the current
        /// agent config if they have not been loaded yet.
        /// </summary>
        public void ShowSettingsTab()
        {
            if (!_settingsLoaded)
                LoadSettingsFromConfig();
            ApplyTabState(showHistory: false);
        }

        /// <summary>
        /// On the first visit with an agent and panel available, the panel is initialized; on every
        /// other visit, including when no agent is set, the existing panel is asked to refresh
        /// instead.
        /// </summary>
        private void ShowHistoryTab()
        {
            if (!EnsureHistoryInitialized())
                Panel_History?.RefreshHistory();

            ApplyTabState(showHistory: true);
        }

        /// <summary>
        /// Returns true only from the call that actually runs Panel_History.doInit. It returns
        /// false when the panel is already initialized or when the agent or panel is missing.
        /// </summary>
        private bool EnsureHistoryInitialized()
        {
            if (_historyInitialized || agentAssist == null || Panel_History == null)
                return false;

            Panel_History.doInit(agentAssist);
            _historyInitialized = true;
            return true;
        }

        /// <summary>
        /// Shows one panel and collapses the other. The active label is bold and uses the SCB_9
        /// brush, the inactive one uses SCB_3, and only the active tab's underline gets SCB_11;
        /// each brush falls back to a fixed brush if its resource is missing.
        /// </summary>
        private void ApplyTabState(bool showHistory)
        {
            if (Panel_History == null || Panel_Settings == null) return;

            var historyBrush = TryFindResource("SCB_9") as Brush ?? Brushes.Black;
            var activeBrush = TryFindResource("SCB_3") as Brush ?? Brushes.Gray;
            var underlineBrush = TryFindResource("SCB_11") as Brush ?? Brushes.LightGray;

            Panel_History.Visibility = showHistory ? Visibility.Visible : Visibility.Collapsed;
            Panel_Settings.Visibility = showHistory ? Visibility.Collapsed : Visibility.Visible;

            if (TB_TabHistory != null)
            {
                TB_TabHistory.Foreground = showHistory ? historyBrush : activeBrush;
                TB_TabHistory.FontWeight = showHistory ? FontWeights.Bold : FontWeights.Normal;
            }
            if (TB_TabSettings != null)
            {
                TB_TabSettings.Foreground = showHistory ? activeBrush : historyBrush;
                TB_TabSettings.FontWeight = showHistory ? FontWeights.Normal : FontWeights.Bold;
            }
            if (G_Underline_History != null)
                G_Underline_History.Background = showHistory ? underlineBrush : Brushes.Transparent;
            if (G_Underline_Settings != null)
                G_Underline_Settings.Background = showHistory ? Brushes.Transparent : underlineBrush;
        }

        /// <summary>
        /// Looks the key up in application resources; when the key is missing, not a string, or
        /// there is no application, the fallback text is returned.
        /// </summary>
        private string GetText(string key, string fallback)
        {
            return (Application.Current?.TryFindResource(key) as string) ?? fallback;
        }

        /// <summary>
        /// Builds the resource key from SkillKeyMap; ids that are not in the map return the
        /// fallback directly without a lookup.
        /// </summary>
        private string GetSkillI18nName(string skillId, string fallback)
        {
            if (SkillKeyMap.TryGetValue(skillId, out var suffix))
                return GetText($"AgentSidebar_Skill_{suffix}", fallback);
            return fallback;
        }

        private string GetSkillI18nDesc(string skillId, string fallback)
        {
            if (SkillKeyMap.TryGetValue(skillId, out var suffix))
                return GetText($"AgentSidebar_Skill_{suffix}Desc", fallback);
            return fallback;
        }

        #endregion

        #region Tools & Skills

        /// <summary>
        /// Set while checkboxes and the Rhino combo are changed from code, so their change handlers
        /// do not save or reset anything. Nested users save and restore the old value rather than
        /// clearing it.
        /// </summary>
        private bool _loadingToolUI = false;

        /// <summary>
        /// Replaces a null or empty server list with the defaults, fills in the Rhino backend
        /// defaults, and applies the single-DCC rule with no preferred app before any checkbox
        /// reflects the config. Server ids other than blender, sketchup and powerpoint are ignored.
        /// </summary>
        private void LoadToolServersToUI()
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;

            if (config.McpServers == null || config.McpServers.Count == 0)
                config.McpServers = AgentConfig.CreateDefault().McpServers;

            RhinoMcpBackends.EnsureDefaults(config);
            config.EnforceSingleDccMcp(null);

            // All checkbox writes below happen under the loading flag, so CB_ToolEnabled_Changed
            // and CB_RhinoVersion_SelectionChanged do not fire a save or a skill-manager reset for
            // them.
            _loadingToolUI = true;
            try
            {
                CB_RhinoEnabled.IsChecked = config.RhinoMcpEnabled;
                RestoreRhinoSelection(config);
                foreach (var server in config.McpServers)
                {
                    if (string.Equals(server.Id, "blender", StringComparison.OrdinalIgnoreCase))
                        CB_BlenderEnabled.IsChecked = server.Enabled;
                    else if (string.Equals(server.Id, "sketchup", StringComparison.OrdinalIgnoreCase))
                        CB_SketchUpEnabled.IsChecked = server.Enabled;
                    else if (string.Equals(server.Id, "powerpoint", StringComparison.OrdinalIgnoreCase))
                        CB_PptEnabled.IsChecked = server.Enabled;
                }

                CB_ShowPythonRuntimeDiagnostics.IsChecked = config.ShowPythonRuntimeDiagnostics;
            }
            finally
            {
                _loadingToolUI = false;
            }

            // Runs after the flag is cleared; it shows or hides the diagnostics panel and queues
            // the status refresh for the config just loaded.
            UpdatePythonRuntimeDiagnosticsVisibility();
            ScheduleToolStatusRefresh(config);
        }

        /// <summary>
        /// Folds bursts of requests into one ContextIdle callback. Paused and visibility state are
        /// checked when the callback runs, not when it is queued, and a null config falls back to
        /// the agent's current one.
        /// </summary>
        private void ScheduleToolStatusRefresh(AgentConfig config = null)
        {
            if (_statusRefreshScheduled) return;
            _statusRefreshScheduled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                _statusRefreshScheduled = false;
                if (_statusPollingPaused || !IsVisible) return;
                UpdatePptStatus();
                RefreshMcpStatusRows();
                config ??= agentAssist?.GetAgentConfig();
                RefreshToolInstallStatusAsync(config);
            }));
        }

        /// <summary>
        /// Only one probe runs at a time; a null config does nothing. The installers are queried on
        /// the thread pool and the results are posted to the dispatcher, where the flag is cleared.
        /// If the probe throws, the flag is cleared on the pool thread instead.
        /// </summary>
        private void RefreshToolInstallStatusAsync(AgentConfig config)
        {
            if (config == null || _toolInstallStatusRefreshInFlight) return;
            _toolInstallStatusRefreshInFlight = true;
            Task.Run(() =>
            {
                try
                {
                    string blenderStatus = GetBlenderStatusText(out bool blenderUvxOk);
                    var blenderInstallState = BlenderAddonInstaller.GetAddonInstallState();
                    // "Installed" here means any state other than NotInstalled, and "current"
                    // means exactly Installed; so a NeedsUpdate state gives installed = true and
                    // current = false.
                    bool blenderInstalled = blenderInstallState != BlenderAddonInstaller.AddonInstallState.NotInstalled;
                    bool blenderCurrent = BlenderAddonInstaller.AddonInstallState.Installed == blenderInstallState;
                    string sketchUpStatus = GetSketchUpStatusText();
                    var sketchUpInstallState = SketchUpMcpInstaller.GetAddonInstallState();
                    bool sketchUpInstalled = sketchUpInstallState != SketchUpMcpInstaller.AddonInstallState.NotInstalled;
                    bool sketchUpCurrent = SketchUpMcpInstaller.AddonInstallState.Installed == sketchUpInstallState;
                    string rhinoStatus = RhinoMcpBackends.GetStatusSummary(config);
                    var rhinoInstallState = RhinoMcpBackends.GetActiveBackendInstallState(config);
                    bool rhinoInstalled = rhinoInstallState != RhinoMcpBackends.BackendInstallState.NotInstalled;
                    bool rhinoCurrent = RhinoMcpBackends.BackendInstallState.Installed == rhinoInstallState;

                    // UI elements and the tri-state fields are only written inside this dispatcher
                    // callback. The rows are repainted last so they read the fresh values.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _toolInstallStatusRefreshInFlight = false;
                        TB_BlenderStatus.Text = blenderStatus;
                        TB_SketchUpStatus.Text = sketchUpStatus;
                        TB_RhinoStatus.Text = rhinoStatus;
                        UpdateRhinoInstallButton(rhinoInstallState);
                        UpdateBlenderInstallButton(blenderInstallState);
                        UpdateSketchUpInstallButton(sketchUpInstallState);
                        _blenderAddonInstalled = blenderInstalled;
                        _blenderAddonCurrent = blenderCurrent;
                        _blenderUvxAvailable = blenderUvxOk;
                        _sketchUpAddonInstalled = sketchUpInstalled;
                        _sketchUpAddonCurrent = sketchUpCurrent;
                        _rhinoBackendInstalled = rhinoInstalled;
                        _rhinoBackendCurrent = rhinoCurrent;
                        UpdateBlenderMcpStatusRow();
                        UpdateSketchUpMcpStatusRow();
                        UpdateRhinoMcpStatusRow();
                    }));
                }
                catch (Exception ex)
                {
                    _toolInstallStatusRefreshInFlight = false;
                    System.Diagnostics.Trace.WriteLine("[Agent Sidebar] tool status refresh failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// A skill is ready only if the skill manager lists one with this id (ignoring case) whose
        /// IsReady is true. An empty id, a missing manager, or an exception while reading the
        /// skills all count as not ready.
        /// </summary>
        private bool IsSkillReady(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return false;
            try
            {
                var skills = agentAssist?.GetSkillManager()?.GetAllSkills();
                if (skills != null)
                {
                    foreach (var skill in skills)
                    {
                        if (skill != null && string.Equals(skill.SkillId, skillId, StringComparison.OrdinalIgnoreCase) && skill.IsReady)
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private bool IsRhinoSkillReady(string backendId)
        {
            return IsSkillReady(backendId);
        }

        private bool IsBlenderSkillReady()
        {
            return IsSkillReady("blender");
        }

        /// <summary>
        /// SketchUp counts as ready only if the skill is ready and the last health probe succeeded;
        /// a probe that has not run yet counts as not responsive.
        /// </summary>
        private bool IsSketchUpSkillReady()
        {
            return IsSkillReady("sketchup") && (_sketchUpServerResponsive ?? false);
        }

        /// <summary>
        /// Paints the Blender row through an ordered chain and stops at the first state that
        /// matches: addon not installed, MCP disabled, addon outdated, runtime missing, skill
        /// connected, Blender not running, addon server not listening, and finally
        /// connected-but-not-attached. Only that last state tries an auto-reconnect. The button's
        /// defaults are reset at the top of every call.
        /// </summary>
        private void UpdateBlenderMcpStatusRow()
        {
            if (G_BlenderMcpStatus == null) return;
            G_BlenderMcpStatus.Visibility = Visibility.Visible;
            Btn_StartBlenderMcp.Visibility = Visibility.Visible;
            Btn_StartBlenderMcp.IsEnabled = !_blenderReconnectInFlight;
            Btn_StartBlenderMcp.Content = _blenderReconnectInFlight
                ? GetText("AgentSidebar_Connecting", "连接中…")
                : GetText("AgentSidebar_Connect", "连接");

            // The install check comes before the enabled check, so the Install button is offered
            // even when Blender MCP is disabled. It also overrides the in-flight disable so the
            // user can still click it.
            if (_blenderAddonInstalled == false)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_PluginNotInstalled", "未安装插件");
                Btn_StartBlenderMcp.IsEnabled = true;
                Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Install", "安装");
                return;
            }
            if (CB_BlenderEnabled.IsChecked != true)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_McpNotEnabled", "MCP 未启用");
                return;
            }
            if (_blenderAddonCurrent == false)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_PluginNeedsUpdate", "插件需要更新");
                Btn_StartBlenderMcp.IsEnabled = true;
                Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Update", "更新");
                return;
            }
            if (_blenderUvxAvailable == false)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_UvxNotFound", "MCP runtime will be prepared automatically");
                return;
            }
            if (IsBlenderSkillReady())
            {
                // Seeing the skill ready resets the backoff, so a later disconnect retries at the
                // base interval.
                _blenderReconnectFailureCount = 0;
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_McpConnected", "MCP 已连接");
                Btn_StartBlenderMcp.Visibility = Visibility.Collapsed;
                Btn_StartBlenderMcp.IsEnabled = true;
                return;
            }
            if (!BlenderAddonInstaller.IsBlenderRunning())
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_BlenderNotOpen", "Blender 未打开");
                return;
            }
            if (!BlenderAddonInstaller.IsAddonServerListening())
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_McpNotStarted", "MCP 未启动");
                return;
            }
            E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
            TB_BlenderMcpState.Text = GetText("AgentSidebar_McpNotConnected", "MCP 未连接");
            TryStartBlenderAutoReconnect();
        }

        /// <summary>
        /// Checks every precondition again, because it is also called from code paths that did not
        /// paint the row. Unknown install or runtime state counts as not ready. It is throttled by
        /// the backed-off interval since the last attempt, and the attempt time is recorded before
        /// the fire-and-forget reconnect starts.
        /// </summary>
        private void TryStartBlenderAutoReconnect()
        {
            if (_blenderReconnectInFlight || agentAssist == null) return;
            if (_blenderAddonInstalled != true || _blenderUvxAvailable != true) return;
            if (_blenderAddonCurrent == false) return;
            if (CB_BlenderEnabled.IsChecked != true) return;
            if (!BlenderAddonInstaller.IsBlenderRunning()) return;
            if (!BlenderAddonInstaller.IsAddonServerListening()) return;

            var now = DateTime.UtcNow;
            var interval = ApplyFailureBackoff(BlenderAutoReconnectInterval, DccAutoReconnectMaxInterval, _blenderReconnectFailureCount);
            if (now - _lastBlenderReconnectAttemptUtc < interval)
                return;
            _lastBlenderReconnectAttemptUtc = now;
            _blenderReconnectInFlight = true;
            Btn_StartBlenderMcp.IsEnabled = false;
            Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
            _ = AutoReconnectBlenderSkillAsync();
        }

        /// <summary>
        /// Prepares the MCP runtime on the thread pool and records whether it is available. A
        /// failed preparation counts as a reconnect failure and skips the reconnect. Otherwise it
        /// reconnects the skill, traces any non-blank init messages, and sets the failure count
        /// from the resulting readiness.
        /// </summary>
        private async Task AutoReconnectBlenderSkillAsync()
        {
            bool connected = false;
            try
            {
                var runtime = await Task.Run(() =>
                    BlenderAddonInstaller.EnsureBlenderMcpRuntimeAsync(CancellationToken.None));
                _blenderUvxAvailable = runtime.Success;
                if (!runtime.Success)
                {
                    _blenderReconnectFailureCount = IncrementFailureCount(_blenderReconnectFailureCount);
                    System.Diagnostics.Trace.WriteLine("[Blender Auto Reconnect] runtime not ready: " + runtime.Message);
                    return;
                }

                var initMessages = await agentAssist.ReconnectSkillAsync("blender");
                if (initMessages != null)
                {
                    foreach (var msg in initMessages)
                    {
                        if (!string.IsNullOrWhiteSpace(msg))
                            System.Diagnostics.Trace.WriteLine("[Blender Auto Reconnect] " + msg);
                    }
                }
                connected = IsBlenderSkillReady();
                _blenderReconnectFailureCount = connected ? 0 : IncrementFailureCount(_blenderReconnectFailureCount);
            }
            catch (Exception ex)
            {
                _blenderReconnectFailureCount = IncrementFailureCount(_blenderReconnectFailureCount);
                System.Diagnostics.Trace.WriteLine("[Blender Auto Reconnect] failed: " + ex.Message);
            }
            finally
            {
                // The finally block always clears the in-flight flag and queues a repaint, so the
                // button leaves the connecting state even when the attempt threw.
                _blenderReconnectInFlight = false;
                Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateBlenderMcpStatusRow));
            }
        }

        /// <summary>
        /// The SketchUp chain follows the Blender one, but it adds a health probe and has no
        /// runtime step. The running and listening checks come before readiness, and both reset the
        /// probe state.
        /// </summary>
        private void UpdateSketchUpMcpStatusRow()
        {
            if (G_SketchUpMcpStatus == null) return;
            G_SketchUpMcpStatus.Visibility = Visibility.Visible;
            Btn_StartSketchUpMcp.Visibility = Visibility.Visible;
            Btn_StartSketchUpMcp.IsEnabled = !_sketchUpReconnectInFlight;
            Btn_StartSketchUpMcp.Content = _sketchUpReconnectInFlight
                ? GetText("AgentSidebar_Connecting", "连接中…")
                : GetText("AgentSidebar_Connect", "连接");
            if (_sketchUpAddonInstalled == false)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_PluginNotInstalled", "未安装插件");
                Btn_StartSketchUpMcp.IsEnabled = true;
                Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Install", "安装");
                return;
            }
            if (CB_SketchUpEnabled.IsChecked != true)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotEnabled", "MCP 未启用");
                return;
            }
            if (_sketchUpAddonCurrent == false)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_PluginNeedsUpdate", "插件需要更新");
                Btn_StartSketchUpMcp.IsEnabled = true;
                Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Update", "更新");
                return;
            }
            if (!SketchUpMcpInstaller.IsSketchUpRunning())
            {
                // With SketchUp closed or the port not listening, the probe failure count returns
                // to 0 and responsiveness is set to false. The next probe after it starts
                // listening again therefore uses the 10 s base interval.
                _sketchUpHealthCheckFailureCount = 0;
                _sketchUpServerResponsive = false;
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_SketchUpNotOpen", "SketchUp 未打开");
                return;
            }
            if (!SketchUpMcpInstaller.IsAddonServerListening())
            {
                _sketchUpHealthCheckFailureCount = 0;
                _sketchUpServerResponsive = false;
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotStarted", "MCP 未启动");
                return;
            }
            // The probe is queued before the readiness test, but it runs in the background, so the
            // test below still uses the previous probe's result.
            QueueSketchUpHealthCheckIfDue();
            if (IsSketchUpSkillReady())
            {
                _sketchUpReconnectFailureCount = 0;
                _sketchUpHealthCheckFailureCount = 0;
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpConnected", "MCP 已连接");
                Btn_StartSketchUpMcp.Visibility = Visibility.Collapsed;
                Btn_StartSketchUpMcp.IsEnabled = true;
                return;
            }
            // A failed probe shows the not-responding state and does not try to reconnect. A probe
            // that has not finished yet (null) falls through to the not-connected state, and
            // TryStartSketchUpAutoReconnect refuses to act until a probe has returned true.
            if (_sketchUpServerResponsive == false)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotResponding", "MCP 未响应");
                return;
            }
            E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
            TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotConnected", "MCP 未连接");
            TryStartSketchUpAutoReconnect();
        }

        /// <summary>
        /// Unlike Blender, the addon must be known to be current, and the last health probe must
        /// have succeeded before an auto-reconnect is attempted.
        /// </summary>
        private void TryStartSketchUpAutoReconnect()
        {
            if (_sketchUpReconnectInFlight || agentAssist == null) return;
            if (_sketchUpAddonInstalled != true) return;
            if (_sketchUpAddonCurrent != true) return;
            if (CB_SketchUpEnabled.IsChecked != true) return;
            if (!SketchUpMcpInstaller.IsSketchUpRunning()) return;
            if (!SketchUpMcpInstaller.IsAddonServerListening()) return;
            if (_sketchUpServerResponsive != true) return;

            var now = DateTime.UtcNow;
            var interval = ApplyFailureBackoff(SketchUpAutoReconnectInterval, DccAutoReconnectMaxInterval, _sketchUpReconnectFailureCount);
            if (now - _lastSketchUpReconnectAttemptUtc < interval)
                return;
            _lastSketchUpReconnectAttemptUtc = now;
            _sketchUpReconnectInFlight = true;
            Btn_StartSketchUpMcp.IsEnabled = false;
            Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
            _ = AutoReconnectSketchUpSkillAsync();
        }

        /// <summary>
        /// Throttles the responsiveness probe with its own backoff; force skips the interval but
        /// not the paused or in-flight checks. The timestamp is recorded when the probe starts, and
        /// the probe runs on the thread pool with any exception counted as not responsive.
        /// </summary>
        private void QueueSketchUpHealthCheckIfDue(bool force = false)
        {
            if (_statusPollingPaused) return;
            if (_sketchUpHealthCheckInFlight) return;
            var interval = ApplyFailureBackoff(SketchUpHealthCheckInterval, SketchUpHealthCheckMaxInterval, _sketchUpHealthCheckFailureCount);
            if (!force && DateTime.UtcNow - _lastSketchUpHealthCheckUtc < interval)
                return;

            _lastSketchUpHealthCheckUtc = DateTime.UtcNow;
            _sketchUpHealthCheckInFlight = true;
            _ = Task.Run(() =>
            {
                bool ok = false;
                try
                {
                    ok = SketchUpMcpInstaller.IsAddonServerResponsive(700);
                }
                catch
                {
                    ok = false;
                }
                return ok;
            }).ContinueWith(t =>
            {
                _sketchUpHealthCheckInFlight = false;
                bool ok = t.Status == TaskStatus.RanToCompletion && t.Result;
                var prev = _sketchUpServerResponsive;
                _sketchUpServerResponsive = ok;
                _sketchUpHealthCheckFailureCount = ok ? 0 : IncrementFailureCount(_sketchUpHealthCheckFailureCount);
                if (_statusPollingPaused) return;
                if (force || prev != _sketchUpServerResponsive)
                    Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateSketchUpMcpStatusRow));
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Reconnects the SketchUp skill and counts a failure unless both the skill and the last
        /// probe report ready; the finally block clears the flag and queues a repaint, as for
        /// Blender.
        /// </summary>
        private async Task AutoReconnectSketchUpSkillAsync()
        {
            bool connected = false;
            try
            {
                var initMessages = await agentAssist.ReconnectSkillAsync("sketchup");
                if (initMessages != null)
                {
                    foreach (var msg in initMessages)
                    {
                        if (!string.IsNullOrWhiteSpace(msg))
                            System.Diagnostics.Trace.WriteLine("[SketchUp Auto Reconnect] " + msg);
                    }
                }
                connected = IsSketchUpSkillReady();
                _sketchUpReconnectFailureCount = connected ? 0 : IncrementFailureCount(_sketchUpReconnectFailureCount);
            }
            catch (Exception ex)
            {
                _sketchUpReconnectFailureCount = IncrementFailureCount(_sketchUpReconnectFailureCount);
                System.Diagnostics.Trace.WriteLine("[SketchUp Auto Reconnect] failed: " + ex.Message);
            }
            finally
            {
                _sketchUpReconnectInFlight = false;
                Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateSketchUpMcpStatusRow));
            }
        }

        /// <summary>
        /// Reads the version combo's tag: "official" selects the official backend and "7" the
        /// legacy one. Any other tag hides the row. The chain is: disabled, manual connect in
        /// progress, connected or recently attached, backend not installed, outdated, then a
        /// not-running or not-attached state. Here the enabled check comes before the install
        /// checks.
        /// </summary>
        private void UpdateRhinoMcpStatusRow()
        {
            var rhinoTag = (CB_RhinoVersion.SelectedItem as ComboBoxItem)?.Tag as string;
            bool officialSelected = string.Equals(rhinoTag, "official", StringComparison.OrdinalIgnoreCase);
            bool showRhinoRow = officialSelected ||
                                string.Equals(rhinoTag, "7", StringComparison.OrdinalIgnoreCase);
            G_RhinoMcpStatus.Visibility = showRhinoRow ? Visibility.Visible : Visibility.Collapsed;
            if (!showRhinoRow) return;

            var activeBackend = officialSelected
                ? "rhino_official_mcneel"
                : string.Equals(rhinoTag, "7", StringComparison.OrdinalIgnoreCase)
                    ? "rhino_legacy"
                    : null;
            // The early return above means activeBackend is one of the two backend ids here;
            // readiness is then checked only for that backend's skill.
            bool enginePresent = IsRhinoSkillReady(activeBackend);
            bool legacySelected = string.Equals(rhinoTag, "7", StringComparison.OrdinalIgnoreCase);
            bool legacyBridgeDetected = legacySelected && RhinoMcpBackends.IsLegacyBridgeListening();
            Btn_StartRhinoMcp.Visibility = Visibility.Visible;
            Btn_StartRhinoMcp.IsEnabled = true;
            bool rhinoRunning = RhinoMcpInstaller.IsRhinoRunning();

            if (CB_RhinoEnabled.IsChecked != true)
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_RhinoMcpState.Text = GetText("AgentSidebar_McpNotEnabled", "MCP 未启用");
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connect", "连接");
                return;
            }
            if (_rhinoManualConnectInFlight)
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F6FED"));
                TB_RhinoMcpState.Text = GetText("AgentSidebar_Connecting", "连接中…");
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
                Btn_StartRhinoMcp.IsEnabled = false;
                return;
            }
            // The official backend also counts as attached for ten minutes after a successful
            // manual connect, provided Rhino is running. In that case the label shows the attached
            // text instead of the connected text.
            if (enginePresent ||
                (officialSelected && rhinoRunning &&
                 (DateTime.UtcNow - _mcpAttachOkUtc) < TimeSpan.FromMinutes(10)))
            {
                if (legacySelected)
                    _rhinoLegacyReconnectFailureCount = 0;
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                TB_RhinoMcpState.Text = officialSelected && !enginePresent
                    ? GetText("AgentSidebar_McpAttached", "MCP 已挂载")
                    : GetText("AgentSidebar_McpConnected", "MCP 已连接");
                // Hide the Connect button once the engine is up.
                Btn_StartRhinoMcp.Visibility = Visibility.Collapsed;
            }
            else if (_rhinoBackendInstalled == false)
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_RhinoMcpState.Text = GetText("AgentSidebar_PluginNotInstalled", "未安装插件");
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Install", "安装");
            }
            else if (_rhinoBackendCurrent == false)
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_RhinoMcpState.Text = GetText("AgentSidebar_PluginNeedsUpdate", "插件需要更新");
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Update", "更新");
                Btn_StartRhinoMcp.IsEnabled = true;
            }
            else
            {
                // For legacy without a listening bridge the button offers to copy the start
                // command; in every other case it offers Connect, or shows the connecting text
                // while an auto-reconnect is running.
                Btn_StartRhinoMcp.Content = _rhinoLegacyReconnectInFlight
                    ? GetText("AgentSidebar_Connecting", "连接中…")
                    : legacySelected
                        ? legacyBridgeDetected
                            ? GetText("AgentSidebar_Connect", "连接")
                            : GetText("AgentSidebar_CopyCommand", "复制指令")
                        : GetText("AgentSidebar_Connect", "连接");
                Btn_StartRhinoMcp.IsEnabled = !_rhinoLegacyReconnectInFlight;
                if (!rhinoRunning)
                {
                    E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                    TB_RhinoMcpState.Text = GetText("AgentSidebar_RhinoNotOpen", "Rhino 未打开");
                }
                else
                {
                    E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                    TB_RhinoMcpState.Text = legacySelected
                        ? legacyBridgeDetected
                            ? GetText("AgentSidebar_McpNotConnected", "MCP 未连接")
                            : GetText("AgentSidebar_McpNotStarted", "MCP 未启动")
                        : GetText("AgentSidebar_McpNotRunning", "MCP 未挂载");
                    // While the legacy bridge is absent the failure count stays at 0, so once the
                    // user starts it the first attempt waits only the 3 s base interval.
                    if (legacySelected && !legacyBridgeDetected)
                        _rhinoLegacyReconnectFailureCount = 0;
                    // Only a detected legacy bridge triggers an auto-reconnect; the official
                    // backend reconnects only through the Connect button.
                    if (legacyBridgeDetected)
                        TryStartRhinoLegacyAutoReconnect();
                }
            }
        }

        /// <summary>
        /// Checks the legacy preconditions again: backend installed and current, Rhino enabled,
        /// Rhino running and bridge listening. It then applies the 3 s-based backoff, records the
        /// attempt time and starts the reconnect without awaiting it.
        /// </summary>
        private void TryStartRhinoLegacyAutoReconnect()
        {
            if (_rhinoLegacyReconnectInFlight || agentAssist == null) return;
            if (_rhinoBackendInstalled != true) return;
            if (_rhinoBackendCurrent != true) return;
            if (CB_RhinoEnabled.IsChecked != true) return;
            if (!RhinoMcpInstaller.IsRhinoRunning()) return;
            if (!RhinoMcpBackends.IsLegacyBridgeListening()) return;

            var now = DateTime.UtcNow;
            var interval = ApplyFailureBackoff(RhinoLegacyAutoReconnectInterval, RhinoLegacyAutoReconnectMaxInterval, _rhinoLegacyReconnectFailureCount);
            if (now - _lastRhinoLegacyReconnectAttemptUtc < interval)
                return;

            _lastRhinoLegacyReconnectAttemptUtc = now;
            _rhinoLegacyReconnectInFlight = true;
            Btn_StartRhinoMcp.IsEnabled = false;
            Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
            _ = AutoReconnectRhinoLegacySkillAsync();
        }

        /// <summary>
        /// Runs the shared legacy connect with its dialogs turned off, then sets the failure count
        /// from the legacy skill's readiness; the finally block clears the flag and repaints the
        /// row.
        /// </summary>
        private async Task AutoReconnectRhinoLegacySkillAsync()
        {
            bool connected = false;
            try
            {
                await ConnectRhinoLegacySkillAsync(showFailure: false);
                connected = IsRhinoSkillReady("rhino_legacy");
                _rhinoLegacyReconnectFailureCount = connected ? 0 : IncrementFailureCount(_rhinoLegacyReconnectFailureCount);
            }
            catch (Exception ex)
            {
                _rhinoLegacyReconnectFailureCount = IncrementFailureCount(_rhinoLegacyReconnectFailureCount);
                System.Diagnostics.Trace.WriteLine("[Rhino Legacy Auto Reconnect] failed: " + ex.Message);
            }
            finally
            {
                _rhinoLegacyReconnectInFlight = false;
                Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateRhinoMcpStatusRow));
            }
        }

        /// <summary>
        /// Manual Blender connect. It probes the install state again; any state other than
        /// Installed is handed to the install handler. It then requires Blender running and its
        /// server listening, prepares the runtime, makes Blender the only enabled app, saves,
        /// rebuilds the skill manager and reconnects. The failure dialog is based on readiness,
        /// because reconnect exceptions are swallowed.
        /// </summary>
        private async void Btn_StartBlenderMcp_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (_blenderReconnectInFlight) return;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                var installState = BlenderAddonInstaller.GetAddonInstallState();
                _blenderAddonInstalled = installState != BlenderAddonInstaller.AddonInstallState.NotInstalled;
                _blenderAddonCurrent = installState == BlenderAddonInstaller.AddonInstallState.Installed;
                UpdateBlenderInstallButton(installState);
                UpdateBlenderMcpStatusRow();
                if (installState != BlenderAddonInstaller.AddonInstallState.Installed)
                {
                    Btn_InstallBlenderAddon_Click(Btn_InstallBlenderAddon, new RoutedEventArgs());
                    return;
                }
                if (!BlenderAddonInstaller.IsBlenderRunning())
                {
                    MessageBoxUtils.HCInfo(
                        GetText("AgentSidebar_BlenderNotOpenBody", "请先打开 Blender,再点「连接」。"),
                        "Blender");
                    return;
                }
                if (!BlenderAddonInstaller.IsAddonServerListening())
                {
                    MessageBoxUtils.HCInfo(
                        GetText("AgentSidebar_BlenderMcpNotStartedBody",
                            "Blender 已打开,但 MCP 插件服务未启动。请确认 Blender MCP 插件已启用;必要时在 3D View 侧边栏 BlenderMCP 面板点击 Connect to MCP server。"),
                        "Blender");
                    return;
                }

                // The runtime's availability is checked before preparing it, so the button can say
                // it is preparing while the first-time setup runs on the thread pool.
                bool runtimeWasAvailable = BlenderAddonInstaller.IsBlenderMcpRuntimeAvailable();
                if (!runtimeWasAvailable)
                    Btn_StartBlenderMcp.Content = GetText("AgentSidebar_PreparingMcpRuntime", "准备 MCP 运行环境…");

                var runtime = await Task.Run(() =>
                    BlenderAddonInstaller.EnsureBlenderMcpRuntimeAsync(CancellationToken.None));
                _blenderUvxAvailable = runtime.Success;
                if (!runtime.Success)
                {
                    MessageBoxUtils.HCInfo(
                        GetText("AgentSidebar_UvxInstallFailed", "无法自动准备 Blender MCP 运行环境。请检查网络后重试。") +
                        (string.IsNullOrWhiteSpace(runtime.Message) ? "" : "\n\n" + runtime.Message),
                        "Blender");
                    return;
                }
                if (!runtimeWasAvailable)
                    agentAssist?.ResetSkillManager();

                // The flag is raised before the awaits, so a poll tick that lands during the
                // reconnect cannot start an auto-reconnect in parallel, and the row keeps the
                // connecting label.
                _blenderReconnectInFlight = true;
                ActivateSingleDccMcp("blender");
                agentAssist?.SaveAgentSettings(saveHistory: false);
                agentAssist?.ResetSkillManager();
                Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
                List<string> initMessages = null;
                try
                {
                    if (agentAssist != null)
                        initMessages = await agentAssist.ReconnectSkillAsync("blender");
                }
                catch { }

                if (!IsBlenderSkillReady())
                {
                    // Only init messages that mention Blender go into the dialog detail; if none
                    // do, all messages are used.
                    string detail = GetInitDetail(initMessages, "Blender");
                    MessageBoxUtils.HCInfo(
                        GetText("AgentSidebar_BlenderConnectFailedBody",
                            "连接失败。请确认 Blender 已打开、Blender MCP 插件已启用并启动,然后重试。") +
                        (string.IsNullOrWhiteSpace(detail) ? "" : "\n\n" + detail),
                        "Blender");
                }
            }
            finally
            {
                // The finally block runs on every exit path, including the early returns and the
                // install hand-off: it clears the flag, re-enables the clicked button and
                // repaints.
                _blenderReconnectInFlight = false;
                if (btn != null) btn.IsEnabled = true;
                UpdateBlenderMcpStatusRow();
            }
        }

        /// <summary>
        /// Manual SketchUp connect. It has the same install, running and listening gates as
        /// Blender, but instead of preparing a runtime it runs a compatibility check off the UI
        /// thread. The result and timestamp are stored so the poll does not probe again right away.
        /// </summary>
        private async void Btn_StartSketchUpMcp_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (_sketchUpReconnectInFlight) return;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                var installState = SketchUpMcpInstaller.GetAddonInstallState();
                _sketchUpAddonInstalled = installState != SketchUpMcpInstaller.AddonInstallState.NotInstalled;
                _sketchUpAddonCurrent = installState == SketchUpMcpInstaller.AddonInstallState.Installed;
                UpdateSketchUpInstallButton(installState);
                UpdateSketchUpMcpStatusRow();
                if (installState != SketchUpMcpInstaller.AddonInstallState.Installed)
                {
                    Btn_InstallSketchUpMcp_Click(Btn_InstallSketchUpMcp, new RoutedEventArgs());
                    return;
                }
                if (!SketchUpMcpInstaller.IsSketchUpRunning())
                {
                    MessageBoxUtils.InfoDialog(
                        GetText("AgentSidebar_SketchUpNotOpenBody", "请先打开 SketchUp,再点「连接」。"),
                        "SketchUp");
                    return;
                }
                if (!SketchUpMcpInstaller.IsAddonServerListening())
                {
                    MessageBoxUtils.InfoDialog(
                        GetText("AgentSidebar_SketchUpMcpNotStartedBody",
                            "SketchUp 已打开,但 MCP 插件服务未启动。请确认 ObnoRex SketchUp MCP 插件已启用;刚安装后请重启 SketchUp。"),
                        "SketchUp");
                    return;
                }

                var health = await Task.Run(() => SketchUpMcpInstaller.CheckAddonServerCompatibility(2000));
                bool healthy = health.Compatible;
                _sketchUpServerResponsive = healthy;
                _lastSketchUpHealthCheckUtc = DateTime.UtcNow;
                if (!healthy)
                {
                    MessageBoxUtils.InfoDialog(
                        GetText("AgentSidebar_SketchUpMcpNotRespondingBody",
                            "SketchUp 的 MCP 端口已打开,但 ObnoRex 插件没有响应健康检查。请在本应用中重新安装 SketchUp MCP 插件,然后重启 SketchUp。") +
                        (string.IsNullOrWhiteSpace(health.Detail) ? "" : "\n\n" + health.Detail),
                        "SketchUp");
                    return;
                }

                _sketchUpReconnectInFlight = true;
                ActivateSingleDccMcp("sketchup");
                agentAssist?.SaveAgentSettings(saveHistory: false);
                agentAssist?.ResetSkillManager();
                Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");

                List<string> initMessages = null;
                try
                {
                    if (agentAssist != null)
                        initMessages = await agentAssist.ReconnectSkillAsync("sketchup");
                }
                catch { }

                // The server passed the compatibility check just before the reconnect, so it is
                // marked responsive; the readiness test below then depends only on the skill
                // itself.
                _sketchUpServerResponsive = true;
                _lastSketchUpHealthCheckUtc = DateTime.UtcNow;
                if (!IsSketchUpSkillReady())
                {
                    string detail = GetInitDetail(initMessages, "SketchUp");
                    MessageBoxUtils.InfoDialog(
                        GetText("AgentSidebar_SketchUpConnectFailedBody",
                            "连接失败。请确认 SketchUp 已打开、ObnoRex SketchUp MCP 插件已启用并启动,然后重试。") +
                        (string.IsNullOrWhiteSpace(detail) ? "" : "\n\n" + detail),
                        "SketchUp");
                }
            }
            finally
            {
                _sketchUpReconnectInFlight = false;
                if (btn != null) btn.IsEnabled = true;
                UpdateSketchUpMcpStatusRow();
            }
        }

        /// <summary>
        /// Keeps the non-blank messages that contain the given text, ignoring case; an empty filter
        /// keeps all non-blank ones. If none match, every message is returned unfiltered, blanks
        /// included. For example, ["Blender: timeout", "other"] with "Blender" gives "Blender:
        /// timeout"; a null or empty list gives "".
        /// </summary>
        private static string GetInitDetail(List<string> messages, string contains)
        {
            if (messages == null || messages.Count == 0) return "";
            var lines = new List<string>();
            foreach (var msg in messages)
            {
                if (string.IsNullOrWhiteSpace(msg)) continue;
                if (string.IsNullOrWhiteSpace(contains) ||
                    msg.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lines.Add(msg);
                }
            }
            if (lines.Count == 0)
                lines.AddRange(messages);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Manual Rhino connect; it is refused while a manual or auto connect is running. With a
        /// config, the install state is read again and anything other than Installed goes to the
        /// installer. Without a config, the cached tri-state flags decide. The legacy and official
        /// backends then take separate paths.
        /// </summary>
        private async void Btn_StartRhinoMcp_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (_rhinoManualConnectInFlight || _rhinoLegacyReconnectInFlight) return;

            if (btn != null) btn.IsEnabled = false;
            try
            {
                var config = agentAssist?.GetAgentConfig();
                if (config != null)
                {
                    RhinoMcpBackends.EnsureDefaults(config);
                    var installState = RhinoMcpBackends.GetActiveBackendInstallState(config);
                    _rhinoBackendInstalled = installState != RhinoMcpBackends.BackendInstallState.NotInstalled;
                    _rhinoBackendCurrent = installState == RhinoMcpBackends.BackendInstallState.Installed;
                    UpdateRhinoInstallButton(installState);
                    UpdateRhinoMcpStatusRow();
                    if (installState != RhinoMcpBackends.BackendInstallState.Installed)
                    {
                        Btn_InstallRhinoMcp_Click(Btn_InstallRhinoMcp, new RoutedEventArgs());
                        return;
                    }
                }
                else if (_rhinoBackendInstalled == false || _rhinoBackendCurrent == false)
                {
                    Btn_InstallRhinoMcp_Click(Btn_InstallRhinoMcp, new RoutedEventArgs());
                    return;
                }

                // Legacy path: the start command must first be run in Rhino; once the
                // bridge is listening, Connect attaches the agent to it.
                var rhinoTag = (CB_RhinoVersion.SelectedItem as ComboBoxItem)?.Tag as string;
                if (string.Equals(rhinoTag, "7", StringComparison.OrdinalIgnoreCase))
                {
                    // Legacy connects only when Rhino is running and the bridge is listening, and
                    // it then shows dialogs on failure. Otherwise the user gets the start command
                    // to copy and run in Rhino.
                    if (RhinoMcpInstaller.IsRhinoRunning() && RhinoMcpBackends.IsLegacyBridgeListening())
                    {
                        _rhinoManualConnectInFlight = true;
                        UpdateRhinoMcpStatusRow();
                        await ConnectRhinoLegacySkillAsync(showFailure: true);
                    }
                    else
                    {
                        MessageBoxUtils.InfoWithCopy(
                            GetText("AgentSidebar_LegacyRunBody", "在 Rhino 命令行粘贴运行以下指令(每次开 Rhino 都要运行一次):"),
                            RhinoMcpBackends.GetLegacyStartCommand(),
                            RhinoDialogTitle(),
                            GetText("AgentSidebar_CopyCommand", "复制指令"));
                    }
                    return;
                }

                if (!RhinoMcpInstaller.IsRhinoRunning())
                {
                    MessageBoxUtils.HCInfo(
                        GetText("AgentSidebar_RhinoNotOpenBody", "请先打开 Rhino 8,再点「连接」。"),
                        RhinoDialogTitle());
                    return;
                }
                // Official path: makes Rhino the only enabled app and writes the selected backend
                // and the single-DCC rule into the config before saving. The skill manager is then
                // rebuilt from the saved settings and all skills are reconnected.
                ActivateSingleDccMcp("rhino");
                config = agentAssist?.GetAgentConfig();
                if (config != null)
                {
                    config.RhinoMcpEnabled = true;
                    ApplyRhinoSelectionToConfig(config);
                    RhinoMcpBackends.EnsureDefaults(config);
                    config.EnforceSingleDccMcp("rhino");
                    agentAssist?.SaveAgentSettings(saveHistory: false);
                }

                // Clearing the attach time stops an earlier success from painting the attached
                // state while this connect is still running.
                _mcpAttachOkUtc = DateTime.MinValue;
                _rhinoManualConnectInFlight = true;
                UpdateRhinoMcpStatusRow();
                agentAssist?.ResetSkillManager();
                try
                {
                    if (agentAssist != null) await agentAssist.ReconnectSkillsAsync();
                }
                catch { }

                if (IsRhinoSkillReady("rhino_official_mcneel"))
                {
                    // Recording the success time lets the row show attached for ten minutes. The
                    // return still goes through the finally block, which clears the manual flag
                    // and repaints.
                    _mcpAttachOkUtc = DateTime.UtcNow;
                    return;
                }

                _rhinoManualConnectInFlight = false;
                UpdateRhinoMcpStatusRow();
                MessageBoxUtils.InfoWithCopy(
                    GetText("AgentSidebar_OfficialConnectFailedBody", "连接失败。请确认 Rhino 8 已打开(刚装完插件需先重启 Rhino),稍后再点「连接」重试。"),
                    RhinoMcpBackends.GetOfficialStartClipboardCommand(),
                    RhinoDialogTitle(),
                    GetText("AgentSidebar_CopyCommand", "复制指令"));
            }
            finally
            {
                _rhinoManualConnectInFlight = false;
                if (btn != null) btn.IsEnabled = true;
                UpdateRhinoMcpStatusRow();
            }
        }

        /// <summary>
        /// Shared by the manual and auto legacy paths. It saves Rhino as the only enabled app with
        /// the legacy selection, then makes sure the Python package is ready. A non-empty problem
        /// string stops the connect; otherwise it rebuilds the skill manager, reconnects the legacy
        /// skill, and on failure traces, and optionally shows, the Rhino-related init messages.
        /// </summary>
        private async Task ConnectRhinoLegacySkillAsync(bool showFailure)
        {
            ActivateSingleDccMcp("rhino");
            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                config.RhinoMcpEnabled = true;
                ApplyRhinoSelectionToConfig(config);
                RhinoMcpBackends.EnsureDefaults(config);
                config.EnforceSingleDccMcp("rhino");
                agentAssist?.SaveAgentSettings(saveHistory: false);
            }

            var runtimeProblem = await EnsureRhinoLegacyRuntimeReadyAsync();
            if (!string.IsNullOrWhiteSpace(runtimeProblem))
            {
                System.Diagnostics.Trace.WriteLine("[Rhino Legacy Connect] runtime not ready: " + runtimeProblem);
                if (showFailure)
                    ShowRhinoLegacyConnectFailure(runtimeProblem);
                return;
            }

            agentAssist?.ResetSkillManager();
            List<string> initMessages = null;
            if (agentAssist != null)
            {
                try
                {
                    initMessages = await agentAssist.ReconnectSkillAsync("rhino_legacy");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[Rhino Legacy Connect] reconnect threw: " + ex.Message);
                }
            }

            if (IsRhinoSkillReady("rhino_legacy"))
                return;

            string detail = GetInitDetail(initMessages, "Rhino");
            System.Diagnostics.Trace.WriteLine("[Rhino Legacy Connect] failed: " + detail);

            if (showFailure)
                ShowRhinoLegacyConnectFailure(detail);
        }

        /// <summary>
        /// Returns "" when the package is ready, and otherwise text that describes the problem. The
        /// package's own message and a Python message are joined on separate lines.
        /// ConfigureAwait(true) resumes on the caller's context, so the UI-thread steps that follow
        /// stay on the UI thread. Cancellation returns a localized message and any other exception
        /// returns its message.
        /// </summary>
        private async Task<string> EnsureRhinoLegacyRuntimeReadyAsync()
        {
            try
            {
                var (ok, message, pythonMessage) = await RhinoMcpInstaller
                    .EnsureMcpPackageReadyAsync(AgentContext.CancellationToken)
                    .ConfigureAwait(true);
                if (!ok)
                {
                    string detail = message ?? "";
                    if (!string.IsNullOrWhiteSpace(pythonMessage))
                        detail = detail + "\nPython: " + pythonMessage;
                    return detail.Trim();
                }
                if (!string.IsNullOrWhiteSpace(message))
                    System.Diagnostics.Trace.WriteLine("[Rhino Legacy Connect] runtime repaired: " + message);
                return "";
            }
            catch (OperationCanceledException)
            {
                return LanguageManager.GetString("Python_Err_Cancelled");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Appends the detail below the standard failure text when there is one, and offers the
        /// legacy start command in the copy box.
        /// </summary>
        private void ShowRhinoLegacyConnectFailure(string detail)
        {
            string body = GetText("AgentSidebar_LegacyConnectFailedBody",
                "连接失败。Rhino MCP 1.0 端口已启动,但 app 无法完成 MCP 连接。客户端会自动检查并修复内置 Python 依赖;如果仍失败,请复制下面的详情给开发者。");
            if (!string.IsNullOrWhiteSpace(detail))
                body += "\n\n" + detail;
            MessageBoxUtils.InfoWithCopy(
                body,
                RhinoMcpBackends.GetLegacyStartCommand(),
                RhinoDialogTitle(),
                GetText("AgentSidebar_CopyCommand", "复制指令"));
        }

        /// <summary>
        /// Returns the first server whose id matches, ignoring case, or null when there is no
        /// config, no server list, or no match.
        /// </summary>
        private McpServerConfig FindToolServer(string id)
        {
            var config = agentAssist?.GetAgentConfig();
            if (config?.McpServers == null) return null;
            foreach (var server in config.McpServers)
            {
                if (string.Equals(server.Id, id, StringComparison.OrdinalIgnoreCase))
                    return server;
            }
            return null;
        }

        /// <summary>
        /// Identifies the toggle by its element Name, compared with the field names, so it works
        /// with any sender that is a ToggleButton; other senders give null.
        /// </summary>
        private static string GetDccMcpIdForToggle(object sender)
        {
            if (sender is ToggleButton tb)
            {
                if (string.Equals(tb.Name, nameof(CB_BlenderEnabled), StringComparison.OrdinalIgnoreCase))
                    return "blender";
                if (string.Equals(tb.Name, nameof(CB_SketchUpEnabled), StringComparison.OrdinalIgnoreCase))
                    return "sketchup";
                if (string.Equals(tb.Name, nameof(CB_RhinoEnabled), StringComparison.OrdinalIgnoreCase))
                    return "rhino";
            }
            return null;
        }

        /// <summary>
        /// The id is normalized through AgentConfig before it is compared, and an unrecognized id
        /// counts as unchecked.
        /// </summary>
        private bool IsDccMcpChecked(string dccId)
        {
            string normalized = AgentConfig.NormalizeDccMcpId(dccId);
            if (string.Equals(normalized, "blender", StringComparison.OrdinalIgnoreCase))
                return CB_BlenderEnabled.IsChecked == true;
            if (string.Equals(normalized, "sketchup", StringComparison.OrdinalIgnoreCase))
                return CB_SketchUpEnabled.IsChecked == true;
            if (string.Equals(normalized, "rhino", StringComparison.OrdinalIgnoreCase))
                return CB_RhinoEnabled.IsChecked == true;
            return false;
        }

        /// <summary>
        /// Keeps at most one app checkbox checked. The preferred app wins if it is checked;
        /// otherwise the first checked app in Blender, SketchUp, Rhino order is kept. For example,
        /// with Blender and Rhino checked and "rhino" preferred, Blender is unchecked; with nothing
        /// checked, all stay unchecked.
        /// </summary>
        private void EnforceSingleDccSelectionInUi(string preferredDccId = null)
        {
            string preferred = AgentConfig.NormalizeDccMcpId(preferredDccId);
            string desired = null;
            if (!string.IsNullOrEmpty(preferred) && IsDccMcpChecked(preferred))
                desired = preferred;
            if (desired == null)
            {
                if (CB_BlenderEnabled.IsChecked == true)
                    desired = "blender";
                else if (CB_SketchUpEnabled.IsChecked == true)
                    desired = "sketchup";
                else if (CB_RhinoEnabled.IsChecked == true)
                    desired = "rhino";
            }

            // The writes happen under the loading flag so they do not re-enter
            // CB_ToolEnabled_Changed. The previous flag value is restored afterwards so an outer
            // load keeps its suppression.
            bool wasLoading = _loadingToolUI;
            _loadingToolUI = true;
            try
            {
                CB_BlenderEnabled.IsChecked = string.Equals(desired, "blender", StringComparison.OrdinalIgnoreCase);
                CB_SketchUpEnabled.IsChecked = string.Equals(desired, "sketchup", StringComparison.OrdinalIgnoreCase);
                CB_RhinoEnabled.IsChecked = string.Equals(desired, "rhino", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                _loadingToolUI = wasLoading;
            }
        }

        /// <summary>
        /// Checks exactly the given app and unchecks the other two, then copies the result into the
        /// config. An id that does not normalize to one of the three leaves all of them unchecked.
        /// </summary>
        private void ActivateSingleDccMcp(string dccId)
        {
            string normalized = AgentConfig.NormalizeDccMcpId(dccId);
            bool wasLoading = _loadingToolUI;
            _loadingToolUI = true;
            try
            {
                CB_BlenderEnabled.IsChecked = string.Equals(normalized, "blender", StringComparison.OrdinalIgnoreCase);
                CB_SketchUpEnabled.IsChecked = string.Equals(normalized, "sketchup", StringComparison.OrdinalIgnoreCase);
                CB_RhinoEnabled.IsChecked = string.Equals(normalized, "rhino", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                _loadingToolUI = wasLoading;
            }
            SyncToolCheckboxes(normalized);
        }

        /// <summary>
        /// Copies the checkbox state into the in-memory config: the Blender and SketchUp server
        /// flags, the Rhino flag with its backend selection and defaults, the single-DCC rule with
        /// the preferred app, and the PowerPoint server flag. It does not save; callers decide when
        /// to save.
        /// </summary>
        private void SyncToolCheckboxes(string preferredDccId = null)
        {
            EnforceSingleDccSelectionInUi(preferredDccId);

            var blender = FindToolServer("blender");
            if (blender != null) blender.Enabled = CB_BlenderEnabled.IsChecked == true;
            var sketchup = FindToolServer("sketchup");
            if (sketchup != null) sketchup.Enabled = CB_SketchUpEnabled.IsChecked == true;

            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                config.RhinoMcpEnabled = CB_RhinoEnabled.IsChecked == true;
                ApplyRhinoSelectionToConfig(config);
                RhinoMcpBackends.EnsureDefaults(config);
                config.EnforceSingleDccMcp(preferredDccId);
            }

            var powerpoint = FindToolServer("powerpoint");
            if (powerpoint != null) powerpoint.Enabled = CB_PptEnabled.IsChecked == true;
        }

        /// <summary>
        /// Ignores changes made by code. It then syncs and saves the config, and either rebuilds
        /// the skill manager (for an app toggle) or updates the live manager (for the PowerPoint
        /// toggle).
        /// </summary>
        private void CB_ToolEnabled_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingToolUI) return;
            bool isDccMcp = sender == CB_RhinoEnabled || sender == CB_BlenderEnabled || sender == CB_SketchUpEnabled;
            bool isChecked = sender is ToggleButton tb && tb.IsChecked == true;
            // Unchecking a DCC MCP does not select another one; exclusivity is
            // enforced when a DCC connection is enabled.
            if (isDccMcp && !isChecked) return;

            string preferredDccId = isDccMcp && isChecked ? GetDccMcpIdForToggle(sender) : null;
            SyncToolCheckboxes(preferredDccId);
            agentAssist?.SaveAgentSettings(saveHistory: false);
            // App toggles rebuild the skill manager, because they change which backend skills
            // exist. The PowerPoint toggle only flips enabled flags on the existing manager; only
            // app toggles repaint the three rows.
            if (isDccMcp)
                agentAssist?.ResetSkillManager();
            else
                SyncToolsToLiveSkillManager();
            if (isDccMcp)
            {
                UpdateBlenderMcpStatusRow();
                UpdateSketchUpMcpStatusRow();
                UpdateRhinoMcpStatusRow();
            }
        }

        /// <summary>
        /// Pushes the checkbox state into the running skill manager without rebuilding it. Each
        /// Rhino backend skill is enabled only if Rhino is checked and that backend is the one
        /// resolved as active, and the PowerPoint toggle drives two skills.
        /// </summary>
        private void SyncToolsToLiveSkillManager()
        {
            var skillManager = agentAssist?.GetSkillManager();
            if (skillManager == null) return;

            skillManager.SyncEnabledFromExternal("blender", CB_BlenderEnabled.IsChecked == true);
            skillManager.SyncEnabledFromExternal("sketchup", CB_SketchUpEnabled.IsChecked == true);
            string backendId = RhinoMcpBackends.ResolveActiveBackendId(agentAssist?.GetAgentConfig());
            skillManager.SyncEnabledFromExternal("rhino_official_mcneel",
                CB_RhinoEnabled.IsChecked == true &&
                string.Equals(backendId, "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase));
            skillManager.SyncEnabledFromExternal("rhino_legacy",
                CB_RhinoEnabled.IsChecked == true &&
                string.Equals(backendId, "rhino_legacy", StringComparison.OrdinalIgnoreCase));
            skillManager.SyncEnabledFromExternal("powerpoint", CB_PptEnabled.IsChecked == true);
            skillManager.SyncEnabledFromExternal("ppt_designer", CB_PptEnabled.IsChecked == true);
        }

        /// <summary>
        /// If a skill manager exists, lists only its builtin and cloud skills, with localized text
        /// and the manager's enabled state. Without a manager, a fixed list of nine skills is
        /// built, and their enabled state is read from the config with true as the default.
        /// </summary>
        private void LoadSkillsToUI()
        {
            var skillManager = agentAssist?.GetSkillManager();
            if (skillManager == null)
            {
                // Fallback: build from config if the skill manager is not ready
                var config = agentAssist?.GetAgentConfig();
                var skillVms = new List<SkillViewModel>
                {
                    new SkillViewModel { SkillId = "image_processing", DisplayName = GetText("AgentSidebar_Skill_ImageProcessing", "图像处理"), Description = GetText("AgentSidebar_Skill_ImageProcessingDesc", "去除背景、去除水印、替换背景、图片编辑、文生图、理解图像、高清放大、物体多视图"), IsEnabled = GetSkillEnabled(config, "image_processing", true) },
                    new SkillViewModel { SkillId = "docx", DisplayName = GetText("AgentSidebar_Skill_Docx", "Word 文档"), Description = GetText("AgentSidebar_Skill_DocxDesc", "创建和读取 Word (.docx) 文档"), IsEnabled = GetSkillEnabled(config, "docx", true) },
                    new SkillViewModel { SkillId = "xlsx", DisplayName = GetText("AgentSidebar_Skill_Xlsx", "Excel 表格"), Description = GetText("AgentSidebar_Skill_XlsxDesc", "创建和读取 Excel (.xlsx) 电子表格"), IsEnabled = GetSkillEnabled(config, "xlsx", true) },
                    new SkillViewModel { SkillId = "pdf", DisplayName = GetText("AgentSidebar_Skill_Pdf", "PDF 文档"), Description = GetText("AgentSidebar_Skill_PdfDesc", "读取、创建和合并 PDF 文档"), IsEnabled = GetSkillEnabled(config, "pdf", true) },
                    new SkillViewModel { SkillId = "web_search", DisplayName = GetText("AgentSidebar_Skill_WebSearch", "网络搜索"), Description = GetText("AgentSidebar_Skill_WebSearchDesc", "搜索互联网获取实时信息和参考资料"), IsEnabled = GetSkillEnabled(config, "web_search", true) },
                    new SkillViewModel { SkillId = "design_render", DisplayName = GetText("AgentSidebar_Skill_DesignRender", "设计渲染"), Description = GetText("AgentSidebar_Skill_DesignRenderDesc", "旧房改造、家具移除、立面迁移、AI重绘、材质替换、3D渲染"), IsEnabled = GetSkillEnabled(config, "design_render", true) },
                    new SkillViewModel { SkillId = "modeling_3d", DisplayName = GetText("AgentSidebar_Skill_Modeling3D", "3D建模"), Description = GetText("AgentSidebar_Skill_Modeling3DDesc", "图片转3D模型、快速3D建模、图片转视频"), IsEnabled = GetSkillEnabled(config, "modeling_3d", true) },
                    new SkillViewModel { SkillId = "advanced_image", DisplayName = GetText("AgentSidebar_Skill_AdvancedImage", "高级图像"), Description = GetText("AgentSidebar_Skill_AdvancedImageDesc", "专业文生图、图片分析、软装分析图、平面图布局生成"), IsEnabled = GetSkillEnabled(config, "advanced_image", true) },
                    new SkillViewModel { SkillId = "cloud_tools", DisplayName = GetText("AgentSidebar_Skill_CloudTools", "云端工具"), Description = GetText("AgentSidebar_Skill_CloudToolsDesc", "服务端托管的AI工具集"), IsEnabled = GetSkillEnabled(config, "cloud_tools", true) },
                };
                IC_Skills.ItemsSource = skillVms;
                return;
            }

            // Built-in and cloud skills from the skill manager
            var skillViewModels = new List<SkillViewModel>();
            foreach (var skill in skillManager.GetAllSkills())
            {
                if (skill.Category == "builtin" || skill.Category == "cloud")
                {
                    skillViewModels.Add(new SkillViewModel
                    {
                        SkillId = skill.SkillId,
                        DisplayName = GetSkillI18nName(skill.SkillId, skill.DisplayName),
                        Description = GetSkillI18nDesc(skill.SkillId, skill.Description),
                        IsEnabled = skillManager.IsEnabled(skill.SkillId)
                    });
                }
            }

            IC_Skills.ItemsSource = skillViewModels;
        }

        /// <summary>
        /// Returns the Enabled value of the first config entry whose id matches, ignoring case; if
        /// there is no config, no skill list or no match, the fallback is returned.
        /// </summary>
        private bool GetSkillEnabled(AgentConfig config, string skillId, bool fallback)
        {
            if (config?.Skills != null)
            {
                foreach (var sc in config.Skills)
                {
                    if (string.Equals(sc.SkillId, skillId, StringComparison.OrdinalIgnoreCase))
                        return sc.Enabled;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Sync skill toggle states from UI back to the skill manager and config.
        /// </summary>
        private void SyncSkillToggles()
        {
            var skillManager = agentAssist?.GetSkillManager();
            // Get skills from UI
            var skillVms = IC_Skills.ItemsSource as List<SkillViewModel>;
            if (skillVms == null) return;

            // Sync to SkillManager
            if (skillManager != null)
            {
                foreach (var vm in skillVms)
                    skillManager.SetEnabled(vm.SkillId, vm.IsEnabled);
            }

            // Sync to config
            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                // The config's skill list is replaced entirely, so skills that are not shown in
                // the sidebar list are no longer in config.Skills afterwards.
                config.Skills = new List<SkillConfig>();
                foreach (var vm in skillVms)
                {
                    config.Skills.Add(new SkillConfig
                    {
                        SkillId = vm.SkillId,
                        Enabled = vm.IsEnabled
                    });
                }
            }
        }

        /// <summary>
        /// Reports the first detected Blender path and returns the runtime availability through the
        /// out parameter; a missing runtime adds a second line to the text.
        /// </summary>
        private string GetBlenderStatusText(out bool uvxOk)
        {
            var blenderPaths = BlenderAddonInstaller.DetectBlenderPaths();
            uvxOk = BlenderAddonInstaller.IsBlenderMcpRuntimeAvailable();

            string blenderMsg = blenderPaths.Count > 0
                ? GetText("AgentSidebar_BlenderDetected", "Blender detected: ") + blenderPaths[0]
                : GetText("AgentSidebar_BlenderNotDetected", "Blender not detected");

            if (!uvxOk)
                blenderMsg += "\n" + GetText("AgentSidebar_UvxNotFound", "MCP runtime will be prepared automatically");

            return blenderMsg;
        }

        /// <summary>
        /// Shows only the first detected SketchUp entry, or the not-detected text when the list is
        /// empty.
        /// </summary>
        private string GetSketchUpStatusText()
        {
            var sketchUpPaths = SketchUpMcpInstaller.DetectSketchUpVersions();
            return sketchUpPaths.Count > 0
                ? GetText("AgentSidebar_SketchUpDetected", "SketchUp detected: ") + sketchUpPaths[0]
                : GetText("AgentSidebar_SketchUpNotDetected", "SketchUp not detected");
        }

        /// <summary>
        /// Selects "official" only when the resolved backend is the official one; any other result,
        /// including an automatic choice, selects the legacy "7" item. If no item has the tag, the
        /// first item is selected.
        /// </summary>
        private void RestoreRhinoSelection(AgentConfig config)
        {
            string tag = string.Equals(RhinoMcpBackends.ResolveActiveBackendId(config), "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase)
                ? "official"
                : "7";
            if (!SelectRhinoItemByTag(tag))
                CB_RhinoVersion.SelectedIndex = 0;
        }

        private bool SelectRhinoItemByTag(string tag)
        {
            foreach (var item in CB_RhinoVersion.Items)
            {
                if (item is ComboBoxItem cbi && string.Equals(cbi.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    CB_RhinoVersion.SelectedItem = cbi;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Normalizes the raw combo tag; ApplyRhinoSelectionToConfig uses it only for tags other
        /// than the two known ones.
        /// </summary>
        private string GetSelectedRhinoVersion()
        {
            string tag = (CB_RhinoVersion.SelectedItem as ComboBoxItem)?.Tag as string;
            return RhinoMcpBackends.NormalizeVersionPreference(tag);
        }

        private string RhinoDialogTitle()
        {
            string tag = (CB_RhinoVersion.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.Equals(tag, "official", StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.GetDisplayName("rhino_official_mcneel");
            if (string.Equals(tag, "7", StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.GetDisplayName("rhino_legacy");
            return "Rhino MCP";
        }

        /// <summary>
        /// Maps the combo selection to config fields. "official" gives major version "8" with the
        /// official backend, "7" gives an automatic version with the legacy backend, and any other
        /// tag keeps its normalized version with an automatic backend choice. A null config does
        /// nothing.
        /// </summary>
        private void ApplyRhinoSelectionToConfig(AgentConfig config)
        {
            if (config == null) return;
            string tag = (CB_RhinoVersion.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.Equals(tag, "official", StringComparison.OrdinalIgnoreCase))
            {
                config.PreferredRhinoMajorVersion = "8";
                config.ActiveRhinoBackendId = "rhino_official_mcneel";
            }
            else if (string.Equals(tag, "7", StringComparison.OrdinalIgnoreCase))
            {
                config.PreferredRhinoMajorVersion = "auto";
                config.ActiveRhinoBackendId = "rhino_legacy";
            }
            else
            {
                config.PreferredRhinoMajorVersion = GetSelectedRhinoVersion();
                config.ActiveRhinoBackendId = "auto";
            }
        }

        /// <summary>
        /// Ignored while the tool UI is being filled from code. Otherwise it saves the new backend
        /// choice, rebuilds the skill manager and reloads the tool section; that reload sets the
        /// combo again under the loading flag, so this handler does not run again.
        /// </summary>
        private void CB_RhinoVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingToolUI) return;
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;
            ApplyRhinoSelectionToConfig(config);
            RhinoMcpBackends.EnsureDefaults(config);
            agentAssist?.SaveAgentSettings(saveHistory: false);
            agentAssist?.ResetSkillManager();
            LoadToolServersToUI();
        }


        /// <summary>
        /// When any presentation app is running, a process named POWERPNT picks the PowerPoint text
        /// and anything else picks the WPS text.
        /// </summary>
        private void UpdatePptStatus()
        {
            if (PptNativeBridge.IsAnyPresentationAppRunning())
            {
                bool isPowerPoint = System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length > 0;
                TB_PptStatus.Text = isPowerPoint
                    ? GetText("AgentSidebar_PptDetected", "PowerPoint detected")
                    : GetText("AgentSidebar_WpsDetected", "WPS detected");
            }
            else
            {
                TB_PptStatus.Text = GetText("AgentSidebar_PptNotRunning", "PowerPoint/WPS not running");
            }
        }

        /// <summary>
        /// Shows the diagnostics panel only when its checkbox is checked, and starts a new
        /// diagnostic each time it becomes or stays visible.
        /// </summary>
        private void UpdatePythonRuntimeDiagnosticsVisibility()
        {
            bool visible = CB_ShowPythonRuntimeDiagnostics != null &&
                           CB_ShowPythonRuntimeDiagnostics.IsChecked == true;
            if (G_PythonRuntimeDiagnostics != null)
                G_PythonRuntimeDiagnostics.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
                RefreshPythonRuntimeDiagnosticsAsync();
        }

        /// <summary>
        /// Shows a placeholder, runs the diagnostic on the thread pool, and posts the result to the
        /// dispatcher. A faulted task or a null result shows the base exception's message in the
        /// error colour; otherwise the colour depends on whether the bundled runtime is in use.
        /// </summary>
        private void RefreshPythonRuntimeDiagnosticsAsync()
        {
            if (TB_PythonRuntimeDiagnostics == null) return;
            TB_PythonRuntimeDiagnostics.Text = GetText("AgentSidebar_PythonRuntimeChecking", "Checking Python runtime...");
            Task.Run(() => ScriptExecutor.GetPythonRuntimeDiagnostic())
                .ContinueWith(t =>
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (TB_PythonRuntimeDiagnostics == null) return;
                        if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                        {
                            TB_PythonRuntimeDiagnostics.Text = t.Result.Message;
                            TB_PythonRuntimeDiagnostics.Foreground = t.Result.UsesBundled
                                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"))
                                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                        }
                        else
                        {
                            var ex = t.Exception?.GetBaseException();
                            TB_PythonRuntimeDiagnostics.Text = "Python runtime diagnostic failed: " + (ex?.Message ?? "Unknown error");
                            TB_PythonRuntimeDiagnostics.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9534F"));
                        }
                    }));
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Saves the checkbox value to the config only when an agent is available, but updates the
        /// panel's visibility either way.
        /// </summary>
        private void CB_ShowPythonRuntimeDiagnostics_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingToolUI) return;
            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                config.ShowPythonRuntimeDiagnostics = CB_ShowPythonRuntimeDiagnostics.IsChecked == true;
                agentAssist?.SaveAgentSettings(saveHistory: false);
            }
            UpdatePythonRuntimeDiagnosticsVisibility();
        }

        private void Btn_RefreshPythonRuntimeDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            RefreshPythonRuntimeDiagnosticsAsync();
        }

        #endregion

        #region BlenderMCP

        /// <summary>
        /// Installs into the first detected Blender path only. On success both install flags are
        /// set to true without probing again; on failure both are set to false, so the row offers
        /// Install again.
        /// </summary>
        private void Btn_InstallBlenderAddon_Click(object sender, RoutedEventArgs e)
        {
            var blenderPaths = BlenderAddonInstaller.DetectBlenderPaths();
            if (blenderPaths.Count == 0)
            {
                MessageBoxUtils.UCError(GetText("AgentSidebar_BlenderNotDetectedErr", "Blender not detected"), this);
                return;
            }
            if (BlenderAddonInstaller.InstallAddon(blenderPaths[0]))
            {
                _blenderAddonInstalled = true;
                _blenderAddonCurrent = true;
                UpdateBlenderInstallButton(BlenderAddonInstaller.AddonInstallState.Installed);
                UpdateBlenderMcpStatusRow();
                MessageBoxUtils.InfoDialog(
                    GetText("AgentSidebar_AddonInstalled", "Addon installed. Please enable it in Blender Preferences > Add-ons."),
                    "Blender");
            }
            else
            {
                _blenderAddonInstalled = false;
                _blenderAddonCurrent = false;
                UpdateBlenderMcpStatusRow();
                MessageBoxUtils.UCError(GetText("AgentSidebar_AddonInstallFailed", "Addon install failed"), this);
            }
        }

        /// <summary>
        /// The bool overloads map true to Installed and false to NotInstalled, so they can never
        /// show the Update label.
        /// </summary>
        private void UpdateBlenderInstallButton(bool installed)
        {
            UpdateBlenderInstallButton(installed
                ? BlenderAddonInstaller.AddonInstallState.Installed
                : BlenderAddonInstaller.AddonInstallState.NotInstalled);
        }

        /// <summary>
        /// NeedsUpdate shows the Update label, Installed shows the installed label, and every other
        /// state shows the Install label.
        /// </summary>
        private void UpdateBlenderInstallButton(BlenderAddonInstaller.AddonInstallState state)
        {
            if (Btn_InstallBlenderAddon == null) return;
            if (state == BlenderAddonInstaller.AddonInstallState.NeedsUpdate)
                Btn_InstallBlenderAddon.Content = GetText("AgentSidebar_Update", "更新");
            else
                Btn_InstallBlenderAddon.Content = state == BlenderAddonInstaller.AddonInstallState.Installed
                    ? GetText("AgentSidebar_Installed", "已安装")
                    : GetText("AgentSidebar_Install", "Install");
        }

        /// <summary>
        /// Installs into the first detected SketchUp version, then reads that version's state back,
        /// so the flags reflect what is on disk after success or failure. A failed install still
        /// marks the addon as not current.
        /// </summary>
        private void Btn_InstallSketchUpMcp_Click(object sender, RoutedEventArgs e)
        {
            var sketchUpPaths = SketchUpMcpInstaller.DetectSketchUpVersions();
            if (sketchUpPaths.Count == 0)
            {
                MessageBoxUtils.UCError(GetText("AgentSidebar_SketchUpNotDetectedErr", "SketchUp not detected"), this);
                return;
            }
            string installVersion = sketchUpPaths[0];
            bool success = SketchUpMcpInstaller.InstallAddon(installVersion);
            var state = SketchUpMcpInstaller.GetAddonInstallState(installVersion);
            if (success)
            {
                _sketchUpAddonInstalled = state != SketchUpMcpInstaller.AddonInstallState.NotInstalled;
                _sketchUpAddonCurrent = state == SketchUpMcpInstaller.AddonInstallState.Installed;
                UpdateSketchUpInstallButton(state);
                UpdateSketchUpMcpStatusRow();
                MessageBoxUtils.InfoDialog(
                    GetText("AgentSidebar_SketchUpAddonInstalled", "SketchUp MCP plugin installed. Restart SketchUp if it is already open."),
                    "SketchUp");
            }
            else
            {
                _sketchUpAddonInstalled = state != SketchUpMcpInstaller.AddonInstallState.NotInstalled;
                _sketchUpAddonCurrent = false;
                UpdateSketchUpInstallButton(state);
                UpdateSketchUpMcpStatusRow();
                MessageBoxUtils.UCError(GetText("AgentSidebar_SketchUpAddonInstallFailed", "SketchUp MCP plugin install failed"), this);
            }
        }

        private void UpdateSketchUpInstallButton(bool installed)
        {
            UpdateSketchUpInstallButton(installed
                ? SketchUpMcpInstaller.AddonInstallState.Installed
                : SketchUpMcpInstaller.AddonInstallState.NotInstalled);
        }

        private void UpdateSketchUpInstallButton(SketchUpMcpInstaller.AddonInstallState state)
        {
            if (Btn_InstallSketchUpMcp == null) return;
            if (state == SketchUpMcpInstaller.AddonInstallState.NeedsUpdate)
                Btn_InstallSketchUpMcp.Content = GetText("AgentSidebar_Update", "更新");
            else
                Btn_InstallSketchUpMcp.Content = state == SketchUpMcpInstaller.AddonInstallState.Installed
                    ? GetText("AgentSidebar_Installed", "已安装")
                    : GetText("AgentSidebar_Install", "Install");
        }

        private void UpdateRhinoInstallButton(bool installed)
        {
            UpdateRhinoInstallButton(installed
                ? RhinoMcpBackends.BackendInstallState.Installed
                : RhinoMcpBackends.BackendInstallState.NotInstalled);
        }

        private void UpdateRhinoInstallButton(RhinoMcpBackends.BackendInstallState state)
        {
            if (Btn_InstallRhinoMcp == null) return;
            if (state == RhinoMcpBackends.BackendInstallState.NeedsUpdate)
                Btn_InstallRhinoMcp.Content = GetText("AgentSidebar_Update", "更新");
            else
                Btn_InstallRhinoMcp.Content = state == RhinoMcpBackends.BackendInstallState.Installed
                    ? GetText("AgentSidebar_Installed", "已安装")
                    : GetText("AgentSidebar_Install", "Install");
        }

        /// <summary>
        /// Runs the backend install in a task while a modal progress window is shown. ShowDialog at
        /// the end blocks this handler but keeps the dispatcher pumping, so the task's posted
        /// callback can close the window. Every exception becomes a failed result, and the window's
        /// token is passed in so the install can be cancelled.
        /// </summary>
        private void Btn_InstallRhinoMcp_Click(object sender, RoutedEventArgs e)
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;
            RhinoMcpBackends.EnsureDefaults(config);

            var foundRhino = RhinoMcpInstaller.DetectRhinoVersions();
            if (foundRhino.Count == 0)
            {
                MessageBoxUtils.HCInfo(GetText("AgentSidebar_RhinoNotDetected", "未检测到 Rhino，请先安装 Rhino 7/8/9。"), "Rhino");
                return;
            }

            Btn_InstallRhinoMcp.IsEnabled = false;
            Btn_InstallRhinoMcp.Content = GetText("AgentSidebar_Installing", "Installing...");

            var win = new ProgressWindow();
            win.SetTitle(RhinoDialogTitle());
            win.SetContent("Configuring Rhino MCP...");
            win.Owner = Window.GetWindow(this);
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Task.Run(async () =>
            {
                RhinoBackendInstallResult result = null;
                try
                {
                    result = await RhinoMcpBackends.InstallActiveBackendAsync(config, win.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    result = new RhinoBackendInstallResult
                    {
                        Success = false,
                        Message = LanguageManager.GetString("Python_Err_Cancelled")
                    };
                }
                catch (PythonUnavailableException pyEx)
                {
                    result = new RhinoBackendInstallResult
                    {
                        Success = false,
                        Message = LanguageManager.GetString(pyEx.MessageKey)
                    };
                }
                catch (Exception ex)
                {
                    result = new RhinoBackendInstallResult { Success = false, Message = ex.Message };
                }

                // The status summary is built on the pool thread from a snapshot, so on success it
                // reflects the backend id the installer reported, not the one stored in the
                // config.
                string rhinoStatus = RhinoMcpBackends.GetStatusSummary(CreateRhinoStatusSnapshot(config, result));
                // Back on the dispatcher: closes the progress window, probes the install state
                // again, and repaints before deciding between the incomplete-install message and
                // the success message.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { win.Close(); } catch { }
                    Btn_InstallRhinoMcp.IsEnabled = true;
                    var installState = RhinoMcpBackends.GetActiveBackendInstallState(config);
                    bool installed = installState != RhinoMcpBackends.BackendInstallState.NotInstalled;
                    bool current = installState == RhinoMcpBackends.BackendInstallState.Installed;
                    UpdateRhinoInstallButton(installState);
                    _rhinoBackendInstalled = installed;
                    _rhinoBackendCurrent = current;
                    UpdateRhinoMcpStatusRow();
                    if (result == null || !result.Success)
                    {
                        TB_RhinoStatus.Text = rhinoStatus;
                        MessageBoxUtils.HCInfo(
                            GetText("AgentSidebar_RhinoInstallIncomplete", "安装未完成:") + "\n" + (result?.Message ?? "Unknown error"),
                            RhinoDialogTitle());
                        return;
                    }
                    RhinoMcpBackends.EnsureDefaults(config);
                    agentAssist?.SaveAgentSettings(saveHistory: false);
                    TB_RhinoStatus.Text = rhinoStatus;
                    agentAssist?.ResetSkillManager();
                    // The legacy backend needs its start command copied into Rhino.
                    string activeBackend = RhinoMcpBackends.ResolveActiveBackendId(config);
                    string copyCmd = string.Equals(activeBackend, "rhino_legacy", StringComparison.OrdinalIgnoreCase)
                        ? RhinoMcpBackends.GetLegacyStartCommand()
                        : "";
                    // The first line depends on whether the installer verified a connection; the
                    // installer's message and any next step follow. The legacy backend also gets
                    // its start command in a copy box.
                    string successBody = (result.ConnectionVerified
                            ? GetText("AgentSidebar_RhinoInstallSuccess", "Rhino MCP 安装成功！")
                            : GetText("AgentSidebar_RhinoInstallNeedsAction", "Rhino MCP 已安装，还需要在 Rhino 中启动连接。"))
                        + "\n\n" + result.Message
                        + (string.IsNullOrWhiteSpace(result.NextStep) ? "" : "\n\n" + GetText("AgentSidebar_NextPrefix", "下一步:") + " " + result.NextStep);
                    if (string.Equals(activeBackend, "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase))
                        MessageBoxUtils.HCInfo(successBody, RhinoDialogTitle());
                    else
                        MessageBoxUtils.InfoWithCopy(successBody,
                            copyCmd,
                            RhinoDialogTitle(),
                            GetText("AgentSidebar_CopyCommand", "复制指令"));
                }));
            });

            win.ShowDialog();
        }

        /// <summary>
        /// Copies only the Rhino-related fields into a new config, with defaults when the source is
        /// null. The server list is shared by reference, not copied. A successful result with a
        /// backend id overrides the active backend in the snapshot.
        /// </summary>
        private static AgentConfig CreateRhinoStatusSnapshot(AgentConfig source, RhinoBackendInstallResult installResult)
        {
            var snapshot = new AgentConfig
            {
                RhinoMcpEnabled = source?.RhinoMcpEnabled ?? false,
                PreferredRhinoMajorVersion = source?.PreferredRhinoMajorVersion ?? "auto",
                ActiveRhinoBackendId = source?.ActiveRhinoBackendId ?? "auto",
                McpServers = source?.McpServers ?? new List<McpServerConfig>()
            };
            if (installResult != null && installResult.Success && !string.IsNullOrWhiteSpace(installResult.BackendId))
                snapshot.ActiveRhinoBackendId = installResult.BackendId;
            return snapshot;
        }

        private void Btn_RefreshPptStatus_Click(object sender, RoutedEventArgs e)
        {
            UpdatePptStatus();
        }

        /// <summary>
        /// Collects the Rhino and Yak executables that exist under each detected install path,
        /// skipping paths that contain a percent sign or a double quote because they are placed
        /// inside a quoted command line, and removing duplicates. It then adds an inbound and an
        /// outbound allow rule for each file in a single elevated shell.
        /// </summary>
        private void Btn_RhinoFirewall_Click(object sender, RoutedEventArgs e)
        {
            var exes = new List<string>();
            try
            {
                foreach (var rhino in RhinoMcpInstaller.DetectRhinoVersions())
                {
                    if (string.IsNullOrWhiteSpace(rhino.InstallPath)) continue;
                    foreach (var rel in new[] { @"System\Rhino.exe", "Rhino.exe", @"System\Yak.exe", "Yak.exe" })
                    {
                        string p = System.IO.Path.Combine(rhino.InstallPath, rel);
                        if (p.IndexOf('%') >= 0 || p.IndexOf('"') >= 0) continue;
                        if (System.IO.File.Exists(p) && !exes.Contains(p))
                            exes.Add(p);
                    }
                }
            }
            catch { }

            if (exes.Count == 0)
            {
                MessageBoxUtils.HCInfo("未检测到 Rhino 安装路径,无法自动放行。请手动在 Windows 防火墙放行 Rhino 8.exe + Yak.exe。", "防火墙");
                return;
            }

            var cmds = new List<string>();
            int i = 0;
            foreach (var exe in exes)
            {
                // Rule names are numbered in collection order, so each executable gets its own
                // pair of rules.
                string name = "ObnoRex RhinoMCP " + (i++);
                cmds.Add($"netsh advfirewall firewall add rule name=\"{name} in\" dir=in action=allow program=\"{exe}\" enable=yes profile=any");
                cmds.Add($"netsh advfirewall firewall add rule name=\"{name} out\" dir=out action=allow program=\"{exe}\" enable=yes profile=any");
            }

            try
            {
                string cmdExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                // Verb "runas" with shell execution asks for elevation; the commands are joined
                // with "&" so one elevated shell runs them all. Process.Start throws if the
                // elevation prompt is declined, which lands in the catch below.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = cmdExe,
                    Arguments = "/c " + string.Join(" & ", cmds),
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                System.Diagnostics.Process.Start(psi);
                MessageBoxUtils.HCInfo("已请求管理员权限为以下程序添加防火墙放行规则(请在 UAC 弹窗点\"是\"):\n\n"
                    + string.Join("\n", exes), "防火墙");
            }
            catch (Exception ex)
            {
                MessageBoxUtils.HCInfo("放行失败(可能未授予管理员权限):" + ex.Message, "防火墙");
            }
        }

        #endregion

        #region Load/Unload

        /// <summary>
        /// Reloads settings every time the control is loaded and has an agent, even if they were
        /// loaded before.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (agentAssist != null)
            {
                LoadSettingsFromConfig();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Header Click Handlers

        private void Header_LlmMode_Click(object sender, MouseButtonEventArgs e)
        {
            // The LLM mode section stays hidden.
            HideLlmModeSection();
        }

        /// <summary>
        /// Toggles the skills list between visible and collapsed and switches the chevron glyph to
        /// match; Header_Tools_Click does the same for the tools section.
        /// </summary>
        private void Header_Skills_Click(object sender, MouseButtonEventArgs e)
        {
            bool isVisible = IC_Skills.Visibility == Visibility.Visible;
            IC_Skills.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            Chevron_Skills.Text = isVisible ? "▸" : "▾";
        }

        private void Header_Tools_Click(object sender, MouseButtonEventArgs e)
        {
            bool isVisible = SP_ToolsContent.Visibility == Visibility.Visible;
            SP_ToolsContent.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            Chevron_Tools.Text = isVisible ? "▸" : "▾";
        }

        #endregion
    }
}
