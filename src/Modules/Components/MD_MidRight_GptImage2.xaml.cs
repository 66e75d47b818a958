/*
 * Bottom bar for the GPT Image 2 module with a run button and two selectors, resolution and
 * quality, whose items are built in code rather than markup. Each item's Tag holds the value
 * handed to callers, and the getters fall back to "1K" and "medium" when nothing usable is
 * selected. doInit replaces moreDetail on every call, and the handlers tolerate a null moreDetail.
 * Trigger_Update_Btn_Run_Status locks the button and both selectors during a run and mirrors the
 * state into moreDetail.isAPIWorking.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// GPT Image 2 bottom bar with resolution and quality selectors
    /// </summary>
    public partial class MD_MidRight_GptImage2 : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private bool isFirstInit = true;

        public MD_MidRight_GptImage2()
        {
            // BuildItems must follow InitializeComponent, since CB_Resolution and CB_Quality are
            // the named controls it creates.
            InitializeComponent();
            this.DataContext = this;

            // Build ComboBox items
            BuildItems();
        }

        public void doInit(MoreDetail moreDetail)
        {
            // moreDetail is assigned before the first-init check, so every call rebinds the
            // control; isFirstInit only records that a call has happened.
            this.moreDetail = moreDetail;
            if (!this.isFirstInit)
            {
                return;
            }
            isFirstInit = false;
        }

        /// <summary>
        /// Each list is cleared before filling, so a repeated call would not duplicate items. The
        /// first item of each list is both marked IsSelected and chosen by SelectedIndex 0.
        /// </summary>
        private void BuildItems()
        {
            // Resolution items
            CB_Resolution.Items.Clear();
            CB_Resolution.Items.Add(MakeItem("1K", "1K", isSelected: true));
            CB_Resolution.Items.Add(MakeItem("2K", "2K"));
            CB_Resolution.Items.Add(MakeItem("4K", "4K"));
            CB_Resolution.SelectedIndex = 0;

            // Quality items
            CB_Quality.Items.Clear();
            // Display text and Tag differ here: "Medium" is shown, while "medium" is what
            // GetSelectedQuality returns.
            CB_Quality.Items.Add(MakeItem("Medium", "medium", isSelected: true));
            CB_Quality.Items.Add(MakeItem("High", "high"));
            CB_Quality.SelectedIndex = 0;
        }

        private ComboBoxItem MakeItem(string content, string tag, bool isSelected = false)
        {
            var item = new ComboBoxItem
            {
                Content = content,
                Tag = tag,
                Foreground = Brushes.Black,
                FontSize = 12
            };

            if (isSelected)
            {
                item.IsSelected = true;
            }

            return item;
        }

        /// <summary>
        /// Get currently selected resolution value
        /// </summary>
        public string GetSelectedResolution()
        {
            // A selection that is not a ComboBoxItem or has no Tag also yields the default "1K".
            if (CB_Resolution.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
            {
                return selectedItem.Tag.ToString();
            }
            return "1K";
        }

        /// <summary>
        /// Get currently selected quality value
        /// </summary>
        public string GetSelectedQuality()
        {
            if (CB_Quality.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
            {
                return selectedItem.Tag.ToString();
            }
            return "medium";
        }

        public void SetSelectedResolution(string resolution)
        {
            SelectComboBoxByTag(CB_Resolution, resolution);
        }

        public void SetSelectedQuality(string quality)
        {
            SelectComboBoxByTag(CB_Quality, quality);
        }

        /// <summary>
        /// Shared by both setters, this selects the first item whose Tag equals tag ignoring case,
        /// so "high" and "HIGH" both pick the High item. A null combo box, a blank tag or no match
        /// leaves the selection unchanged.
        /// </summary>
        private static void SelectComboBoxByTag(System.Windows.Controls.ComboBox comboBox, string tag)
        {
            if (comboBox == null || string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            foreach (var item in comboBox.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem comboBoxItem
                    && comboBoxItem.Tag != null
                    && string.Equals(comboBoxItem.Tag.ToString(), tag, System.StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Null-conditional, because the button can be clicked before doInit has supplied
            // moreDetail.
            moreDetail?.doRun();
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Both selectors are disabled along with the button during a run; the isAPIWorking
            // flag is only written when moreDetail is set.
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    CB_Resolution.IsEnabled = false;
                    CB_Quality.IsEnabled = false;
                    if (moreDetail != null) moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    CB_Resolution.IsEnabled = true;
                    CB_Quality.IsEnabled = true;
                    if (moreDetail != null) moreDetail.isAPIWorking = false;
                }
            });
        }

        public void triggerHideSaveImgBtn(bool isHide)
        {
            // No save button;
        }

        /// <summary>
        /// The arrow image flips to the up state while the list is open and back when it closes;
        /// the quality selector does the same.
        /// </summary>
        private void CB_Resolution_DropDownOpened(object sender, System.EventArgs e)
        {
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_Resolution_DropDownClosed(object sender, System.EventArgs e)
        {
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        private void CB_Resolution_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // No-op
        }

        private void CB_Quality_DropDownOpened(object sender, System.EventArgs e)
        {
            Img_Quality_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_Quality_DropDownClosed(object sender, System.EventArgs e)
        {
            Img_Quality_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        private void CB_Quality_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // No-op
        }
    }
}
