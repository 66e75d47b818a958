using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The local edit history: a JSON list under the save folder, newest first, at most MaxCount entries.
    /// </summary>
    public static class EditHistoryStore
    {
        public const int MaxCount = 200;
        private static readonly JsonHistoryFile<EditHistoryItem> file = new JsonHistoryFile<EditHistoryItem>("edit_history.json", MaxCount);

        public static List<EditHistoryItem> GetHistoryItems()
        {
            return file.Load();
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
                Timestamp = DateTimeUtils.GetNowTimestamp()
            };
            file.Add(item);
            MsgBroadcaster.Broadcast(new MsgBroadcastData { Action = MsgBroadcastAction.EditHistoryUpdated });
        }
    }
}
