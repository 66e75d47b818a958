using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using Newtonsoft.Json;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The local edit history: a JSON list under the save folder, newest first, at most MaxCount entries.
    /// </summary>
    public static class EditHistoryStore
    {
        public const int MaxCount = 200;
        private static readonly object locker = new object();

        private static string FilePath
        {
            get { return Path.Combine(Config.get().SaveImgPath, "history", "edit_history.json"); }
        }

        public static List<EditHistoryItem> GetHistoryItems()
        {
            lock (locker)
            {
                return Load();
            }
        }

        /// <summary>
        /// Records one result at the top of the list; no thumbnail is made, so the output file serves as one.
        /// </summary>
        public static void AddHistory(string input, string output, string prompt, string genType, string genTypeText)
        {
            var item = new EditHistoryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                InputImagePath = input ?? "",
                OutputImagePath = output ?? "",
                ThumbnailPath = output ?? "",
                Prompt = prompt ?? "",
                ToolApiName = genType ?? "",
                ToolTitle = genTypeText ?? "",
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
                try
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JsonConvert.SerializeObject(items, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("EditHistoryStore save failed: " + ex.Message);
                }
            }
            MsgBroadcaster.Broadcast(new MsgBroadcastData { Action = MsgBroadcastAction.EditHistoryUpdated });
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list.
        /// </summary>
        private static List<EditHistoryItem> Load()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    var items = JsonConvert.DeserializeObject<List<EditHistoryItem>>(File.ReadAllText(path));
                    if (items != null)
                    {
                        items.RemoveAll(x => x == null);
                        return items;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EditHistoryStore load failed: " + ex.Message);
            }
            return new List<EditHistoryItem>();
        }
    }
}
