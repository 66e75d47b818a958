namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One finished render kept in the local render history.
    /// </summary>
    public class RenderHistoryItem : HistoryImageItem
    {
        public string ModelName { get; set; }
    }
}
