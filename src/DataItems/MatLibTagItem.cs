/*
 * Binds one selectable tag chip whose Title and Tag both start as the given text. setChecked makes
 * it single-select across a list by resetting every chip and then styling this one, with
 * IsChecked, TitleColor and BackgroundColor each notifying bindings when they change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class MatLibTagItem : INotifyPropertyChanged
    {
        private bool isChecked = false;

        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush backgroundColor { get; set; }
        public SolidColorBrush BackgroundColor
        {
            get { return backgroundColor; }
            set
            {
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush titleColor { get; set; }

        public SolidColorBrush TitleColor
        {
            get { return titleColor; }
            set
            {
                if (titleColor != value)
                {
                    titleColor = value;
                    OnPropertyChanged();
                }
            }
        }

        public MatLibTagItem(string title)
        {
            Title = title;
            Tag = title;
            TitleColor = ThemeUtils.getSolidColorBrush("SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush("SCB_10");
        }

        /// <summary>
        /// The inner calls pass null so they skip the reset loop; this chip ends in the requested
        /// state even if it is part of items. Checked and unchecked each use a fixed pair of theme
        /// brushes for title and background.
        /// </summary>
        public void setChecked(ObservableCollection<MatLibTagItem> items, bool isChecked)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].setChecked(null, false);
                }
            }

            TitleColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_16" : "SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_12" : "SCB_10");

            IsChecked = isChecked;
        }

        /// <summary>
        /// Plain properties without change notification; setting them after the constructor does
        /// not update bindings.
        /// </summary>
        public string Title { get; set; } = "";
        public string Tag { get; set; } = "";

    }
}
