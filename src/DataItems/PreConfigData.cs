namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// An entry of the window render's template list: a saved SD web UI template file, the
    /// "NOT_USE" entry, or an action (type "action") such as "API-SD3".
    /// </summary>
    public class PreConfigData
    {
        public string title { get; set; } = "";
        public string path { get; set; } = "";
        public string type { get; set; } = "";
    }
}
