/*
 * Both sign-in paths end in openMainWindow. Window_Loaded prefills the form from Config and, when
 * a token is stored, validates it with get_uinfo. login sends the typed account and password and
 * stores the returned token. The login button is disabled during each request and re-enabled when
 * the request fails.
 */
using System.Windows;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// The start window: signs in through ServerAPI, then opens the main window. A remembered
    /// user's token is checked with the server first and, while valid, opens the main window
    /// without asking; a remembered password only fills the form.
    /// </summary>
    public partial class MainStartWindow : Window
    {
        private readonly ServerAPI serverAPI = new ServerAPI();

        public MainStartWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UserBaseInfo userBaseInfo = Config.get().UserBaseInfo;
            TB_Account.Text = userBaseInfo.Account;
            // The stored password is decrypted into the box whether or not a token exists; with no
            // token, the user signs in by hand.
            PB_Password.Password = userBaseInfo.GetDecryptedPassword();
            if (string.IsNullOrEmpty(userBaseInfo.Token))
            {
                return;
            }

            // The button stays off while the stored token is checked; on an error response it
            // comes back on, and the form stays up for a manual sign-in.
            Btn_Login.IsEnabled = false;
            TBL_Status.Text = LanguageManager.GetString("Start_SigningIn");
            serverAPI.get_uinfo(userBaseInfo.Token, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    openMainWindow();
                    return;
                }
                Btn_Login.IsEnabled = true;
                TBL_Status.Text = "";
            });
        }

        private void Btn_Login_Click(object sender, RoutedEventArgs e)
        {
            login();
        }

        private void login()
        {
            string account = TB_Account.Text.Trim();
            string password = PB_Password.Password;
            // Only the account is trimmed; the password is sent as typed.
            if (account.Length == 0 || password.Length == 0)
            {
                TBL_Status.Text = LanguageManager.GetString("Start_NeedAccount");
                return;
            }

            Btn_Login.IsEnabled = false;
            TBL_Status.Text = LanguageManager.GetString("Start_SigningIn");
            serverAPI.login(account, password, (ResponseData resp) =>
            {
                // The button is re-enabled before the result is checked; on success the window
                // closes anyway.
                Btn_Login.IsEnabled = true;
                if (resp.IsError())
                {
                    TBL_Status.Text = resp.GetErrorInfo();
                    return;
                }

                UserBaseInfo userBaseInfo = Config.get().UserBaseInfo;
                userBaseInfo.Account = account;
                userBaseInfo.Token = resp.GetString("msg.token");
                // Without Remember, an empty password is stored, replacing any remembered one; the
                // account and token are kept either way.
                userBaseInfo.SetPasswordEncrypted(CB_Remember.IsChecked == true ? password : "");
                Config.save();
                openMainWindow();
            });
        }

        private void openMainWindow()
        {
            MainWindow mainWindow = new MainWindow();
            // The new window becomes the application's main window and is shown before this one
            // closes, so closing the start window doesn't leave the app with no window.
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
    }
}
