using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// The product's own back end: account, score and app information.
    /// </summary>
    public class ServerAPI : APIBase
    {
        private const string SERVER_BASE = "https://toolhost.example/api/apptools";

        public static string getServerBaseUrl()
        {
            return HttpUtils.ApplyHostOverride(SERVER_BASE);
        }
    }
}
