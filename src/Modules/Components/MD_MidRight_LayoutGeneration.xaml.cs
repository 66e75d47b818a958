/*
 * Keeps a style picker and a run button for a panel and returns the chosen style as a fixed
 * English tag. doInit stores the MoreDetail owner and fills the picker with two entries. Each
 * entry shows a localized label and carries a language-independent Tag. GetSelectedStyle and
 * SetSelectedStyle read and match that Tag. Trigger_Update_Btn_Run_Status locks both controls
 * during a run and copies the running flag into the owner's isAPIWorking.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_MidRight_LayoutGeneration : UserControl
    {
        /// <summary>
        /// Owner panel, null until doInit runs; the run click and the running-flag update both skip
        /// it while null.
        /// </summary>
        private MoreDetail moreDetail;

        public MD_MidRight_LayoutGeneration()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            InitStyleOptions();
        }

        private void InitStyleOptions()
        {
            // Clearing first lets doInit run again without duplicating the two entries.
            CB_Style.Items.Clear();
            // Content is the localized display text, while Tag holds the value GetSelectedStyle
            // returns and SetSelectedStyle matches.
            var item1 = new ComboBoxItem
            {
                Content = LanguageManager.GetString("Edit_LayoutGen_LineRender"),
                Tag = "Line Drawing",
            };
            CB_Style.Items.Add(item1);

            var item2 = new ComboBoxItem
            {
                Content = LanguageManager.GetString("Edit_LayoutGen_RealisticRender"),
                Tag = "Realistic Render",
            };
            CB_Style.Items.Add(item2);

            // Selecting index 0 means every doInit resets the choice to "Line Drawing".
            CB_Style.SelectedIndex = 0;
        }

        public string GetSelectedStyle()
        {
            if (CB_Style.SelectedItem is ComboBoxItem item && item.Tag is string style)
            {
                return style;
            }
            return "Line Drawing";
        }

        public void SetSelectedStyle(string style)
        {
            // Null, empty or whitespace input maps to "Line Drawing". Matching ignores case, so
            // "realistic render" selects the second entry.
            string target = string.IsNullOrWhiteSpace(style) ? "Line Drawing" : style;
            foreach (object obj in CB_Style.Items)
            {
                if (obj is ComboBoxItem item && item.Tag is string tag)
                {
                    if (string.Equals(tag, target, StringComparison.OrdinalIgnoreCase))
                    {
                        CB_Style.SelectedItem = item;
                        return;
                    }
                }
            }
            // A tag with no match, such as "Sketch", falls back to the first entry instead of
            // keeping the previous selection.
            CB_Style.SelectedIndex = 0;
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            if (isRunning)
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                Btn_Run.IsEnabled = false;
                CB_Style.IsEnabled = false;
            }
            else
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                Btn_Run.IsEnabled = true;
                CB_Style.IsEnabled = true;
            }
            // The flag reaches the owner only after doInit has supplied it.
            if (moreDetail != null)
            {
                moreDetail.isAPIWorking = isRunning;
            }
        }

        private void Btn_Run_Click(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.doRun();
        }

        private void CB_Style_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
