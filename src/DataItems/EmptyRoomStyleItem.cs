namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A design style choice of the room redesign panels; Title is the localized name sent to the server.
    /// </summary>
    public class EmptyRoomStyleItem
    {
        public string Title { get; set; } = "";
    }
}
