using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Chooses the local renderer: the window capture render (ComfyUI or the cloud) or the user's
    /// own SD web UI.
    /// </summary>
    public partial class WR_AILocalRender_Selector : UserControl
    {
        private WindowRender windowRender;

        public WR_AILocalRender_Selector()
        {
            InitializeComponent();
        }

        public void doInit(WindowRender windowRender)
        {
            this.windowRender = windowRender;
        }

        private void B_WindowCapture_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            windowRender.ShowWindowCapture();
        }

        /// <summary>
        /// Without a connected web UI the window opens its connect panel instead.
        /// </summary>
        private void B_SDWebUI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!windowRender.isNeedOpenConnectPanel(nameof(WR_MainPanel)))
            {
                windowRender.loadComponent(nameof(WR_MainPanel));
            }
        }
    }
}
