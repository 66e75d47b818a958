using AIDesktopTools.Utils;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

// Until the shell layer brings MainWindow.xaml.cs and Utils/ImageInputSourcePicker.cs into the
// build: the members of theirs that the 3D module calls. Delete this file when they come in.
namespace AIDesktopTools
{
    public partial class MainWindow : Window
    {
        public UserControl CurrentModule { get; set; }

        public void SetColWindowContent(object content)
        {
        }

        public void openParamPanel(bool isOpen, bool persistWindowRenderPreference = true)
        {
        }

        public void moduleEnterFullScreen()
        {
        }

        public void moduleExitFullScreen()
        {
        }
    }
}

namespace AIDesktopTools.Utils
{
    public static class ImageInputSourcePicker
    {
        public static void Show(FrameworkElement anchor, Action<bool, string> selectedCallback, string fileFilter)
        {
            FileUtils.OpenFileSelect(selectedCallback, fileFilter);
        }

        public static bool TryGetClipboardImage(string fileFilter, out string imagePath)
        {
            imagePath = SysUtils.PasteImage();
            return File.Exists(imagePath) && IsAllowedImage(imagePath, fileFilter);
        }

        public static bool IsAllowedImage(string imagePath, string fileFilter)
        {
            string extension = Path.GetExtension(imagePath ?? string.Empty);
            return extension.Length > 0 && fileFilter.IndexOf("*" + extension, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
