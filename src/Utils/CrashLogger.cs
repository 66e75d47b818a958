using System;
using System.IO;

namespace AIDesktopTools.Utils;

public class CrashLogger
{
    private static readonly object locker = new object();

    /// <summary>
    /// Appends a timestamped entry to logs/crash.log under the app folder. Never throws: a failed
    /// write is dropped.
    /// </summary>
    public static void Log(string title, Exception ex = null)
    {
        try
        {
            string dir = Path.Combine(SysUtils.GetAppRootPath(), "logs");
            Directory.CreateDirectory(dir);
            string text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {title}{Environment.NewLine}";
            if (ex != null)
            {
                text += ex + Environment.NewLine;
            }
            lock (locker)
            {
                File.AppendAllText(Path.Combine(dir, "crash.log"), text);
            }
        }
        catch
        {
        }
    }
}
