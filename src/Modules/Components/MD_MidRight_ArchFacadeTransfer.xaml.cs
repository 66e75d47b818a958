/*
 * Bottom bar for the arch facade transfer module: a run button plus a constraint-mode combo box
 * whose selected item's Tag is the mode string. doInit must be called with the owning MoreDetail
 * before the run button is used, because the click handler calls moreDetail.doRun() directly;
 * later doInit calls are ignored. Callers read or restore the mode through
 * GetSelectedConstraintMode and SetSelectedConstraintMode. Trigger_Update_Btn_Run_Status locks the
 * button and combo box while a run is in progress and mirrors that state into
 * moreDetail.isAPIWorking.
 */
using AIDesktopTools.Utils;
using System;
using System.Text;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using static AIDesktopTools.Utils.FileUtils;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using HandyControl.Controls;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_ArchFacadeTransfer.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_ArchFacadeTransfer : UserControl, INotifyPropertyChanged
    {

        public void doInit(MoreDetail moreDetail)
        {
            // Only the first call stores moreDetail; any later call returns here, so the control
            // stays bound to the first MoreDetail it was given.
            if (!this.isFirstInit)
            {
                return;
            }

            this.moreDetail = moreDetail;
            isFirstInit = false;

        }



        #region 辅助功能
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion



        private MoreDetail moreDetail;

        private bool isFirstInit = true;

        public MD_MidRight_ArchFacadeTransfer()
        {
            InitializeComponent();

            // Bindings declared in the XAML resolve against the control itself.
            this.DataContext = this;

        }

        public string GetSelectedConstraintMode()
        {
            // Returns the Tag of the selected ComboBoxItem as the mode string; with no selection
            // it falls back to "accurate".
            if (CB_ConstraintMode.SelectedItem != null)
            {
                return ((System.Windows.Controls.ComboBoxItem)CB_ConstraintMode.SelectedItem).Tag.ToString();
            }
            return "accurate";
        }

        public void SetSelectedConstraintMode(string mode)
        {
            if (this.CB_ConstraintMode == null || string.IsNullOrWhiteSpace(mode))
            {
                return;
            }

            // Tags are matched case-insensitively, so "ACCURATE" selects the item tagged
            // "accurate"; if no item matches, the current selection is left as it is.
            foreach (var item in this.CB_ConstraintMode.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem comboBoxItem
                    && comboBoxItem.Tag != null
                    && string.Equals(comboBoxItem.Tag.ToString(), mode, System.StringComparison.OrdinalIgnoreCase))
                {
                    this.CB_ConstraintMode.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }




        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        public void triggerHideSaveImgBtn(bool isHide)
        {
            ;
        }

        private void CB_ConstraintMode_DropDownOpened(object sender, EventArgs e)
        {
            this.Img_ConstraintMode_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_ConstraintMode_DropDownClosed(object sender, EventArgs e)
        {
            this.Img_ConstraintMode_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        private void CB_ConstraintMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // no-op
        }


        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // The button text, the enabled states and moreDetail.isAPIWorking are all switched
            // together inside one SysUtils.RunOnMain callback.
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    // Disabling the combo box keeps the constraint mode from being changed while a
                    // run is active.
                    CB_ConstraintMode.IsEnabled = false;
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    CB_ConstraintMode.IsEnabled = true;
                    moreDetail.isAPIWorking = false;
                }
            });
        }
    }
}
