using System;
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One finished edit-tool run kept in the local edit history.
    /// </summary>
    public class EditHistoryItem : HistoryImageItem
    {
        public string InputImagePath { get; set; }
        public string ToolApiName { get; set; }
        public string ToolTitle { get; set; }

        /// <summary>
        /// The thumbnail when one is set, otherwise the output file itself.
        /// </summary>
        [JsonIgnore]
        public string PreviewImagePath => string.IsNullOrEmpty(ThumbnailPath) ? OutputImagePath : ThumbnailPath;

        [JsonIgnore]
        public DateTime CreatedAt => DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;
    }
}
