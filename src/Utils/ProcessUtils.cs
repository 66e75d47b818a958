using System.Diagnostics;

namespace AIDesktopTools.Utils;

public class ProcessUtils
{
    /// <summary>
    /// Opens the url in the system's default browser.
    /// </summary>
    public static void OpenBrowser(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
