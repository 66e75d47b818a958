/*
 * Holds the items of one displayed row and updates them in place, so only positions whose value
 * changed raise collection notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// 历史记录行组合项。Items 内容在行重建时同步刷新。
    /// </summary>
    public sealed class HistoryRow<T>
    {
        public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

        /// <summary>
        /// Syncs Items to items in three steps: replace entries that differ by default equality in
        /// the shared prefix, drop surplus tail entries, append new ones. E.g. Items [a,b,c] and
        /// items [a,x] replace b with x, then remove c; a is untouched.
        /// </summary>
        internal void UpdateItems(IReadOnlyList<T> items)
        {
            int removeAt = Math.Min(Items.Count, items.Count);
            for (int i = 0; i < removeAt; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(Items[i], items[i]))
                    Items[i] = items[i];
            }
            while (Items.Count > items.Count)
                Items.RemoveAt(Items.Count - 1);
            for (int i = Items.Count; i < items.Count; i++)
                Items.Add(items[i]);
        }
    }
}
