using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AIDesktopTools.DataItems;
using Newtonsoft.Json;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The image-to-description history: a JSON list under the save folder, newest first, at most
    /// MaxCount entries.
    /// </summary>
    public static class Img2DescHistoryStore
    {
        public const int MaxCount = 200;
        private static readonly object locker = new object();

        private static string FilePath
        {
            get { return Path.Combine(Config.get().SaveImgPath, "history", "img2desc_history.json"); }
        }

        public static List<Img2DescHistoryItem> GetHistoryItems()
        {
            lock (locker)
            {
                return Load();
            }
        }

        public static void AddHistory(string content, string imagePath)
        {
            var item = new Img2DescHistoryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Content = content ?? "",
                ImagePath = imagePath ?? "",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            lock (locker)
            {
                var items = Load();
                items.Insert(0, item);
                if (items.Count > MaxCount)
                {
                    items.RemoveRange(MaxCount, items.Count - MaxCount);
                }
                Save(items);
            }
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Raised after each change, so an open history panel reloads.
        /// </summary>
        public static event Action HistoryChanged;

        private static void Save(List<Img2DescHistoryItem> items)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(items, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Img2DescHistoryStore save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list.
        /// </summary>
        private static List<Img2DescHistoryItem> Load()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    var items = JsonConvert.DeserializeObject<List<Img2DescHistoryItem>>(File.ReadAllText(path));
                    if (items != null)
                    {
                        items.RemoveAll(x => x == null);
                        return items;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Img2DescHistoryStore load failed: " + ex.Message);
            }
            return new List<Img2DescHistoryItem>();
        }
    }
}
