/*
 * Lets the user pick a top-level window, copy its area of the screen and hand the bitmap to
 * WindowRender as its crop and previews. It also holds the renderer choice, local address, size
 * text, reference image and auto-run state, which the render reads through public fields and
 * properties. Capture runs from the button or from the auto-run timer, whose tick also asks the
 * window to generate. Connecting saves the typed address to the config before testing it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Window capture panel: picks a window, captures it for the render, and holds the settings the
    /// render reads: local ComfyUI or a cloud renderer, the long edge, the reference image and auto
    /// run.
    /// </summary>
    public partial class WR_Windows : UserControl
    {
        /// <summary>
        /// The sequential layout matches the four-int rectangle that GetWindowRect fills in screen
        /// coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        private WindowRender windowRender;
        /// <summary>
        /// Created on the first auto-run change and then reused, so toggling never adds a second
        /// Tick handler.
        /// </summary>
        private DispatcherTimer autoRunTimer;

        public bool isLocalConnected = false;
        public string selectedRenderer = "fast";
        public string refImagePath = "";

        /// <summary>
        /// Any renderer other than "local", including the default "fast", counts as cloud.
        /// </summary>
        public bool isCloudAPI => selectedRenderer != "local";
        public string localAddress => TB_LocalAddress.Text;
        public string shortside_text => TB_ShortSide.Text;
        public bool IsRefImageEnabled => CB_RefImage.IsChecked == true;
        public bool IsAutoRunEnabled => CB_AutoRun.IsChecked == true;

        public WR_Windows()
        {
            InitializeComponent();
        }

        public void doInit(WindowRender windowRender)
        {
            this.windowRender = windowRender;
            TB_LocalAddress.Text = Config.get().ComfyUIAddress;
            RefreshWindows();
        }

        public void disableAutoRun()
        {
            CB_AutoRun.IsChecked = false;
        }

        private void RefreshWindows()
        {
            // Only processes with a main window handle and a non-empty title are listed. The
            // Process objects themselves are the items, so the selection carries the handle that
            // Capture needs.
            CB_Windows.ItemsSource = Process.GetProcesses()
                .Where(p => p.MainWindowHandle != IntPtr.Zero && !string.IsNullOrEmpty(p.MainWindowTitle))
                .ToList();
        }

        private void Btn_RefreshWindows_Click(object sender, RoutedEventArgs e)
        {
            RefreshWindows();
        }

        private void Btn_Capture_Click(object sender, RoutedEventArgs e)
        {
            Capture();
        }

        /// <summary>
        /// Copies the chosen window's area of the screen and hands it to the render as its current
        /// capture.
        /// </summary>
        private void Capture()
        {
            // Nothing happens when no window is chosen, the rectangle cannot be read, or it has no
            // area; for example, Left 100 and Right 100 would give a zero width, which Bitmap does
            // not accept.
            if (!(CB_Windows.SelectedItem is Process process) || !GetWindowRect(process.MainWindowHandle, out RECT rect)
                || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            {
                return;
            }
            BitmapSource capture;
            // A window at (100, 50)-(900, 650) gives an 800 by 600 bitmap, filled from screen
            // point (100, 50); anything covering the window there is copied too.
            using (Bitmap bitmap = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size);
                }
                // The conversion happens inside the using block, before the GDI bitmap is
                // disposed.
                capture = ImageUtils.Bitmap2BitmapSource(bitmap);
            }
            windowRender.croppedBitmap = capture;
            windowRender.updateCropPreviewWindow(capture);
            windowRender.updateCapImgPewview(capture);
        }

        private void CB_Renderer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An item without a tag falls back to "fast". G_Local is checked because the event can
            // fire during InitializeComponent, before that element is set.
            selectedRenderer = (CB_Renderer.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "fast";
            if (G_Local != null)
            {
                G_Local.Visibility = isCloudAPI ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void Btn_ConnectLocal_Click(object sender, RoutedEventArgs e)
        {
            Config.get().ComfyUIAddress = TB_LocalAddress.Text.Trim();
            Config.save();
            // The status shows one check made at click time and is not refreshed afterwards.
            isLocalConnected = new ComfyUILocalAPI(Config.get().ComfyUIAddress).IsServerRunning();
            TBL_LocalStatus.Text = LanguageManager.GetString(isLocalConnected ? "Render_Connected" : "Render_NotConnected");
        }

        private void Btn_SelectRefImage_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.OpenFileSelect((isOk, path) =>
            {
                if (isOk)
                {
                    refImagePath = path;
                    TBL_RefImage.Text = Path.GetFileName(path);
                    // Choosing an image also ticks the reference option.
                    CB_RefImage.IsChecked = true;
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Auto run captures and renders every three seconds; it and the window's continuous mode
        /// exclude each other.
        /// </summary>
        private void CB_AutoRun_Changed(object sender, RoutedEventArgs e)
        {
            if (autoRunTimer == null)
            {
                autoRunTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                autoRunTimer.Tick += (s, args) =>
                {
                    Capture();
                    windowRender.triggerWindowRenderGenerate();
                };
            }
            if (IsAutoRunEnabled)
            {
                windowRender.disableContinuousMode();
                // The first capture comes one three-second interval after the box is ticked, not
                // at once.
                autoRunTimer.Start();
            }
            else
            {
                autoRunTimer.Stop();
            }
            // Refreshed in both branches so the run button matches the new auto-run state.
            windowRender.updateBtnRunStyle();
        }
    }
}
