/*
 * Offers a two-entry resolution picker (1K, 2K) and a run button for a panel. The list is built
 * once, on demand, by either doInit or SetSelectedResolution, so either can be called first.
 * SelectedResolution reports the chosen entry's Tag. Trigger_Update_Btn_Run_Status switches the
 * button text and locks the picker during a run. It also copies the state into the owner's
 * isAPIWorking on the UI thread.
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
    public partial class MD_MidRight_ObjReplace : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The run click and Trigger_Update_Btn_Run_Status use this without a null check, so doInit
        /// must run before either is used.
        /// </summary>
        private MoreDetail moreDetail;
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            InitResolutionItems();

            if (isFirstInit)
            {
                isFirstInit = false;
            }
        }
        private bool isFirstInit = true;

        public MD_MidRight_ObjReplace()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Returns the Tag, such as "2K", not the display text. It returns "1K" when nothing is
        /// selected.
        /// </summary>
        public string SelectedResolution
        {
            get
            {
                if (CB_Resolution.SelectedItem != null)
                {
                    return ((ComboBoxItem)CB_Resolution.SelectedItem).Tag.ToString();
                }
                return "1K";
            }
        }

        public void SetSelectedResolution(string resolution)
        {
            // Ensures the items exist, so a call made before doInit still finds a value to select.
            InitResolutionItems();

            foreach (var item in CB_Resolution.Items)
            {
                // Matching ignores case, so "2k" selects 2K. A null or unknown value such as "4K"
                // leaves the current selection unchanged.
                if (item is ComboBoxItem comboBoxItem
                    && string.Equals(comboBoxItem.Tag?.ToString(), resolution, StringComparison.OrdinalIgnoreCase))
                {
                    CB_Resolution.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }

        private void InitResolutionItems()
        {
            // Once items exist, later calls return here, so they neither duplicate entries nor
            // reset the user's current choice.
            if (CB_Resolution.Items.Count > 0)
            {
                return;
            }

            CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_1K_10pts"), "1K", true));
            CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_2K_15pts"), "2K"));
            CB_Resolution.SelectedIndex = 0;
        }

        /// <summary>
        /// When isSelected is true, the item is marked selected as it is created.
        /// InitResolutionItems also sets SelectedIndex to 0.
        /// </summary>
        private ComboBoxItem CreateResolutionItem(string content, string tag, bool isSelected = false)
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

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        private void CB_Resolution_DropDownOpened(object sender, EventArgs e)
        {
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_Resolution_DropDownClosed(object sender, EventArgs e)
        {
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        private void CB_Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Changes are marshalled onto the UI thread, so callers on background threads can use
            // this method.
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    CB_Resolution.IsEnabled = false;
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    CB_Resolution.IsEnabled = true;
                    moreDetail.isAPIWorking = false;
                }
            });
        }
    }
}
