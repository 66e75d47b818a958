/*
 * Window that displays one image loaded from a file path through SetImage. When loaded, it copies
 * MainWindow.Toped into Topmost and registers with WindowManager until it starts closing.
 */
using HandyControl.Controls;
using System.Windows;
using Window = System.Windows.Window;
using AIDesktopTools.Utils;

namespace AIDesktopTools
{
    /// <summary>
    /// ImgPreviewWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ImgPreviewWindow : Window
    {
        public ImgPreviewWindow()
        {
            InitializeComponent();
        }

        public void SetImage(string path)
        {
            // Replaces any image shown before.
            Img_Preview.Source = ImageUtils.getImageSource(path);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) { Topmost = MainWindow.Toped; WindowManager.Add(this);}

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { WindowManager.Remove(this); }
    }
}
