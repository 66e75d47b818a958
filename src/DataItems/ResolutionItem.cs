namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A video resolution choice: Resolution is the line count sent to the server, Title what the list shows.
    /// </summary>
    public class ResolutionItem
    {
        public string Resolution { get; set; } = "";
        public string Title { get; set; } = "";
    }
}
