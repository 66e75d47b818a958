namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One enable switch per tool, keyed by SkillId.
    /// </summary>
    public class SkillConfig
    {
        /// <summary>
        /// 工具唯一标识
        /// </summary>
        public string SkillId { get; set; } = "";

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
