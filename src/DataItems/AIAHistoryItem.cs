namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One chat round in the history list: its first message as title, under a time range.
    /// </summary>
    public class AIAHistoryItem
    {
        public string Title { get; set; } = "";
        public long ChatRound { get; set; }
        public string DateTimeType { get; set; } = "";
    }
}
