/*
 * Builds, in code, a scrolling stack of text rows: an optional bold title, then for each category
 * an optional heading and one bordered, clickable row per item. Each row's border is kept in
 * itemBorders under its item's key. SetSelected walks that map to paint the chosen row and clear
 * the others. A click first highlights its row and then passes the key to the callback given to
 * Setup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// A module's list of functions for the side column: a title, then each category's title and
    /// items. Clicking an item selects it and hands its key to the module.
    /// </summary>
    public class FunctionListSidebar : UserControl
    {
        /// <summary>
        /// Key identifies the item to the callback and to SetSelected; Title is only displayed.
        /// </summary>
        public class FuncItem
        {
            public string Key { get; set; }
            public string Title { get; set; }
        }

        public class FuncCategory
        {
            public string Title { get; set; }
            public List<FuncItem> Items { get; } = new List<FuncItem>();
        }

        /// <summary>
        /// Filled by Setup and cleared at its start, so highlighting never touches rows from an
        /// earlier list.
        /// </summary>
        private readonly Dictionary<string, Border> itemBorders = new Dictionary<string, Border>();

        /// <summary>
        /// Builds the list anew; an empty title or category title is left out.
        /// </summary>
        public void Setup(string title, List<FuncCategory> categories, Action<string> onSelected)
        {
            itemBorders.Clear();
            var panel = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };
            if (!string.IsNullOrEmpty(title))
            {
                var titleText = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(8, 8, 0, 8) };
                // Colours are set as resource references, so the text follows later changes to
                // these resources.
                titleText.SetResourceReference(TextBlock.ForegroundProperty, "SCB_9");
                panel.Children.Add(titleText);
            }
            // A null category list builds only the title.
            foreach (FuncCategory category in categories ?? new List<FuncCategory>())
            {
                if (!string.IsNullOrEmpty(category.Title))
                {
                    var categoryText = new TextBlock { Text = category.Title, FontSize = 12, Margin = new Thickness(8, 10, 0, 4) };
                    categoryText.SetResourceReference(TextBlock.ForegroundProperty, "SCB_3");
                    panel.Children.Add(categoryText);
                }
                foreach (FuncItem item in category.Items)
                {
                    var itemText = new TextBlock { Text = item.Title, FontSize = 13 };
                    itemText.SetResourceReference(TextBlock.ForegroundProperty, "SCB_1");
                    var border = new Border { Padding = new Thickness(8, 7, 8, 7), CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, Child = itemText };
                    // The key is read once here, so the click handler and the map both use its
                    // value at Setup time.
                    string key = item.Key;
                    border.MouseLeftButtonUp += (s, e) =>
                    {
                        SetSelected(key);
                        onSelected?.Invoke(key);
                    };
                    // Every key must be non-null, because the dictionary rejects null. A repeated
                    // key keeps only the later row in the map, so only that row is highlighted,
                    // although both rows still report the key.
                    itemBorders[key] = border;
                    panel.Children.Add(border);
                }
            }
            // Replacing Content drops the rows of any previous list.
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        }

        /// <summary>
        /// Highlights the item with this key; null or an unknown key clears the highlight.
        /// </summary>
        public void SetSelected(string key)
        {
            foreach (var pair in itemBorders)
            {
                // Keys are compared with ordinal, case-sensitive string equality.
                if (pair.Key == key)
                    pair.Value.SetResourceReference(Border.BackgroundProperty, "SCB_2");
                else
                    pair.Value.Background = Brushes.Transparent;
            }
        }
    }
}
