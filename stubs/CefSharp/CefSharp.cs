// Stand-in for CefSharp (CefSharp.Wpf embedded browser), written from the program's calls; it shows no web page.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// The settings are ignored and the result is always true; real CefSharp starts the
        /// Chromium runtime and returns false when that fails.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            // Only the flag is cleared, so Initialize can be called again; real CefSharp cannot be
            // initialized a second time in the same process after Shutdown.
            IsInitialized = false;
        }

        public static uint ColorSetARGB(uint a, uint r, uint g, uint b)
        {
            return (a << 24) | (r << 16) | (g << 8) | b;
        }
    }

    public class CefSettingsBase
    {
        public System.Collections.Generic.IDictionary<string, string> CefCommandLineArgs { get; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    public class BrowserSettings
    {
        public uint BackgroundColor { get; set; }
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame) { Frame = frame; }
        public IFrame Frame { get; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public JavascriptMessageReceivedEventArgs(object message) { Message = message; }
        public object Message { get; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings : CefSharp.CefSettingsBase
    {
    }

    /// <summary>
    /// Shows a note instead of a page. LoadHtml raises FrameLoadEnd for the main frame afterwards
    /// on the dispatcher, so callers go on as after a real load; scripts run nowhere.
    /// </summary>
    public class ChromiumWebBrowser : ContentControl, IDisposable
    {
        private class MainFrame : IFrame
        {
            public bool IsMain { get { return true; } }
        }

        public ChromiumWebBrowser()
        {
            Content = new TextBlock
            {
                Text = "The embedded browser is not available.",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        public BrowserSettings BrowserSettings { get; } = new BrowserSettings();

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;

        public void LoadHtml(string html, string url)
        {
            // The events are raised on the WPF dispatcher, whereas real CefSharp raises
            // FrameLoadEnd and ConsoleMessage on its own threads.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs("Embedded browser not available; page not shown: " + url));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new MainFrame()));
            }));
        }

        public void ExecuteScriptAsync(string script)
        {
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            // Always returns a failed response without running the script; real CefSharp evaluates
            // it in the page and returns its result.
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "Embedded browser not available" });
        }

        /// <summary>
        /// Empty here, while real CefSharp releases the browser and its Chromium instance.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
