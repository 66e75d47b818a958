using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Agent;
using AIDesktopTools.Agent.Skills;
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Utils;
using Newtonsoft.Json;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// The AI assistant page: a conversation with the design agent, which calls the enabled skills'
    /// tools. Its side panel (AIA_AgentSidebar) holds the settings and the saved conversations.
    /// </summary>
    public partial class AIAgentAssist : UserControl, IAIAChatHost
    {
        private MainWindow mainWindow;
        private AIA_AgentSidebar sidebar;
        private AgentConfig agentConfig;
        private SkillManager skillManager;
        private CancellationTokenSource runCancel;
        /// <summary>
        /// 0 means no conversation has started. Send then sets it to the current Unix time in
        /// milliseconds, which keys the chat round.
        /// </summary>
        private long chatRound = 0;
        /// <summary>
        /// Always "conv_" + chatRound, in both Send and LoadHistory.
        /// </summary>
        private string conversationId = "";
        /// <summary>
        /// Only finished exchanges; a running one is added after its answer ends.
        /// </summary>
        private readonly List<ConversationMessage> conversationHistory = new List<ConversationMessage>();
        private readonly List<string> attachedImages = new List<string>();
        /// <summary>
        /// Messages waiting to be written by SaveAgentSettings.
        /// </summary>
        private readonly List<AIAChatMsgItem> unsavedMessages = new List<AIAChatMsgItem>();

        public ObservableCollection<AIAChatMsgItem> ChatMsgItems { get; } = new ObservableCollection<AIAChatMsgItem>();

        private static string AgentConfigPath => Path.Combine(SysUtils.GetAppRootPath(), "agent_config.json");

        public AIAgentAssist()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Loads the agent settings and skills once; every call puts the side panel back.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // A null agentConfig marks the first call; settings and skills load only then.
            if (agentConfig == null)
            {
                agentConfig = LoadAgentConfig();
                ResetSkillManager();
                // Not awaited; skills connect in the background.
                _ = ReconnectSkillsAsync();
            }
            if (sidebar == null)
            {
                sidebar = new AIA_AgentSidebar();
            }
            // Set on every call, while the side panel itself is created only once.
            mainWindow.SetColWindowContent(sidebar);
            sidebar.doInit(this);
            mainWindow.showExpendIcon(true);
        }

        public AgentConfig GetAgentConfig()
        {
            return agentConfig;
        }

        public SkillManager GetSkillManager()
        {
            return skillManager;
        }

        private static AgentConfig LoadAgentConfig()
        {
            try
            {
                if (File.Exists(AgentConfigPath))
                {
                    var config = JsonConvert.DeserializeObject<AgentConfig>(File.ReadAllText(AgentConfigPath));
                    if (config != null)
                    {
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[AIAgentAssist] agent config unreadable: " + ex.Message);
            }
            // A missing, unreadable or null file all give the default settings; the error is only
            // traced.
            return AgentConfig.CreateDefault();
        }

        /// <summary>
        /// Saves the agent settings with the skills' enabled states; with saveHistory the finished
        /// messages not yet in the chat history are written there too.
        /// </summary>
        public void SaveAgentSettings(bool saveHistory = true)
        {
            if (agentConfig == null)
            {
                return;
            }
            if (skillManager != null)
            {
                // The enabled states are copied in first, so the file holds the current ones.
                agentConfig.Skills = skillManager.SaveConfig();
            }
            try
            {
                // A failed write is only traced; the history below is still saved.
                File.WriteAllText(AgentConfigPath, JsonConvert.SerializeObject(agentConfig, Formatting.Indented));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[AIAgentAssist] agent config not saved: " + ex.Message);
            }
            if (saveHistory)
            {
                foreach (AIAChatMsgItem item in unsavedMessages)
                {
                    new ChatHistoryTable().Add(item);
                }
                // Cleared after writing, so a later save adds no duplicate.
                unsavedMessages.Clear();
            }
        }

        /// <summary>
        /// Builds the skills anew from the settings; the old ones are shut down first. Each enabled
        /// design program joins as a skill: SketchUp through its native bridge, the others as MCP
        /// servers (Rhino's active backend while Rhino is on, each entry configured on a copy).
        /// </summary>
        public void ResetSkillManager()
        {
            // The old skills are disposed first, so their connections close before new skills for
            // the same servers start.
            skillManager?.Dispose();
            skillManager = new SkillManager();
            skillManager.Register(new DesignRenderSkill());
            skillManager.Register(new Modeling3DSkill());
            skillManager.Register(new PptxSkill());
            skillManager.Register(new XlsxSkill());
            skillManager.Register(new PdfSkill());
            skillManager.Register(new TextFileSkill());
            skillManager.Register(new WebSearchSkill());
            // Rhino comes from its own backend choice, not from the loop below. agentConfig may be
            // null here.
            McpServerConfig rhino = RhinoMcpBackends.GetActiveServer(agentConfig);
            if (rhino != null)
            {
                skillManager.Register(new McpSkill(rhino));
            }
            foreach (McpServerConfig server in agentConfig?.McpServers ?? new List<McpServerConfig>())
            {
                // Disabled entries and "powerpoint" are skipped; PptxSkill is always registered
                // above.
                if (!server.Enabled || string.Equals(server.Id, "powerpoint", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A deep copy by JSON round trip, so ConfigureBlenderMcpServer's changes stay out
                // of the saved settings.
                McpServerConfig entry = JsonConvert.DeserializeObject<McpServerConfig>(JsonConvert.SerializeObject(server));
                BlenderAddonInstaller.ConfigureBlenderMcpServer(entry);
                // SketchUp takes the original entry's Name; every other server gets the copy.
                skillManager.Register(string.Equals(server.Id, "sketchup", StringComparison.OrdinalIgnoreCase)
                    ? new NativeBridgeSkill(new SketchUpNativeBridge(), server.Name)
                    : (ISkill)new McpSkill(entry));
            }
            // Applied after every skill is registered, so a saved state can reach each skill id.
            skillManager.LoadConfig(agentConfig?.Skills);
        }

        /// <summary>
        /// A reconnect forgets the remembered failed connects, so a design program started after this one is reached.
        /// </summary>
        public Task<List<string>> ReconnectSkillAsync(string skillId)
        {
            skillManager.ResetFailedConnections();
            return skillManager.InitializeSkillAsync(skillId, CancellationToken.None);
        }

        public Task<List<string>> ReconnectSkillsAsync()
        {
            skillManager.ResetFailedConnections();
            return skillManager.InitializeEnabledSkillsAsync(CancellationToken.None);
        }

        public void SeedText(string text)
        {
            TB_Input.Text = text ?? "";
            TB_Input.CaretIndex = TB_Input.Text.Length;
            TB_Input.Focus();
        }

        public void SeedAndSend(string text)
        {
            SeedText(text);
            Send();
        }

        /// <summary>
        /// While the main window moves or resizes, the side panel stops polling the design
        /// programs.
        /// </summary>
        public void SetWindowChangeSuspended(bool suspended)
        {
            sidebar?.SetStatusPollingPaused(suspended);
        }

        /// <summary>
        /// Stops a running answer, saves the settings and closes the skills' connections.
        /// </summary>
        public void Shutdown()
        {
            // Cancel only signals. The run's continuation still saves its answer afterwards.
            runCancel?.Cancel();
            SaveAgentSettings();
            skillManager?.Dispose();
            skillManager = null;
        }

        public void LoadHistory(AIAChatRoundItem item)
        {
            // Ignored while an answer runs; runCancel stays set from Send until its continuation
            // ends.
            if (item == null || runCancel != null)
            {
                return;
            }
            // Pending messages of the current conversation are saved before the view switches.
            SaveAgentSettings();
            ChatMsgItems.Clear();
            conversationHistory.Clear();
            chatRound = item.ChatRound;
            conversationId = "conv_" + chatRound;
            foreach (AIAChatMsgItem msg in new ChatHistoryTable().GetHistory(item))
            {
                ChatMsgItems.Add(msg);
                conversationHistory.Add(new ConversationMessage
                {
                    Role = msg.ChatRole == AIAChatRole.Human ? "user" : "assistant",
                    Content = msg.ChatMsg
                });
            }
            SV_Messages.ScrollToEnd();
        }

        private void Btn_NewChat_Click(object sender, RoutedEventArgs e)
        {
            // Refused while an answer runs. conversationId is kept until the next Send starts a
            // new round.
            if (runCancel != null)
            {
                return;
            }
            ChatMsgItems.Clear();
            conversationHistory.Clear();
            attachedImages.Clear();
            TB_Attachments.Text = "";
            // Zero makes the next Send open a new round.
            chatRound = 0;
        }

        private void Btn_Attach_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                // Only files that exist are attached.
                if (isSelected && File.Exists(filename))
                {
                    attachedImages.Add(filename);
                    TB_Attachments.Text = string.Join("  ", attachedImages.Select(Path.GetFileName));
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        private void TB_Input_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift+Return is left to the text box.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                Send();
            }
        }

        /// <summary>
        /// The button sends, or stops the answer that is running.
        /// </summary>
        private void Btn_Send_Click(object sender, RoutedEventArgs e)
        {
            if (runCancel != null)
            {
                runCancel.Cancel();
                return;
            }
            Send();
        }

        private AIAChatMsgItem AddMessage(string role, string text)
        {
            var item = new AIAChatMsgItem { ChatRole = role, ChatMsg = text, ChatMsgDisplay = text, ChatRound = chatRound };
            item.UpdateData();
            ChatMsgItems.Add(item);
            SV_Messages.ScrollToEnd();
            return item;
        }

        /// <summary>
        /// Sends the input to the agent with the conversation so far. The answer streams into a new
        /// message; both messages are saved in the chat history when it ends.
        /// </summary>
        private void Send()
        {
            string text = (TB_Input.Text ?? "").Trim();
            // Nothing is sent for empty input, while an answer runs, or after Shutdown has cleared
            // skillManager.
            if (text.Length == 0 || runCancel != null || skillManager == null)
            {
                return;
            }
            if (chatRound == 0)
            {
                chatRound = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                conversationId = "conv_" + chatRound;
                new ChatRoundTable().Add(chatRound, text);
            }
            TB_Input.Text = "";

            AIAChatMsgItem question = AddMessage(AIAChatRole.Human, text);
            // A copy, so clearing the attachments below doesn't empty the list the run uses.
            List<string> images = new List<string>(attachedImages);
            foreach (string path in images)
            {
                question.AddImageSend(ImageUtils.getImageSource(path));
            }
            attachedImages.Clear();
            TB_Attachments.Text = "";
            unsavedMessages.Add(question);

            AIAChatMsgItem answer = AddMessage(AIAChatRole.AI, "");
            answer.IsRunning = true;
            Btn_Send.Content = LanguageManager.GetString("Agent_Stop");

            // A new router for every send picks up skills enabled or connected since the last one.
            var router = new ToolRouter();
            skillManager.RegisterEnabledTools(router);
            if (skillManager.IsEnabled("image_processing"))
            {
                // The design tools join only while the image_processing skill is enabled.
                DesignTools.RegisterAll(router);
            }
            var runner = new AgentRunner(new AgentChatProvider(GetProviderConfig(), router), router)
                .WithMaxRounds(agentConfig.MaxRounds)
                .WithConversationHistory(new List<ConversationMessage>(conversationHistory))
                .WithConversationId(conversationId);
            // The runner calls back from a worker thread; the UI changes run on the main thread.
            runner.OnTextChunk = chunk => SysUtils.RunOnMain(() =>
            {
                answer.ChatMsg += chunk;
                answer.ChatMsgDisplay = answer.ChatMsg;
                SV_Messages.ScrollToEnd();
            });
            // skillManager may be null after Shutdown; the raw tool name is used then.
            runner.OnToolCall = call => SysUtils.RunOnMain(() => answer.ToolCallStatus = skillManager?.GetToolDisplayName(call.Name) ?? call.Name);
            runner.OnError = error => SysUtils.RunOnMain(() =>
            {
                // An error goes on a new line unless the message is still empty.
                answer.ChatMsg += (answer.ChatMsg.Length > 0 ? "\n" : "") + error;
                answer.ChatMsgDisplay = answer.ChatMsg;
            });

            // Set before the run starts; a non-null runCancel is what marks the page busy.
            runCancel = new CancellationTokenSource();
            CancellationToken token = runCancel.Token;
            Task.Run(async () =>
            {
                // The agent's per-run state lives in this flow: the user's credits, the tools'
                // prices and the attached images.
                AgentContext.Reset();
                AgentContext.CancellationToken = token;
                AgentContext.UserScore = Config.get().UserBaseInfo.LevelScore;
                await AgentPromptProvider.FetchAsync(token);
                var costs = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var cost in AgentPromptProvider.GetToolCosts())
                {
                    // A cost that isn't a whole number counts as 0.
                    costs[cost.Key] = int.TryParse(cost.Value, out int value) ? value : 0;
                }
                AgentContext.ToolCosts = costs;
                AgentContext.SetAttachedImages(images, null);
                await runner.RunAsync(text, token);
            }).ContinueWith(task => SysUtils.RunOnMain(() =>
            {
                if (task.IsFaulted)
                {
                    answer.ChatMsg += task.Exception?.GetBaseException().Message;
                    answer.ChatMsgDisplay = answer.ChatMsg;
                }
                answer.IsRunning = false;
                answer.ToolCallStatus = null;
                // The answer is saved with whatever has streamed so far, even when stopped.
                unsavedMessages.Add(answer);
                SaveAgentSettings();
                // The exchange joins the history only now, so the next send includes it.
                conversationHistory.Add(new ConversationMessage { Role = "user", Content = text });
                conversationHistory.Add(new ConversationMessage { Role = "assistant", Content = answer.ChatMsg });
                // Cleared last; Send, New chat and LoadHistory work again from here.
                runCancel = null;
                Btn_Send.Content = LanguageManager.GetString("Agent_Send");
                MsgBroadcaster.UpdateScoreEvent();
            }));
        }

        /// <summary>
        /// The cloud service signs in with the user's agent token, or the account token when there
        /// is none.
        /// </summary>
        private AgentProviderConfig GetProviderConfig()
        {
            AgentProviderConfig provider = agentConfig.GetProvider(agentConfig.ActiveProviderId);
            UserBaseInfo user = Config.get().UserBaseInfo;
            // A new object, so the stored provider's ApiKey is never overwritten with the user's
            // token.
            return new AgentProviderConfig
            {
                ProviderId = provider.ProviderId,
                DisplayName = provider.DisplayName,
                BaseUrl = provider.BaseUrl,
                Model = provider.Model,
                MaxTokens = provider.MaxTokens,
                ApiKey = provider.ProviderId == "cloud"
                    ? (string.IsNullOrEmpty(user.AgentToken) ? user.Token : user.AgentToken)
                    : provider.ApiKey
            };
        }
    }
}
