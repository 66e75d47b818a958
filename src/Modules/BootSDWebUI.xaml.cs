using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// Connect panel for the SD web UI: starts it from its launch script, or only watches the
    /// address when the script is left empty, and hands the server to the main window.
    /// </summary>
    public partial class BootSDWebUI : UserControl
    {
        private MainWindow mainWindow;

        public BootSDWebUI()
        {
            InitializeComponent();
            TB_Address.Text = Config.get().SDWebUIAddress;
            TB_LaunchFile.Text = Config.get().SDWebUILaunchFile;
        }

        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        private void Btn_SelectLaunchFile_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.OpenFileSelect((isOk, path) =>
            {
                if (isOk)
                {
                    TB_LaunchFile.Text = path;
                }
            }, "*.bat;*.sh|*.bat;*.sh");
        }

        /// <summary>
        /// A server from an earlier boot stops watching before the new one starts.
        /// </summary>
        private void Btn_Boot_Click(object sender, RoutedEventArgs e)
        {
            Config.get().SDWebUIAddress = TB_Address.Text.Trim();
            Config.get().SDWebUILaunchFile = TB_LaunchFile.Text.Trim();
            Config.save();
            mainWindow.sdWebUIServer?.StopWorker();
            mainWindow.sdWebUIServer = new SDWebUIServer(Config.get().SDWebUIAddress);
            // The window render's settings panel asks for the ControlNet lists once the web UI answers.
            mainWindow.sdWebUIServer.Connected += () => mainWindow.M_WindowRender?.C_WR_MainPanel?.LoadControlNetLists();
            mainWindow.sdWebUIServer.StartServer(Config.get().SDWebUILaunchFile);
        }
    }
}
