using CefSharp;
using CefSharp.Wpf;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Starts the embedded browser engine once, on the UI thread, before the first 3D viewer is
    /// made; every viewer calls Init before it creates a browser, so the first one wins.
    /// </summary>
    public static class CefSharpUtils
    {
        /// <summary>
        /// The owner is the control about to create a browser; only the first call does work.
        /// </summary>
        public static void Init(object owner = null)
        {
            if (Cef.IsInitialized)
            {
                return;
            }

            var settings = new CefSettings();
            // The viewer pages draw with WebGL and get their models as data URLs.
            settings.CefCommandLineArgs["enable-webgl"] = "1";
            settings.CefCommandLineArgs["ignore-gpu-blocklist"] = "1";
            Cef.Initialize(settings);
        }

        /// <summary>
        /// Shuts the engine down when the program closes; on logout it keeps running.
        /// </summary>
        public static void Exit(bool isAppClosing)
        {
            if (isAppClosing && Cef.IsInitialized)
            {
                Cef.Shutdown();
            }
        }
    }
}
