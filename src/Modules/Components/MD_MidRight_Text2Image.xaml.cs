/*
 * Tracks a resolution choice through three Border controls that act as toggle buttons, and keeps
 * the value in a field instead of a ComboBox. A click stores the clicked border's Tag and restyles
 * the borders so only the matching one is highlighted. doInit resets the choice to 2K and syncs
 * the run button with the owner's current isAPIWorking. Trigger_Update_Btn_Run_Status updates the
 * button and the owner flag on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_MidRight_Text2Image : UserControl
    {
        private MoreDetail moreDetail;
        /// <summary>
        /// GetSelectedResolution returns this before any click, and doInit resets it to 2K.
        /// </summary>
        private string selectedResolution = "2K";

        public MD_MidRight_Text2Image()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            selectedResolution = "2K";
            UpdateResolutionButtonStyle("2K");

            // With no owner the panel is treated as not running, so the run button starts enabled.
            bool isRunning = moreDetail != null && moreDetail.isAPIWorking;
            Trigger_Update_Btn_Run_Status(isRunning);
        }

        private void Btn_Resolution_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag != null)
            {
                // The Tag text is stored as is. A value other than "1K", "2K" or "4K" is still
                // stored, but no border gets highlighted.
                string resolution = border.Tag.ToString();
                selectedResolution = resolution;
                UpdateResolutionButtonStyle(resolution);
            }
        }

        private void UpdateResolutionButtonStyle(string resolution)
        {
            // All three borders are reset first, so the previous highlight is cleared before one
            // border is highlighted again.
            ResetButtonStyle(Btn_Resolution_1K);
            ResetButtonStyle(Btn_Resolution_2K);
            ResetButtonStyle(Btn_Resolution_4K);

            Border targetButton = null;
            switch (resolution)
            {
                case "1K":
                    targetButton = Btn_Resolution_1K;
                    break;
                case "2K":
                    targetButton = Btn_Resolution_2K;
                    break;
                case "4K":
                    targetButton = Btn_Resolution_4K;
                    break;
            }

            if (targetButton != null)
            {
                targetButton.Background = ThemeUtils.getSolidColorBrush("SCB_18");
                targetButton.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_18");
                // Text colour changes only when the border's direct child is a TextBlock.
                if (targetButton.Child is TextBlock textBlock)
                {
                    textBlock.Foreground = ThemeUtils.getSolidColorBrush("SCB_2");
                }
            }
        }

        /// <summary>
        /// Restores the unselected look: a transparent background, with the border and text taken
        /// from the theme brush SCB_3.
        /// </summary>
        private void ResetButtonStyle(Border button)
        {
            button.Background = Brushes.Transparent;
            button.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3");
            if (button.Child is TextBlock textBlock)
            {
                textBlock.Foreground = ThemeUtils.getSolidColorBrush("SCB_3");
            }
        }

        public string GetSelectedResolution()
        {
            return selectedResolution;
        }

        private void Btn_Run_Click(object sender, RoutedEventArgs e)
        {
            if (moreDetail != null)
            {
                moreDetail.doRun();
            }
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            SysUtils.RunOnMain(() =>
            {
                if (moreDetail != null)
                {
                    moreDetail.isAPIWorking = isRunning;
                }

                // The run button is disabled while running, so a new run cannot start from it. The
                // resolution borders stay clickable.
                Btn_Run.IsEnabled = !isRunning;
                Btn_Run.Content = isRunning ? LanguageManager.GetString("Edit_Running") : LanguageManager.GetString("Edit_StartRun");
            });
        }
    }
}
