using System;
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools.Windows;

/// <summary>
/// A plain window that shows one web page.
/// </summary>
public class BrowserWindow : Window
{
    public BrowserWindow(string url)
    {
        WebBrowser browser = new WebBrowser();
        Content = browser;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Loaded += (s, e) => browser.Navigate(new Uri(url, UriKind.Absolute));
    }
}
