/*
 * Opens a borderless, maximized CefSharp browser window that loads the given HTML page, then hands
 * the page its model once the main frame has loaded. When assembly JSON is given, the page's
 * load_multi_objects gets it together with the model fallback argument; otherwise
 * ThreeJsHelper.TryLoadModel chooses between the local file and the remote URL. The constructor is
 * private, so ShowModel is the only way to create the window: it initializes CefSharp for the
 * owner, shows the window and raises OnFullScreenOpened. Closing the window disposes the browser
 * and raises OnFullScreenClosed.
 */
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Windows;
using System.Windows.Input;

namespace AIDesktopTools.Windows;

/// <summary>
/// Shows a 3D viewer page over the whole screen; Esc closes it. The page gets the assembly when
/// one is given, else the model (local file first, remote URL as fallback).
/// </summary>
public class ThreeDModelFullWindow : Window
{
    /// <summary>
    /// Static, so these events are shared by every full-screen window and fire once for each window
    /// that opens or closes.
    /// </summary>
    public static event Action OnFullScreenOpened;
    public static event Action OnFullScreenClosed;

    private readonly ChromiumWebBrowser browser = new ChromiumWebBrowser();

    private ThreeDModelFullWindow(string html, string remoteUrl, string localPath, string assemblyJson)
    {
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        Content = browser;
        browser.FrameLoadEnd += (s, e) =>
        {
            // Subframes also raise FrameLoadEnd, so only the main frame's load triggers the model
            // load; without this check the model could be loaded more than once.
            if (!e.Frame.IsMain)
            {
                return;
            }
            // CefSharp raises FrameLoadEnd off the WPF UI thread, so the script call is marshalled
            // onto the window's dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!string.IsNullOrEmpty(assemblyJson))
                {
                    // assemblyJson is inserted into the script text unchanged, so it must already
                    // be a valid JavaScript value, such as a JSON array or object.
                    browser.ExecuteScriptAsync("load_multi_objects(" + assemblyJson + "," + ThreeJsHelper.GetModelFallbackArgument(localPath, remoteUrl) + ")");
                }
                else
                {
                    ThreeJsHelper.TryLoadModel(browser, localPath, remoteUrl, true);
                }
            }));
        };
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        // The page is loaded only after the window is Loaded, so the browser control is already in
        // the visual tree when loading starts.
        Loaded += (s, e) => browser.LoadHtml(html, "local://app/fullscreen/");
        Closed += (s, e) =>
        {
            ThreeJsHelper.DisposeBrowser(browser);
            // Raised after the browser is disposed, so subscribers see the window fully torn down.
            OnFullScreenClosed?.Invoke();
        };
    }

    public static void ShowModel(Window owner, string html, string remoteUrl, string localPath, string assemblyJson = null)
    {
        CefSharpUtils.Init(owner);
        new ThreeDModelFullWindow(html, remoteUrl, localPath, assemblyJson) { Owner = owner }.Show();
        // Show is not modal, so this event fires right after the window appears, before the page
        // has finished loading.
        OnFullScreenOpened?.Invoke();
    }
}
