namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A video length choice: Duration is the seconds sent to the server, Title what the list shows.
    /// </summary>
    public class DurationItem
    {
        public string Duration { get; set; } = "";
        public string Title { get; set; } = "";
    }
}
