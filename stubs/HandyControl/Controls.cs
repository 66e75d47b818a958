// Stand-in for HandyControl's TextBox, ScrollViewer and MessageBox, written from the program's calls.
using System.Windows;

namespace HandyControl.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    public class ScrollViewer : System.Windows.Controls.ScrollViewer
    {
    }

    public static class MessageBox
    {
        public static MessageBoxResult Error(string messageBoxText)
        {
            return System.Windows.MessageBox.Show(messageBoxText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
