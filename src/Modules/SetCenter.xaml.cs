/*
 * Settings page that copies values from the shared Config into its controls in doInit and writes
 * every change back with an immediate Config.save. While doInit fills the controls,
 * isLoadingValues is set, because setting IsChecked raises the change handler. An update check is
 * started through the main window, and its result comes back as a broadcast message. The page
 * subscribes to that message in its constructor and removes the handler in Dispose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// The settings page: where results are saved, how updates are checked and where the tool
    /// panel sits. Each change is saved at once.
    /// </summary>
    public partial class SetCenter : UserControl, IDisposable
    {
        /// <summary>
        /// Set in doInit; until then it is null and the check-update button only changes the status
        /// text.
        /// </summary>
        private MainWindow mainWindow;
        private bool isLoadingValues = false;

        public SetCenter()
        {
            InitializeComponent();
            // The static event holds a reference to this control until Dispose removes the
            // handler.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            isLoadingValues = true;
            TB_SavePath.Text = Config.get().SaveImgPath;
            CB_AutoUpdate.IsChecked = Config.get().IsAutoUpdate;
            CB_IntegratedSidebar.IsChecked = Config.get().UseIntegratedSidebar;
            TB_Version.Text = LanguageManager.GetString("Set_Version", SysUtils.getAppVersion());
            TB_UpdateStatus.Text = "";
            isLoadingValues = false;
        }

        private void Btn_ChangeSavePath_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current save path, and using disposes the WinForms dialog.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Config.get().SaveImgPath })
            {
                // A cancelled dialog leaves the config and the text box unchanged.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                Config.get().SaveImgPath = dialog.SelectedPath;
                Config.save();
                TB_SavePath.Text = dialog.SelectedPath;
            }
        }

        private void CB_Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoadingValues)
            {
                return;
            }
            // Both flags are rewritten from both boxes, so one handler serves either checkbox; an
            // unset (null) state counts as false.
            Config.get().IsAutoUpdate = CB_AutoUpdate.IsChecked == true;
            Config.get().UseIntegratedSidebar = CB_IntegratedSidebar.IsChecked == true;
            Config.save();
        }

        private void Btn_CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Replaced later by the broadcast handler once the check answers.
            TB_UpdateStatus.Text = LanguageManager.GetString("Set_Checking");
            mainWindow?.chk_update(true);
        }

        /// <summary>
        /// The update check answers "newest" when there is nothing to install, or the version it
        /// offered.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // Every other broadcast action is ignored.
            if (e.Data.Action != MsgBroadcastAction.UpdateAppVersion)
            {
                return;
            }
            string version = e.Data.ObjectData as string;
            // The text is set through RunOnMain because the broadcast's thread is not assumed to
            // be the UI thread.
            SysUtils.RunOnMain(() =>
            {
                TB_UpdateStatus.Text = version == AppUpdateStatus.Newest
                    ? LanguageManager.GetString("Set_Newest")
                    : LanguageManager.GetString("Update_NewVersion", version);
            });
        }

        public void Dispose()
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }
    }
}
