/*
 * Shows a pending update's version and localized description and offers three choices: download
 * and run the installer, skip this version, or close for now. Opening the window saves the check
 * time to Config and broadcasts the new version. Btn_Update_Click sets isInstalling before the
 * download starts, and Window_Closing reads that flag. If a forced update's window is closed in
 * any other way, the application shuts down. If the download or the installer start fails, the
 * flag, the button and the status text are reset so the user can try again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// Offers a newer version: download and run its installer, wait, or skip that version. A
    /// forced update can only be installed; closing it ends the program.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        private readonly AppUpdatePackData updateInfo;
        private readonly HttpUtils httpUtils = new HttpUtils("");
        /// <summary>
        /// True from the Update click until a download or start failure. Application shutdown
        /// closes this window, so without the flag Window_Closing would treat the shutdown after a
        /// successful installer start as a refused forced update.
        /// </summary>
        private bool isInstalling = false;

        public UpdateWindow(AppUpdatePackData updateInfo, string updateType, MainWindow owner)
        {
            InitializeComponent();
            this.updateInfo = updateInfo;
            // A hidden owner is not used, so in that case the window opens at its default position
            // rather than centred on an invisible main window.
            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            TB_Version.Text = LanguageManager.GetString("Update_NewVersion", updateInfo.app_version);
            TB_Desc.Text = updateInfo.GetLocalizedDescription();
            // For a forced update, Skip and Later are hidden, which leaves Update or closing the
            // window (and so the program) as the only choices.
            Btn_Skip.Visibility = updateInfo.is_force ? Visibility.Collapsed : Visibility.Visible;
            Btn_Later.Visibility = updateInfo.is_force ? Visibility.Collapsed : Visibility.Visible;
            // The check's frequency counts from the time the offer was shown.
            Config.get().lastUpdateCheck = DateTimeUtils.GetNowTimestamp();
            Config.save();
            MsgBroadcaster.UpdateAppVersion(updateInfo.app_version);
        }

        private void Btn_Skip_Click(object sender, RoutedEventArgs e)
        {
            // Records this version as skipped and writes Config to disk at once, before the window
            // closes.
            Config.get().SkipUpdateVersion = updateInfo.app_version;
            Config.save();
            Close();
        }

        private void Btn_Later_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The installer is saved in the cache folder, started, and the program ends so it can be
        /// replaced.
        /// </summary>
        private void Btn_Update_Click(object sender, RoutedEventArgs e)
        {
            // Set before the download starts, so a close that happens while downloading does not
            // end the program for a forced update.
            isInstalling = true;
            Btn_Update.IsEnabled = false;
            TB_Status.Text = LanguageManager.GetString("Update_Downloading");
            // The installer is saved under the app root in cache/update, using the file name taken
            // from the download URL.
            string savePath = Path.Combine(SysUtils.GetAppRootPath(), "cache", "update", FileUtils.getFileName(updateInfo.app_url));
            httpUtils.DownloadFile(updateInfo.app_url, savePath, (ResponseData resp) =>
            {
                if (resp.IsError())
                {
                    // The download failed: the flag and button are restored so the user can retry,
                    // and the status line shows the error.
                    isInstalling = false;
                    Btn_Update.IsEnabled = true;
                    TB_Status.Text = resp.GetErrorInfo();
                    return;
                }
                try
                {
                    // UseShellExecute lets the operating system open the downloaded file with its
                    // associated handler, so the installer runs as a separate process.
                    Process.Start(new ProcessStartInfo(savePath) { UseShellExecute = true });
                    // Shutdown closes this window too, and Window_Closing then sees isInstalling
                    // set and does nothing more.
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    isInstalling = false;
                    Btn_Update.IsEnabled = true;
                    TB_Status.Text = ex.Message;
                }
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing cannot be refused here; a forced update that is not being installed ends the
            // whole application instead.
            if (updateInfo.is_force && !isInstalling)
            {
                Application.Current.Shutdown();
            }
        }
    }
}
