namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A room type choice of the room redesign panels; Title is the localized name sent to the server.
    /// </summary>
    public class EmptyRoomTypeItem
    {
        public string Title { get; set; } = "";
    }
}
