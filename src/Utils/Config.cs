using System;
using System.IO;
using System.Text.Json;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The program's settings and the signed-in user, kept as JSON in config.json beside the program.
    /// </summary>
    public class Config
    {
        public static double dpiM11 = 1.0;
        public static double dpiM22 = 1.0;

        private static Config instance;
        private static readonly object locker = new object();

        public static string ConfigFilePath
        {
            get { return Path.Combine(SysUtils.GetAppRootPath(), "config.json"); }
        }

        /// <summary>
        /// When set (for example "http://127.0.0.1:5080"), replaces the scheme and host of every
        /// address that HttpUtils calls, so that runs reach a server on this machine.
        /// </summary>
        public string ServerHostOverride { get; set; } = "";
        public string Language { get; set; } = "";
        public UserBaseInfo UserBaseInfo { get; set; } = new UserBaseInfo();
        public string GenModel { get; set; } = "";
        public string SaveImgPath { get; set; } = Path.Combine(SysUtils.GetAppRootPath(), "SaveImages");
        public string RenderImgPath { get; set; } = Path.Combine(SysUtils.GetAppRootPath(), "cache", "render");
        public string CropTmpImgFilePath { get; set; } = Path.Combine(SysUtils.GetAppRootPath(), "cache", "crop_tmp.png");
        public string CustomConfigPath { get; set; } = SysUtils.GetAppRootPath();
        public string SDWebUICustomConfigPath { get; set; } = "";
        /// <summary>
        /// The user's own renderers on this machine: the SD web UI's address and launch script, and
        /// ComfyUI's address.
        /// </summary>
        public string SDWebUIAddress { get; set; } = "http://127.0.0.1:7860";
        public string SDWebUILaunchFile { get; set; } = "";
        public string ComfyUIAddress { get; set; } = "http://127.0.0.1:8188/";
        public string AppUpdateInfo { get; set; } = "";
        public string SkipUpdateVersion { get; set; } = "";
        public bool IsAutoUpdate { get; set; } = false;
        public long lastUpdateCheck { get; set; } = 0;
        public string RechargeOption { get; set; } = "";
        public string AIChatModels { get; set; } = "";
        public string ContactEmail { get; set; } = "";
        public string TutorialUrl { get; set; } = "";
        public bool UseIntegratedSidebar { get; set; } = false;
        public bool IsWindowRenderSidebarExpanded { get; set; } = true;
        public bool IsShowThreeDDragHelp { get; set; } = true;
        public double WinLeft { get; set; } = 0;
        public double WinTop { get; set; } = 0;
        public double WinWidth { get; set; } = 0;
        public double WinHeight { get; set; } = 0;

        public static Config get()
        {
            lock (locker)
            {
                if (instance == null)
                {
                    load();
                }
                return instance;
            }
        }

        /// <summary>
        /// Reads config.json again; a missing or unreadable file gives the defaults.
        /// </summary>
        public static Config load()
        {
            Config loaded = null;
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    loaded = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigFilePath));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Config load failed: " + ex.Message);
            }
            lock (locker)
            {
                instance = loaded ?? new Config();
                if (instance.UserBaseInfo == null)
                {
                    instance.UserBaseInfo = new UserBaseInfo();
                }
                return instance;
            }
        }

        public static void save()
        {
            string json;
            lock (locker)
            {
                json = JsonSerializer.Serialize(get(), new JsonSerializerOptions { WriteIndented = true });
            }
            File.WriteAllText(ConfigFilePath, json);
        }

        /// <summary>
        /// Keeps the main window's place and size, saved with the other settings.
        /// </summary>
        public static void initWinParam(System.Windows.Window window)
        {
            Config config = get();
            config.WinLeft = window.Left;
            config.WinTop = window.Top;
            config.WinWidth = window.ActualWidth;
            config.WinHeight = window.ActualHeight;
            save();
        }
    }
}
