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
    /// The local render history: a JSON list under the save folder, newest first, at most MaxCount entries.
    /// </summary>
    public static class RenderHistoryStore
    {
        public const int MaxCount = 200;
        private static readonly object locker = new object();

        private static string FilePath
        {
            get { return Path.Combine(Config.get().SaveImgPath, "history", "render_history.json"); }
        }

        public static List<RenderHistoryItem> GetHistoryItems()
        {
            lock (locker)
            {
                return Load();
            }
        }

        /// <summary>
        /// Records one render at the top of the list; no thumbnail is made, so the output file serves as one.
        /// </summary>
        public static void AddHistory(string output, string prompt, string modelName)
        {
            var item = new RenderHistoryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                OutputImagePath = output ?? "",
                ThumbnailPath = output ?? "",
                Prompt = prompt ?? "",
                ModelName = modelName ?? "",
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
                    Trace.WriteLine("RenderHistoryStore save failed: " + ex.Message);
                }
            }
            MsgBroadcaster.Broadcast(new MsgBroadcastData { Action = MsgBroadcastAction.RenderHistoryUpdated });
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list.
        /// </summary>
        private static List<RenderHistoryItem> Load()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    var items = JsonConvert.DeserializeObject<List<RenderHistoryItem>>(File.ReadAllText(path));
                    if (items != null)
                    {
                        items.RemoveAll(x => x == null);
                        return items;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("RenderHistoryStore load failed: " + ex.Message);
            }
            return new List<RenderHistoryItem>();
        }
    }
}
