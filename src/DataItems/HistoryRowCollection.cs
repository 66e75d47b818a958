/*
 * Keeps a flat source collection mirrored as a list of rows holding itemsPerRow items each, for
 * layouts that bind to rows. Attach subscribes to the source and rebuilds every row; each later
 * change rebuilds only from the row holding the earliest affected index to the end, and each row
 * is updated in place through HistoryRow.UpdateItems. Dispose unsubscribes, after which Rows no
 * longer follow the source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// 将扁平 ObservableCollection 实时分组为「每行 N 条」的嵌套视图。
    /// 监听 source.CollectionChanged，在 dispose / detach 前始终与 source 保持同步。
    /// </summary>
    public sealed class HistoryRowCollection<T> : IDisposable
    {
        private readonly int itemsPerRow;
        private ObservableCollection<T> source;

        public ObservableCollection<HistoryRow<T>> Rows { get; } = new ObservableCollection<HistoryRow<T>>();

        public HistoryRowCollection(ObservableCollection<T> source, int itemsPerRow)
        {
            // Checked before Attach because RebuildFrom divides by itemsPerRow.
            if (itemsPerRow <= 0)
                throw new ArgumentOutOfRangeException(nameof(itemsPerRow));

            this.itemsPerRow = itemsPerRow;
            Attach(source);
        }

        /// <summary>切换绑定的数据源。</summary>
        public void Attach(ObservableCollection<T> newSource)
        {
            // Reattaching the same collection returns without a rebuild.
            if (ReferenceEquals(source, newSource))
                return;

            // The old source is unhooked first so its later changes no longer reach this instance.
            if (source != null)
                source.CollectionChanged -= Source_CollectionChanged;

            source = newSource ?? new ObservableCollection<T>();
            source.CollectionChanged += Source_CollectionChanged;
            RebuildAll();
        }

        /// <summary>
        /// Rows are left as they were; since source becomes null, a later Attach hooks a new source
        /// without unhooking anything.
        /// </summary>
        public void Dispose()
        {
            if (source != null)
            {
                source.CollectionChanged -= Source_CollectionChanged;
                source = null;
            }
        }

        private void Source_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset carries no indexes, so all rows are cleared and rebuilt.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                RebuildAll();
                return;
            }

            int affected = GetAffectedIndex(e);
            RebuildFrom(affected);
        }

        /// <summary>取操作影响的最早 item 下标，用于决定从哪行开始重建。</summary>
        private static int GetAffectedIndex(NotifyCollectionChangedEventArgs e)
        {
            // An index of -1 means the event does not report that side; it is mapped to
            // int.MaxValue so Min picks the other one. If neither is reported the result is 0,
            // which rebuilds every row. A Move from 7 to 2 gives 2.
            int oldIdx = e.OldStartingIndex >= 0 ? e.OldStartingIndex : int.MaxValue;
            int newIdx = e.NewStartingIndex >= 0 ? e.NewStartingIndex : int.MaxValue;
            int affected = Math.Min(oldIdx, newIdx);
            return affected == int.MaxValue ? 0 : affected;
        }

        private void RebuildAll()
        {
            Rows.Clear();
            RebuildFrom(0);
        }

        private void RebuildFrom(int itemIndex)
        {
            // Ceiling division: 10 items at 4 per row give (10 + 3) / 4 = 3 rows, the last holding
            // 10 - 8 = 2 items. Rows before startRow are kept because a change at itemIndex cannot
            // shift items before it; e.g. itemIndex 5 starts at row 1.
            int totalRows = (source.Count + itemsPerRow - 1) / itemsPerRow;
            int startRow = Math.Max(0, itemIndex / itemsPerRow);

            for (int rowIdx = startRow; rowIdx < totalRows; rowIdx++)
            {
                int startItem = rowIdx * itemsPerRow;
                int count = Math.Min(itemsPerRow, source.Count - startItem);

                var slice = new List<T>(count);
                for (int i = 0; i < count; i++)
                    slice.Add(source[startItem + i]);

                if (rowIdx < Rows.Count)
                    Rows[rowIdx].UpdateItems(slice);
                else
                {
                    var row = new HistoryRow<T>();
                    row.UpdateItems(slice);
                    Rows.Add(row);
                }
            }

            // Drops rows left over when the source shrank.
            while (Rows.Count > totalRows)
                Rows.RemoveAt(Rows.Count - 1);
        }
    }
}
