#nullable enable
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Agent 提供者接口。
    /// </summary>
    public interface IAgentProvider
    {
        /// <summary>
        /// 执行 Agent 任务。
        /// </summary>
        Task<AgentRunResult> ExecuteAsync(
            string requirement,
            AgentProviderExecutionOptions options,
            AgentRunnerCallbacks callbacks,
            CancellationToken cancellationToken);
    }
}
