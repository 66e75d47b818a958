/*
 * Static helpers for a WPF desktop app: screen and DPI queries, Windows build and registry checks,
 * clipboard reads and writes, theme switching, window sizing and thread dispatch. The build-number
 * checks parse the string that HKLM_GetString returns. Work that must run on the UI thread goes
 * through RunOnMain; delayRun and ExecuteInOrder call it from a thread-pool thread after sleeping.
 * UpdateTheme rewrites the sources of the merged resource dictionaries and then notifies
 * MsgBroadcaster. doFitCurrentDevice writes the window's device transform into Config before
 * sizing, so the window must already have a presentation source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Windows;
using Microsoft.Win32;

namespace AIDesktopTools.Utils;

public class SysUtils
{
    /// <summary>
    /// Frees the GDI bitmap handle that PasteImage gets from GetHbitmap; the garbage collector does
    /// not release such handles.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// 获取屏幕宽度（无缩放）
    /// </summary>
    public static double GetScreenWidth()
    {
        return SystemParameters.PrimaryScreenWidth;
    }

    /// <summary>
    /// 获取屏幕高度（无缩放）
    /// </summary>
    public static double GetScreenHeight()
    {
        return SystemParameters.PrimaryScreenHeight;
    }

    /// <summary>
    /// True when the running build is at least number. A key that cannot be opened reads as "-1",
    /// so the result is false for any positive number. A missing value under an existing key gives
    /// null, which int.Parse rejects with an exception.
    /// </summary>
    public static bool is_GE_OSBuildNumber(int number)
    {
        var buildInt = int.Parse(GetWindowsBuildNumber());
        return buildInt >= number;
    }

    /// <summary>
    /// The comparison is reversed: true when the running build is at most number. For example,
    /// number 22000 on build 19045 gives true. A "-1" build is true for any non-negative number.
    /// </summary>
    public static bool is_LE_OSBuildNumber(int number)
    {
        int                buildInt = int.Parse(GetWindowsBuildNumber());
        return number >= buildInt;
    }

    public static bool isOptimalWindows()
    {
        // Build 19040 or newer counts as optimal; for example, 19045 gives true and 18363 gives
        // false.
        return is_GE_OSBuildNumber(19040);
    }

    private static string GetWindowsBuildNumber()
    {
        return HKLM_GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber");
    }

    /// <summary>
    /// Returns "-1" when the key cannot be opened or any exception occurs, including a failed cast
    /// when the value is not a string. A missing value under an existing key returns null instead.
    /// </summary>
    public static string HKLM_GetString(string path, string key)
    {
        try
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path);
            if (registryKey == null)
            {
                return "-1";
            }

            return (string)registryKey.GetValue(key);
        }
        catch
        {
            return "-1";
        }
    }

    public static long GetTimestamp()
    {
        // Whole seconds since 1970-01-01, measured from the UTC clock and truncated toward zero.
        return (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
    }

    /// <summary>
    /// Millisecond counterpart of GetTimestamp. It uses the same UTC offset from 1970, truncated to
    /// whole milliseconds, so the result is about 1000 times the seconds value.
    /// </summary>
    public static long GetTimestampMS()
    {
        return (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
    }

    /// <summary>
    /// BaseDirectory normally ends with a directory separator, which is why PasteImage can append
    /// "cache" by plain concatenation.
    /// </summary>
    public static string GetAppRootPath()
    {
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    public static DPIScaleData getDefaultDPI()
    {
        // Reads non-public static SystemParameters properties through reflection. If a property is
        // missing, its value is null and the int cast throws. The results are raw DPI values such
        // as 96 or 120, not ratios.
        PropertyInfo dpiX = typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static);
        int scaleX = (int)dpiX?.GetValue(null, null);

        // The vertical value comes from the property named "Dpi", not from a Y-specific name.
        PropertyInfo dpiY = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
        int scaleY = (int)dpiY?.GetValue(null, null);
        return new DPIScaleData(scaleX, scaleY);
    }

    /// <summary>
    /// Returns scale ratios, unlike the raw DPI values from getDefaultDPI. For example, an M11 of
    /// 1.25 gives 120 DPI and then a scale of 1.25. A visual that is not connected to a
    /// presentation source gives 1.0 on both axes.
    /// </summary>
    public static DPIScaleData getDefaultDPIScale(Visual visual)
    {
        double baseDpi = 96.0;
        // Get the DPI of the monitor where the given visual element is located
        PresentationSource presentationSource = PresentationSource.FromVisual(visual);
        double             dpiXValue          = baseDpi;
        double             dpiYValue          = baseDpi;
        if (presentationSource != null)
        {
            // Getting the DPI to system DPI is consider 100% scaling
            dpiXValue = baseDpi * presentationSource.CompositionTarget.TransformToDevice.M11;
            dpiYValue = baseDpi * presentationSource.CompositionTarget.TransformToDevice.M22;
        }

        double scaleX             = dpiXValue / baseDpi;
        double scaleY             = dpiYValue / baseDpi;
        DPIScaleData scaleUiElement = new DPIScaleData(scaleX, scaleY);
        return scaleUiElement;
    }

    /// <summary>
    /// Walks the 32-bit registry view of the uninstall list and returns true on the first
    /// DisplayName that contains the 2012 redistributable name. Entries registered only in the
    /// 64-bit view are not examined.
    /// </summary>
    public static bool chk_vc2012_support()
    {
        using RegistryKey localMachine     = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using RegistryKey uninstallRegistry = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        // 检查是否成功打开了Uninstall键  
        if (uninstallRegistry != null)
        {
            // 获取Uninstall键下的所有子键名  
            string[] subkeyNames = uninstallRegistry.GetSubKeyNames();

            // 遍历所有子键  
            foreach (string subkeyName in subkeyNames)
            {
                // 尝试打开每个子键  
                using RegistryKey subkeyRegistry = uninstallRegistry.OpenSubKey(subkeyName);
                // 获取程序的显示名称或其他信息（如果需要）  
                string displayName = subkeyRegistry.GetValue("DisplayName") as string;
                // 检查是否成功打开了子键并且显示名称不为空  
                if (displayName != null)
                {
                    // Contains is a case-sensitive substring test, so names with architecture or
                    // version suffixes after this text still match.
                    if (displayName.Contains("Microsoft Visual C++ 2012 Redistributable"))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Discards the success flag; callers that need to know whether the copy worked use
    /// TrySetTextToClipboard.
    /// </summary>
    public static void SetTextToClipboard(string text)
    {
        TrySetTextToClipboard(text);
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only text before touching the clipboard. A busy clipboard
    /// can block the caller for about a second in the WinForms retries before the single WPF
    /// attempt runs. Both clipboard APIs need an STA thread; on another thread both throw and the
    /// result is false.
    /// </summary>
    public static bool TrySetTextToClipboard(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // 先尝试 WinForms：对长文本通常更稳
        try
        {
            // copy=true; retryTimes/delay 让剪贴板占用时自动重试
            System.Windows.Forms.Clipboard.SetDataObject(text, true, 10, 100);
            return true;
        }
        catch
        {
            // 再兜底尝试 WPF
            try
            {
                System.Windows.Clipboard.SetDataObject(text, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Makes up to 10 attempts to publish PNG plus DIB, then 3 attempts with plain SetImage,
    /// sleeping 80 ms after each failure. Worst case, 13 sleeps block the calling thread for about
    /// 1040 ms before it returns false.
    /// </summary>
    public static bool TrySetImageToClipboard(System.Windows.Media.Imaging.BitmapSource image)
    {
        if (image == null)
        {
            return false;
        }

        const int maxRetries = 10;

        // 1) 先尝试写入 PNG + DIB 双格式（兼容大多数 App）
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                // The PNG is encoded again on every attempt because the memory stream is disposed
                // when each attempt's block ends.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using var ms = new System.IO.MemoryStream();
                encoder.Save(ms);
                // Rewinding lets readers of the "PNG" format get the whole encoded image instead
                // of an empty read from the end.
                ms.Position = 0;

                var dataObj = new System.Windows.DataObject();
                dataObj.SetData("PNG", ms, false); // 不要自动转换
                dataObj.SetImage(image); // 写入 DIB 兜底

                // copy=true keeps the data on the clipboard after this application exits.
                System.Windows.Clipboard.SetDataObject(dataObj, true);
                return true;
            }
            catch
            {
                Thread.Sleep(80);
            }
        }

        // 2) 降级：只用 WPF 的 SetImage
        for (int i = 0; i < 3; i++)
        {
            try
            {
                System.Windows.Clipboard.SetImage(image);
                return true;
            }
            catch
            {
                Thread.Sleep(80);
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces each merged dictionary with a fresh one whose Source is rewritten: SkinDefault.xaml
    /// and SkinDark.xaml swap as whole names, and other paths have every Light/Dark substring
    /// replaced. A theme other than "Dark" or "Light" leaves paths unchanged but still reloads
    /// every dictionary. The loop walks a copy so that Remove/Add does not disturb enumeration.
    /// Each reload is appended, so the original order is restored after the last one. Every merged
    /// dictionary needs a Source.
    /// </summary>
    public static void UpdateTheme(string theme)
    {
        List<ResourceDictionary> dictionaries = Application.Current.Resources.MergedDictionaries.ToList();
        foreach (ResourceDictionary dictionary in dictionaries)
        {
            string source = dictionary.Source.OriginalString;

            if (theme.Equals("Dark"))
            {
                if (source.EndsWith("SkinDefault.xaml"))
                {
                    source = source.Replace("SkinDefault.xaml", "SkinDark.xaml");
                }
                else
                {
                    // For example, ".../Light/Button.xaml" becomes ".../Dark/Button.xaml". Replace
                    // changes every occurrence in the path, not just a folder name.
                    source = source.Replace("Light", "Dark");
                }
            }
            else if (theme.Equals("Light"))
            {
                if (source.EndsWith("SkinDark.xaml"))
                {
                    source = source.Replace("SkinDark.xaml", "SkinDefault.xaml");
                }
                else
                {
                    source = source.Replace("Dark", "Light");
                }
            }

            ResourceDictionary themedDictionary = new ResourceDictionary
            {
                Source = new Uri(source, UriKind.RelativeOrAbsolute)
            };

            Application.Current.Resources.MergedDictionaries.Remove(dictionary);
            Application.Current.Resources.MergedDictionaries.Add(themedDictionary);
        }

        // The broadcast runs only after every dictionary is reloaded, so listeners that look up
        // resources see the new theme.
        MsgBroadcaster.UpdateTheme();
    }

    /// <summary>
    /// Invoke is synchronous: the caller blocks until the action finishes on the UI thread, and
    /// exceptions from the action propagate back to it. When called on the UI thread, the action
    /// runs directly.
    /// </summary>
    public static void RunOnMain(Action action)
    {
        Application.Current.Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Height is 90% of the work-area height, capped at 920. Width is that height times the fixed
    /// ratio and 1.08, at least MinWidth and at most 92% of the work-area width. The window is then
    /// centered in the work area. For example, a 1040-high work area gives height 920 (936 capped)
    /// and width 920 × 0.61105 × 1.08 ≈ 607.
    /// </summary>
    public static void doFitCurrentDevice(Window window, Action action = null)
    {
        PresentationSource presentationSource = PresentationSource.FromVisual(window);
        // FromVisual returns null for a window not yet connected to a presentation source, and
        // this line then throws; the scale stored in Config is shared with other code.
        Config.dpiM11 = presentationSource.CompositionTarget.TransformToDevice.M11;
        Config.dpiM22 = presentationSource.CompositionTarget.TransformToDevice.M22;
        // 获取工作区尺寸
        Rect    workArea = SystemParameters.WorkArea;
        // 计算窗口尺寸
        double  desiredHeight = Math.Min(workArea.Height * 0.9, 920);
        // WorkArea is in device-independent units, so every size computed here is too.
        double  desiredWidth  = desiredHeight * 0.6110500000000001;
        double  sc            = 1.08;
        double  finalWidth    = Math.Max(window.MinWidth, desiredWidth * sc);
        double  maxAllowed    = workArea.Width * 0.92;

        window.Height = desiredHeight;
        window.Width  = Math.Min(finalWidth, maxAllowed);

        // 设置窗口位置（居中）
        window.Left = workArea.Left + (workArea.Width - window.Width) / 2;
        window.Top  = workArea.Top + (workArea.Height - window.Height) / 2;

        // The callback runs after size and position are applied.
        action?.Invoke();
    }

    /// <summary>
    /// This overload does no sizing; it only runs the callback.
    /// </summary>
    public static void doFitCurrentDevice(UserControl userControl, Action action = null)
    {
        action?.Invoke();
    }

    /// <summary>
    /// The caller returns at once. A thread-pool thread sleeps and then calls the blocking
    /// RunOnMain, so that pool thread is held until the action finishes on the UI thread.
    /// </summary>
    public static void delayRun(int ms, Action action = null)
    {
        Task.Run(delegate
        {
            Thread.Sleep(ms);
            RunOnMain(() => { action?.Invoke(); });
        });
    }

    public static string getAppVersion()
    {
        var                appName = Assembly.GetExecutingAssembly().GetName().Version;
        System.Version     sb      = new System.Version(appName.Major, appName.Minor, appName.Build);
        return sb.ToString();
    }

    /// <summary>
    /// Constructing MailAddress only validates the address; a malformed one throws FormatException
    /// and shows the invalid-address message. The subject is URL-escaped, but the address goes into
    /// the link as given. Any other failure, such as a null address or no mailto handler, shows the
    /// generic error. The result is true only after the shell start succeeds.
    /// </summary>
    public static bool OpenEmailClient(string emailAddress, string subject = "")
    {
        try
        {
            // 验证邮箱地址格式
            var mailAddress = new MailAddress(emailAddress);

            // 构建mailto链接
            string mailtoLink = $"mailto:{emailAddress}?subject={Uri.EscapeDataString(subject)}";

            // 打开默认邮件客户端
            Process.Start(new ProcessStartInfo(mailtoLink) { UseShellExecute = true });
            return true;
        }
        catch (FormatException)
        {
            MessageBoxUtils.Error("无效的邮箱地址，请检查格式。");
        }
        catch (Exception ex)
        {
            MessageBoxUtils.Error("无法打开邮件客户端：" + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Checks role membership of the current token. Under UAC, an administrator running without
    /// elevation is usually reported as not in the role.
    /// </summary>
    public static bool IsUserAdministrator()
    {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Relative URLs get the server base URL as a prefix; for example, "/help" becomes base +
    /// "/help". ShowDialog blocks the caller until the browser window closes.
    /// </summary>
    public static void OpenBrowserWindow(string url, double width = 450, double height = 800)
    {
        if (!HttpUtils.isHttpUrl(url))
        {
            url = ServerAPI.getServerBaseUrl() + url;
        }

        BrowserWindow browserWindow = new BrowserWindow(url);
        browserWindow.Width  = width;
        browserWindow.Height = height;
        browserWindow.ShowDialog();
    }

    /// 保存剪切板图像到文件
    /// <returns>保存的文件路径，失败时返回null</returns>
    public static string PasteImage()
    {
        // Returns null both when the clipboard holds no image and when any step throws; failures
        // are only traced. Clipboard.GetImage needs an STA thread.
        try
        {
            // 获取剪切板图像
            System.Drawing.Image image = System.Windows.Forms.Clipboard.GetImage();
            if (image == null)
            {
                return null;
            }

            // 将Image转换为BitmapSource
            using (var bitmap = new System.Drawing.Bitmap(image))
            {
                IntPtr hBitmap = bitmap.GetHbitmap();
                try
                {
                    // The handle stays valid until the finally block, which runs after the encoder
                    // has written the file.
                    var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                                                                                    hBitmap,
                                                                                                    IntPtr.Zero,
                                                                                                    Int32Rect.Empty,
                                                                                                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
                                                                                                   );

                    // 创建保存目录
                    string cacheFolder = SysUtils.GetAppRootPath() + "cache";
                    FileUtils.CreateDirectory(cacheFolder);

                    // 生成唯一文件名
                    string fileName   = $"paste_img_{DateTime.Now:yyyyMMdd_HHmmssfff}.png";
                    string outputPath = Path.Combine(cacheFolder, fileName);

                    // 保存文件
                    using (var fileStream = new FileStream(outputPath, FileMode.Create))
                    {
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
                        encoder.Save(fileStream);
                    }

                    return outputPath;
                }
                finally
                {
                    // Runs on both success and failure, so the handle from GetHbitmap is always
                    // released.
                    DeleteObject(hBitmap);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"粘贴图像失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The caller returns at once while the steps run in sequence on one thread-pool thread. UI
    /// steps go through the blocking RunOnMain, so a step finishes before its delay starts. For
    /// example, (a, 500, true), (b, 0, false) runs a on the UI thread, waits 500 ms, then runs b on
    /// the pool thread. A throwing step is traced, and the remaining steps still run.
    /// </summary>
    public static void ExecuteInOrder(params (Action action, int delayMs, bool isMainThread)[] steps)
    {
        Task.Run(() =>
        {
            foreach (var (action, delayMs, isMain) in steps)
            {
                try
                {
                    // Concatenating a delegate logs its type name, not the method it wraps.
                    Trace.WriteLine("action:" + action + ",Runed");
                    // 判断是否需要在UI线程执行
                    if (isMain)
                    {
                        RunOnMain(() => { action?.Invoke(); });
                    }
                    else
                    {
                        action?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"执行操作时发生异常: {ex.Message}");
                }

                // 延迟指定的时间（毫秒）
                if (delayMs > 0)
                {
                    Thread.Sleep(delayMs);
                }
            }
        });
    }
}
