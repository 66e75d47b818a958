using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// What the edit and render histories' items share: one result image, its prompt and when it
    /// was made (Unix seconds).
    /// </summary>
    public class HistoryImageItem
    {
        public string Id { get; set; }
        public string OutputImagePath { get; set; }
        public string ThumbnailPath { get; set; }
        public string Prompt { get; set; }
        public long Timestamp { get; set; }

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
