/*
 * Holds run settings and event handlers for an agent request and hands them to an IAgentProvider,
 * which does the actual work. Settings are collected through chainable With* methods; RunAsync
 * then copies them into an AgentProviderExecutionOptions and the handlers into an
 * AgentRunnerCallbacks, and returns whatever the provider's ExecuteAsync produces. The small
 * classes here carry data between runner and provider.
 */
using AIDesktopTools.DataItems;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    public class AgentRunResult
    {
        /// <summary>
        /// Defaults describe a single completed round with empty output.
        /// </summary>
        public string StopReason { get; set; } = "completed";
        public int RoundsUsed { get; set; } = 1;
        public string FinalOutput { get; set; } = "";
    }

    /// <summary>
    /// 对话历史消息
    /// </summary>
    public class ConversationMessage
    {
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
    }

    public class AgentProviderExecutionOptions
    {
        public string Model { get; set; } = "";
        /// <summary>
        /// These defaults match the AgentRunner fields below.
        /// </summary>
        public int MaxTokens { get; set; } = 4096;
        public int MaxRounds { get; set; } = 20;
        public int MaxToolCallsPerRound { get; set; } = 4;
        public string SystemPrompt { get; set; } = "";

        /// <summary>对话历史（每轮完整保留，继续发送给 API）</summary>
        public List<ConversationMessage> ConversationHistory { get; set; }

        /// <summary>对话ID（用于后台清理缓存）</summary>
        public string ConversationId { get; set; }

        /// <summary>当前对话的参考图URL列表（用于背景自动注入工具参数）</summary>
        public List<string> ImageUrls { get; set; }
    }

    public class AgentRunnerCallbacks
    {
        public Action<int> OnRoundStart { get; set; }
        public Action<string> OnTextChunk { get; set; }
        public Action<string> OnThinkingChunk { get; set; }
        public Action<string> OnToolCallPreparing { get; set; }
        public Action<ToolCallInfo> OnToolCall { get; set; }
        public Action<string, string> OnToolResult { get; set; }
        public Action<string> OnError { get; set; }
    }

    public class AgentRunner
    {
        private readonly IAgentProvider provider;
        private readonly ToolRouter toolRouter;

        public Action<int> OnRoundStart { get; set; }
        public Action<string> OnTextChunk { get; set; }
        public Action<string> OnThinkingChunk { get; set; }
        public Action<string> OnToolCallPreparing { get; set; }
        public Action<ToolCallInfo> OnToolCall { get; set; }
        public Action<string, string> OnToolResult { get; set; }
        public Action<string> OnError { get; set; }

        private string model = "";
        private int maxTokens = 4096;
        private int maxRounds = 20;
        private int maxToolCallsPerRound = 4;
        private string systemPrompt = "";

        private List<ConversationMessage> conversationHistory;
        private string conversationId;
        private List<string> imageUrls;

        public AgentRunner(IAgentProvider provider, ToolRouter toolRouter)
        {
            this.provider = provider;
            // A null router is replaced by a new default instance, so the field is never null.
            this.toolRouter = toolRouter ?? new ToolRouter();
        }

        #region 链式调用配置

        public AgentRunner WithModel(string model)
        {
            // Null becomes an empty string, so the options never carry a null model.
            this.model = model ?? "";
            return this;
        }

        public AgentRunner WithMaxTokens(int maxTokens)
        {
            // Zero or negative values restore the default instead of being kept, so a limit of 0
            // cannot be set; the other numeric setters follow the same rule.
            this.maxTokens = maxTokens > 0 ? maxTokens : 4096;
            return this;
        }

        public AgentRunner WithMaxRounds(int maxRounds)
        {
            this.maxRounds = maxRounds > 0 ? maxRounds : 20;
            return this;
        }

        public AgentRunner WithMaxToolCallsPerRound(int max)
        {
            this.maxToolCallsPerRound = max > 0 ? max : 4;
            return this;
        }

        public AgentRunner WithSystemPrompt(string systemPrompt)
        {
            this.systemPrompt = systemPrompt ?? "";
            return this;
        }

        /// <summary>
        /// 设置对话历史，每轮完整保留
        /// </summary>
        public AgentRunner WithConversationHistory(List<ConversationMessage> history)
        {
            // Stored by reference, not copied; the provider receives this same list object.
            this.conversationHistory = history;
            return this;
        }

        public AgentRunner WithConversationId(string id)
        {
            this.conversationId = id;
            return this;
        }

        /// <summary>
        /// 设置当前对话的参考图URL列表，用于 Agent 自动替换工具参数中的 image_url
        /// </summary>
        public AgentRunner WithImageUrls(List<string> urls)
        {
            // Like the history, stored by reference; null is allowed and passed on as null.
            this.imageUrls = urls;
            return this;
        }

        #endregion

        public async Task<AgentRunResult> RunAsync(string requirement, CancellationToken cancellationToken)
        {
            // Checked at run time rather than in the constructor, so a runner can be built without
            // a provider but cannot run.
            if (provider == null)
                throw new InvalidOperationException("Agent provider is not configured.");

            // A fresh options object is built per call from the current field values, so later
            // With* calls affect only later runs.
            AgentProviderExecutionOptions options = new AgentProviderExecutionOptions
            {
                Model = model,
                MaxTokens = maxTokens,
                MaxRounds = maxRounds,
                MaxToolCallsPerRound = maxToolCallsPerRound,
                SystemPrompt = systemPrompt,
                ConversationHistory = conversationHistory,
                ConversationId = conversationId,
                ImageUrls = imageUrls
            };

            // Handlers are copied at this moment; assigning a new handler while a run is in
            // progress does not reach that run.
            AgentRunnerCallbacks callbacks = new AgentRunnerCallbacks
            {
                OnRoundStart = OnRoundStart,
                OnTextChunk = OnTextChunk,
                OnThinkingChunk = OnThinkingChunk,
                OnToolCallPreparing = OnToolCallPreparing,
                OnToolCall = OnToolCall,
                OnToolResult = OnToolResult,
                OnError = OnError
            };

            // A null requirement is sent as an empty string; exceptions and cancellation from the
            // provider propagate to the caller.
            return await provider.ExecuteAsync(
                requirement ?? "",
                options,
                callbacks,
                cancellationToken);
        }
    }
}
