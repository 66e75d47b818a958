/*
 * Fetches the server's notices on the first Init and turns the JSON array under "msg" into title,
 * content and url rows for the item list. An empty-state text is shown when the array is empty.
 * The isLoaded flag is set before the request, so repeated Init calls don't start a second fetch.
 * It is cleared again when the response fails, so a later Init retries. Clicking a notice opens
 * its url only when it is an http link.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The side panel of the home page and the user centre: the server's notices, each opening its
    /// link when it has one.
    /// </summary>
    public partial class EN_NotificationPanel : UserControl
    {
        private readonly ServerAPI serverAPI = new ServerAPI();
        private bool isLoaded = false;

        public EN_NotificationPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fetches the notices once; later calls keep what is shown.
        /// </summary>
        public void Init()
        {
            if (isLoaded)
            {
                return;
            }
            isLoaded = true;
            serverAPI.get_notices((ResponseData resp) =>
            {
                // The response handler touches controls, so all of its work runs on the UI thread.
                SysUtils.RunOnMain(() =>
                {
                    // An error response and a response without the array both take the retry path
                    // below.
                    JArray notices = resp.IsError() ? null : resp.GetArray("msg");
                    if (notices == null)
                    {
                        isLoaded = false;
                        return;
                    }
                    // A missing field becomes an empty string, so a notice without a url does
                    // nothing when clicked.
                    IC_Notices.ItemsSource = notices.Select(n => new
                    {
                        Title = n["title"]?.ToString() ?? "",
                        Content = n["content"]?.ToString() ?? "",
                        Url = n["url"]?.ToString() ?? ""
                    }).ToList();
                    TB_Empty.Visibility = notices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                });
            });
        }

        private void B_Notice_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The url is read from the clicked element's Tag. Anything that is empty or not an
            // http url is ignored.
            string url = (sender as FrameworkElement)?.Tag as string;
            if (!string.IsNullOrEmpty(url) && HttpUtils.isHttpUrl(url))
            {
                ProcessUtils.OpenBrowser(url);
            }
        }
    }
}
