using System.Diagnostics;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// The link to a running presentation program, PowerPoint (POWERPNT) or WPS Presentation (wpp).
    /// </summary>
    public static class PptNativeBridge
    {
        public static bool IsAnyPresentationAppRunning()
        {
            return Process.GetProcessesByName("POWERPNT").Length > 0 || Process.GetProcessesByName("wpp").Length > 0;
        }
    }
}
