/*
 * Stores one saved description with a Unix-seconds timestamp and derives display values from it;
 * the derived properties are JsonIgnore so only Id, Content, Timestamp and ImagePath are
 * serialized.
 */
using System;
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    public class Img2DescHistoryItem
    {
        public string Id { get; set; }
        public string Content { get; set; }
        public long Timestamp { get; set; }

        /// <summary>
        /// 描述对应的图片本地路径，可为空。
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// 本地时间（由 Timestamp 计算，不参与序列化）
        /// </summary>
        [JsonIgnore]
        public DateTime CreatedAt => DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;

        /// <summary>
        /// Local time on a 24-hour clock, to the minute and without seconds.
        /// </summary>
        [JsonIgnore]
        public string DisplayTime => CreatedAt.ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// 列表预览文本，限制长度。
        /// </summary>
        [JsonIgnore]
        public string PreviewText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Content))
                {
                    return string.Empty;
                }

                // Line breaks become spaces, with a CRLF pair turning into one space, before the
                // 80-character cut, so a 100-character text shows its first 80 characters plus
                // "...", 83 in all; empty or whitespace-only content gives an empty string.
                var text = Content.Replace("\r", "").Replace("\n", " ");
                if (text.Length <= 80)
                {
                    return text;
                }
                return text.Substring(0, 80) + "...";
            }
        }
    }
}
