using System.Windows;
using System.Windows.Input;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// Shows one image as large as the window allows; Esc or a click closes it.
    /// </summary>
    public partial class LargeImageWindow : Window
    {
        public LargeImageWindow(string imagePath)
        {
            InitializeComponent();
            Img_Large.Source = ImageUtils.getImageSource(imagePath);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
