using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The image-to-description history: a JSON list under the save folder, newest first, at most
    /// MaxCount entries.
    /// </summary>
    public static class Img2DescHistoryStore
    {
        public const int MaxCount = 200;
        private static readonly JsonHistoryFile<Img2DescHistoryItem> file = new JsonHistoryFile<Img2DescHistoryItem>("img2desc_history.json", MaxCount);

        public static List<Img2DescHistoryItem> GetHistoryItems()
        {
            return file.Load();
        }

        public static void AddHistory(string content, string imagePath)
        {
            var item = new Img2DescHistoryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Content = content ?? "",
                ImagePath = imagePath ?? "",
                Timestamp = DateTimeUtils.GetNowTimestamp()
            };
            file.Add(item);
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Raised after each change, so an open history panel reloads.
        /// </summary>
        public static event Action HistoryChanged;
    }
}
