/*
 * Fills the address box from the shared config once, in the constructor; both buttons then act on
 * whatever text that box holds when clicked, copying it or passing it to the mail client.
 */
using System.Windows;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// Feedback: shows the contact address the server gave (Config.ContactEmail) and writes to it.
    /// </summary>
    public partial class ContactWindow : Window
    {
        public ContactWindow(MainWindow owner)
        {
            InitializeComponent();
            // WPF refuses an owner window that has not been shown yet, so a null or hidden owner
            // leaves the default placement.
            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            TB_Email.Text = Config.get().ContactEmail;
        }

        private void Btn_Copy_Click(object sender, RoutedEventArgs e)
        {
            SysUtils.SetTextToClipboard(TB_Email.Text);
        }

        private void Btn_SendMail_Click(object sender, RoutedEventArgs e)
        {
            SysUtils.OpenEmailClient(TB_Email.Text, LanguageManager.GetString("Contact_Title"));
        }
    }
}
