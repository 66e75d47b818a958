namespace AIDesktopTools.Agent
{
    /// <summary>
    /// One tool a skill offers, as the tool list and the prompt show it.
    /// </summary>
    public class SkillToolInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    /// <summary>
    /// One tool a native application bridge offers.
    /// </summary>
    public class NativeToolDefinition
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }
}
