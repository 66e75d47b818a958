#nullable enable
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 技能接口 — 技能是工具的组合，Agent 可以调用的高层能力模块
    /// 每个技能暴露一组工具（Function Calling tools）
    /// </summary>
    public interface ISkill
    {
        /// <summary>技能唯一标识</summary>
        string SkillId { get; }

        /// <summary>技能显示名称</summary>
        string DisplayName { get; }

        /// <summary>技能描述（告诉 Agent 这个技能能做什么）</summary>
        string Description { get; }

        /// <summary>技能分类</summary>
        string Category { get; }

        /// <summary>是否需要连接</summary>
        bool RequiresConnection { get; }

        /// <summary>技能是否已准备就绪</summary>
        bool IsReady { get; }

        /// <summary>初始化技能</summary>
        Task<string> InitializeAsync(CancellationToken ct);

        /// <summary>注册技能提供的工具到工具路由器</summary>
        void RegisterTools(ToolRouter router);

        /// <summary>获取技能提供的工具列表描述</summary>
        List<SkillToolInfo> GetToolDescriptions();

        /// <summary>获取工具的显示名称（用于UI显示）</summary>
        string GetToolDisplayName(string toolName);

        /// <summary>关闭技能，释放资源</summary>
        void Shutdown();
    }
}
