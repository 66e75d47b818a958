namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A 3D model record of the cloud history; Id is the key for the model's download address.
    /// </summary>
    public class CloudModelHistoryItem
    {
        public int Id { get; set; }
        public string TaskId { get; set; } = "";
        public string ApiType { get; set; } = "";
        public string ThumbnailUrl { get; set; } = "";
        public long AddTime { get; set; }
    }
}
