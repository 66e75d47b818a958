/*
 * Provides a plan-type picker and a run button for a panel, and reports the selected entry's Tag
 * as the plan type. doInit stores the MoreDetail owner and fills a fixed list of five entries.
 * Trigger_Update_Btn_Run_Status disables both controls during a run and mirrors the running flag
 * into the owner's isAPIWorking.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_MidRight_LayoutRender : UserControl
    {
        /// <summary>
        /// Owner panel, null until doInit runs; the run click and the status update check for null
        /// before using it.
        /// </summary>
        private MoreDetail moreDetail;

        public MD_MidRight_LayoutRender()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            InitOptions();
        }

        private void InitOptions()
        {
            // Clearing first keeps repeated doInit calls from duplicating entries, and the list
            // ends with Residential reselected.
            CB_PlanType.Items.Clear();
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Residential", Tag = "Residential" });
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Office", Tag = "Office" });
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Restaurant", Tag = "Restaurant" });
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Commercial", Tag = "Commercial" });
            // The Custom entry carries an empty tag, so GetSelectedPlanType returns "" rather than
            // "Custom" when it is chosen.
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "" });
            CB_PlanType.SelectedIndex = 0;
        }

        public string GetSelectedPlanType()
        {
            if (CB_PlanType.SelectedItem is ComboBoxItem item && item.Tag is string t)
            {
                return t;
            }
            return "Residential";
        }

        public void SetSelectedPlanType(string planType)
        {
            // Only null maps to "Residential". An empty string is kept and matches the Custom
            // entry's empty tag. Matching ignores case, so "office" selects Office.
            string target = planType ?? "Residential";
            foreach (object obj in CB_PlanType.Items)
            {
                if (obj is ComboBoxItem item && item.Tag is string tag)
                {
                    if (string.Equals(tag, target, StringComparison.OrdinalIgnoreCase))
                    {
                        CB_PlanType.SelectedItem = item;
                        return;
                    }
                }
            }
            // A value with no match, such as "Hotel", falls back to the first entry, Residential.
            CB_PlanType.SelectedIndex = 0;
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            if (isRunning)
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                Btn_Run.IsEnabled = false;
                CB_PlanType.IsEnabled = false;
            }
            else
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                Btn_Run.IsEnabled = true;
                CB_PlanType.IsEnabled = true;
            }
            if (moreDetail != null)
            {
                moreDetail.isAPIWorking = isRunning;
            }
        }

        private void Btn_Run_Click(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.doRun();
        }

        private void CB_PlanType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
