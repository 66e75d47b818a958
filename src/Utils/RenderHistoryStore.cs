using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The local render history: a JSON list under the save folder, newest first, at most MaxCount entries.
    /// </summary>
    public static class RenderHistoryStore
    {
        public const int MaxCount = 200;
        private static readonly JsonHistoryFile<RenderHistoryItem> file = new JsonHistoryFile<RenderHistoryItem>("render_history.json", MaxCount);

        public static List<RenderHistoryItem> GetHistoryItems()
        {
            return file.Load();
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
                Timestamp = DateTimeUtils.GetNowTimestamp()
            };
            file.Add(item);
            MsgBroadcaster.Broadcast(new MsgBroadcastData { Action = MsgBroadcastAction.RenderHistoryUpdated });
        }
    }
}
