using System;
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One finished edit-tool run kept in the local edit history; Timestamp holds Unix seconds.
    /// </summary>
    public class EditHistoryItem
    {
        public string Id { get; set; }
        public string InputImagePath { get; set; }
        public string OutputImagePath { get; set; }
        public string ThumbnailPath { get; set; }
        public string Prompt { get; set; }
        public string ToolApiName { get; set; }
        public string ToolTitle { get; set; }
        public long Timestamp { get; set; }

        /// <summary>
        /// The thumbnail when one is set, otherwise the output file itself.
        /// </summary>
        [JsonIgnore]
        public string PreviewImagePath => string.IsNullOrEmpty(ThumbnailPath) ? OutputImagePath : ThumbnailPath;

        [JsonIgnore]
        public DateTime CreatedAt => DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;

        /// <summary>
        /// The prompt on one line, cut to 80 characters plus an ellipsis.
        /// </summary>
        [JsonIgnore]
        public string PromptPreview
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Prompt))
                {
                    return string.Empty;
                }
                var text = Prompt.Replace("\r", "").Replace("\n", " ");
                return text.Length <= 80 ? text : text.Substring(0, 80) + "...";
            }
        }
    }
}
