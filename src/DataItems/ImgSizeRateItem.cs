/*
 * Binds one selectable ratio option with checked and disabled looks built from theme brushes.
 * setChecked makes it single-select across a list; setEnabled only applies the disabled look and
 * never restores the normal one, so DisabledItems and ForceUpdate reapply the checked style first
 * and the enabled state second. IsChecked is a plain field without notification, while the
 * brushes, thickness, Title and IsEnabled raise PropertyChanged when changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class ImgSizeRateItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Public field read by ForceUpdate to restore styling; changing it directly changes no
        /// colors.
        /// </summary>
        public bool IsChecked = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private SolidColorBrush borderColor { get; set; }

        public SolidColorBrush BorderColor
        {
            get { return borderColor; }
            set
            {
                if (borderColor != value)
                {
                    borderColor = value;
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

        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged();
                }
            }
        }

        private string title { get; set; }
        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts true so a new item counts as enabled.
        /// </summary>
        private bool isEnabled { get; set; } = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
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

        /// <summary>
        /// Starts unchecked: these theme brushes and a border width of 1 match what
        /// setChecked(null, false) applies.
        /// </summary>
        public ImgSizeRateItem(string title)
        {
            this.Title = title;
            this.TitleColor = ThemeUtils.getSolidColorBrush("SCB_1");
            this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            this.BackgroundColor = ThemeUtils.getSolidColorBrush("SCB_2");
        
            this.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Passes Title to the RateItem constructor.
        /// </summary>
        public RateItem GetRateItem()
        {
            return new RateItem(this.Title);
        }

        /// <summary>
        /// Unchecks every item in items first, passing null so the inner calls skip the loop, then
        /// styles this one; this one ends checked even if it is in the list. Unchecked means width
        /// 1, checked width 3, each with its own brush set.
        /// </summary>
        public void setChecked(ObservableCollection<ImgSizeRateItem> items, bool isChecked)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].setChecked(null, false);
                }
            }

            this.BorderColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            this.TitleColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            this.BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_25" : "SCB_2");

            this.BorderThickness = new Thickness(isChecked ? 3 : 1);

            this.IsChecked = isChecked;
        }

        public void setEnabled(bool isEnabled = true)
        {
            this.IsEnabled = isEnabled;
            // Re-enabling only sets the flag; the colors stay disabled until setChecked runs
            // again.
            if (!this.IsEnabled)
            {
                this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_15");
                this.TitleColor = ThemeUtils.getSolidColorBrush("SCB_30");
                this.BackgroundColor = ThemeUtils.getSolidColorBrush("SCB_15");
                this.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Applies the same state to all items, then ForceUpdate restores each look. Enabling a
        /// disabled, unchecked item thus returns it to the unchecked style.
        /// </summary>
        public static void DisabledItems(ObservableCollection<ImgSizeRateItem> items, bool isEnabled = false)
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].setEnabled(isEnabled);
            }
            ForceUpdate(items);
        }

        /// <summary>
        /// Order matters: setChecked sets the checked or unchecked look, then setEnabled overrides
        /// it with the disabled look when needed. A checked, disabled item ends with width 1 and
        /// disabled brushes though IsChecked stays true.
        /// </summary>
        public static void ForceUpdate(ObservableCollection<ImgSizeRateItem> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].setChecked(null, items[i].IsChecked);
                items[i].setEnabled(items[i].IsEnabled);
            }
        }
    }
}
