/*
 * Shows the home page of navigation cards: it loads a card list from the server, caches it on disk
 * per UI language, lets the user filter it by category tag and keyword, and groups the result by
 * category. get_exe_navs first renders any disk cache and then requests fresh data.
 * RenderNavsWhenLayoutReady holds the first data set in the pending fields until the control is
 * loaded, has a non-zero width and is not suppressed; Loaded, SizeChanged and SuppressLayoutUpdate
 * each retry that pending render. renderExeNavsFromData rebuilds the master list, adds local cards
 * and sizes them, and applyExeNavFilter fills the bound collections. Card clicks and the agent
 * input box hand control to pages of the main window, and doInit creates the ServerAPI that the
 * request needs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Modules.Components;

namespace AIDesktopTools.Modules
{
    public partial class ExeNavs : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Card actions hidden from the homepage
        /// </summary>
        private static readonly HashSet<string> hiddenExeNavActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ArchFacadeTransfer"
        };

        /// <summary>
        /// Action keys placed in the "popular" category by getExeNavCategory, matched
        /// case-insensitively. This set is checked first, so a key listed here wins over any later
        /// set.
        /// </summary>
        private static readonly HashSet<string> catPopular = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NanoBananaPro", "DesignAgent", "ReplicateAIRedraw"
        };

        /// <summary>
        /// Action keys for the "interior" category, checked after the popular set.
        /// </summary>
        private static readonly HashSet<string> catInterior = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LayoutGeneration", "MaoPiAutoRender", "3Ddetailedrender", "SuRender", "ObjMultiView",
            "RoomFurnRemove", "FurnitureList", "ReplaceBg", "FengGeZhuanHuan"
        };

        /// <summary>
        /// Action keys for the "gen3d" category, checked after the popular and interior sets.
        /// </summary>
        private static readonly HashSet<string> cat3DGen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Sam-body", "MultiObjects3D", "Trellis-3D"
        };

        /// <summary>
        /// Action keys for the "arch" category, checked last; any key found in none of the sets
        /// falls into "edit".
        /// </summary>
        private static readonly HashSet<string> catArch = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ArchPlanDesign", "ArchAerialRender", "ArchDetailRender"
        };

        /// <summary>
        /// Set by doInit and null before it, which is why the click and agent handlers return early
        /// when it is null.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Created in doInit; get_exe_navs calls it whenever no successful fetch has happened yet
        /// in the current language.
        /// </summary>
        private ServerAPI serverAPI;
        /// <summary>
        /// Set after a successful fetch, and get_exe_navs skips the network while it is true; a
        /// language change resets it to force a refetch.
        /// </summary>
        private bool isNavsInited = false;
        /// <summary>
        /// Prevents overlapping requests; it is cleared at the start of the response handler,
        /// before any refetch.
        /// </summary>
        private bool isNavsLoading = false;
        /// <summary>
        /// Compact JSON of the array shown now; server data equal to it is not rendered a second
        /// time.
        /// </summary>
        private string lastRenderedNavsJson = null;
        private EN_NotificationPanel notificationPanel;
        /// <summary>
        /// True while SuppressLayoutUpdate(true) is in effect; it blocks both the first render and
        /// any relayout.
        /// </summary>
        private bool isSuppressLayoutUpdate = false;
        /// <summary>
        /// Stays false until the first render. After that, new data is rendered at once, even while
        /// the width is not stable.
        /// </summary>
        private bool hasRenderedNavs = false;
        /// <summary>
        /// Data that arrived before the first render and waits for a stable width. Only the latest
        /// data set is kept.
        /// </summary>
        private JArray pendingInitialNavsData = null;
        /// <summary>
        /// JSON text for pendingInitialNavsData; it becomes lastRenderedNavsJson once the pending
        /// data is rendered.
        /// </summary>
        private string pendingInitialNavsJson = null;
        /// <summary>
        /// The tag the user picked last. It may be unchecked, and applyExeNavFilter then treats the
        /// filter as "all".
        /// </summary>
        private MatLibTagItem curExeNavTagItem;
        private double exeNavSearchTopMarginHeight;

        /// <summary>
        /// 首页封面地址：旧地址的封面重定向到新的封面地址。
        /// </summary>
        private const string WindowsHomeThumbnailBaseUrl =
            "https://img.toolbox-cdn.example/windows-app/exe_nav_thumbs/";

        /// <summary>
        /// Prefix matched by normalizeHomeThumbnailUrl and replaced with the base above.
        /// </summary>
        private const string LegacyHomeThumbnailBaseUrl =
            "https://legacy-cdn.example/exe_nav_thumbs/";

        /// <summary>
        /// Lets the body of doInit run only once per instance.
        /// </summary>
        private bool isFirstInit = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged so that XAML bindings to this control refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Cards that pass the current filter, as a flat list. applyExeNavFilter clears and refills
        /// it in place.
        /// </summary>
        public ObservableCollection<ExeNavItem> exeNavItems = new ObservableCollection<ExeNavItem>();
        /// <summary>
        /// Unfiltered master list of server cards plus local cards. Only renderExeNavsFromData
        /// fills it.
        /// </summary>
        private readonly List<ExeNavItem> allExeNavItems = new List<ExeNavItem>();
        /// <summary>
        /// Category tags shown above the cards. initExeNavTags rebuilds them for each language.
        /// </summary>
        public ObservableCollection<MatLibTagItem> exeNavTagItems = new ObservableCollection<MatLibTagItem>();
        /// <summary>
        /// Trimmed search text, read again from the text box on every filter pass.
        /// </summary>
        private string exeNavSearchKeyword = "";
        /// <summary>
        /// Filtered cards grouped by category. Each filter pass rebuilds it.
        /// </summary>
        public ObservableCollection<ExeNavCategoryGroup> exeNavGroups = new ObservableCollection<ExeNavCategoryGroup>();

        /// <summary>
        /// Default card size and wrap width, used until updateLayout computes real values from the
        /// control width.
        /// </summary>
        private double itemWidth { get; set; } = 96d;
        private double itemHeight { get; set; } = 96d;
        private double wrapWidth { get; set; } = 420d;

        /// <summary>
        /// The change notification fires only when the value differs, so repeated layouts with the
        /// same size do not rebind the cards.
        /// </summary>
        public double ItemWidth
        {
            get => itemWidth;
            set
            {
                if (itemWidth == value) return;
                itemWidth = value;
                OnPropertyChanged(nameof(ItemWidth));
            }
        }

        public double ItemHeight
        {
            get => itemHeight;
            set
            {
                if (itemHeight == value) return;
                itemHeight = value;
                OnPropertyChanged(nameof(ItemHeight));
            }
        }
        public double WrapWidth
        {
            get => wrapWidth;
            set
            {
                if (wrapWidth == value) return;
                wrapWidth = value;
                OnPropertyChanged(nameof(WrapWidth));
            }
        }
        /// <summary>
        /// Unlike the size properties, this setter notifies on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public double ExeNavSearchTopMarginHeight
        {
            get => exeNavSearchTopMarginHeight;
            set
            {
                exeNavSearchTopMarginHeight = value;
                OnPropertyChanged(nameof(ExeNavSearchTopMarginHeight));
            }
        }
        /// <summary>
        /// Replacing a collection notifies the view, but the filter code changes these collections
        /// in place instead.
        /// </summary>
        public ObservableCollection<MatLibTagItem> ExeNavTagItems { get => exeNavTagItems; set { exeNavTagItems = value; OnPropertyChanged(nameof(ExeNavTagItems)); } }
        public ObservableCollection<ExeNavItem> ExeNavItems { get => exeNavItems; set { exeNavItems = value; OnPropertyChanged(nameof(ExeNavItems)); } }
        public ObservableCollection<ExeNavCategoryGroup> ExeNavGroups
        {
            get => exeNavGroups;
            set { exeNavGroups = value; OnPropertyChanged(nameof(ExeNavGroups)); }
        }

        /// <summary>
        /// The control binds to itself, so the XAML can reach ItemWidth, ExeNavGroups and the other
        /// properties directly.
        /// </summary>
        public ExeNavs()
        {
            InitializeComponent();
            this.DataContext = this; // 设置 DataContext 为自己
        }

        /// <summary>
        ///  页面加载完成后调用
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This may render the disk cache, or hold it as pending if the width is not known yet.
            get_exe_navs();
            // Queued at Loaded priority so the attempt runs after layout, when ActualWidth is more
            // likely to be non-zero.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Both branches do the same thing. The real effect here is the render attempt
                // inside the condition.
                if (TryRenderPendingInitialNavs())
                {
                    UpdateExeNavSearchTopMargin();
                }
                else
                {
                    UpdateExeNavSearchTopMargin();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="mainWindow"></param>
        public void doInit(MainWindow mainWindow)
        {
            // 如果不是第一次初始化，直接返回
            if (!isFirstInit) return;
            // The flag is cleared before any other work, so a second call made during setup
            // returns at once.
            isFirstInit = false;
            serverAPI = new ServerAPI();
            this.mainWindow = mainWindow;
            ensureNotificationPanel();
            // Places the notification panel in the main window's side column and shows the expand
            // icon.
            mainWindow.SetColWindowContent(notificationPanel);
            notificationPanel.Init();
            mainWindow.showExpendIcon(true);
            // 注册语言切换事件，切换语言时刷新导航菜单
            LanguageManager.LanguageChanged += OnLanguageChanged;
            // Tags are built before fetching so that applyExeNavFilter has a current tag when the
            // cards arrive.
            initExeNavTags();
            get_exe_navs();
        }

        private void ensureNotificationPanel()
        {
            // Lazily creates a single panel, so doInit and ShowNotificationPanel both place the
            // same instance.
            if (notificationPanel != null)
                return;

            notificationPanel = new EN_NotificationPanel();
        }

        /// <summary>
        /// Shows the shared notification panel again in the given window, the same way doInit does.
        /// </summary>
        public void ShowNotificationPanel(MainWindow mw)
        {
            ensureNotificationPanel();
            mw.SetColWindowContent(notificationPanel);
            notificationPanel.Init();
            mw.showExpendIcon(true);
        }

        private void OnLanguageChanged()
        {
            // Runs on the UI thread because the work rebuilds bound collections and starts a
            // fetch.
            SysUtils.RunOnMain(() =>
            {
                // Rebuilds the tags with labels in the new language; this also re-filters any
                // cards that are already loaded.
                initExeNavTags();
                // 切换语言后强制刷新卡片数据（接口返回不同语言的标题/描述）
                isNavsInited = false;
                // 放弃可能正在排队、尚未进入首页的旧语言卡片。
                pendingInitialNavsData = null;
                pendingInitialNavsJson = null;
                // isNavsInited is now false, so this always requests cards in the new language.
                // The cache is read only if no cards have been loaded yet.
                get_exe_navs();
            });
        }

        /// <summary>
        /// 更新卡片和容器布局
        /// </summary>
        private void updateLayout(int columns = -1)
        {
            // Example with the control 1000 wide and a scroll bar 17 wide: available = 981,
            // columns = ceil(981/250) = 4, width = (981−40)/4 = 235.25, snapped to 232, height =
            // floor(278.4) = 278, wrap = 4×242+2 = 970. Passing columns fixes the column count
            // instead.
            double minItemWidth = 130.0;   // 物理最小宽度
            double maxItemWidth = 240.0;   // 最大宽度


            double gap = 10.0;              // 卡片间距 (左右总和)
            int minColumns = 3;             // 最少列数

            // 1. 获取容器当前可用的实际宽度
            double availableWidth = this.ActualWidth;
            // Before layout the width is zero, so the code assumes room for three minimum cards:
            // 3×140 = 420. That gives 3 columns, a width of 130 (the 8-step snap of 128 is raised
            // back to the minimum), a height of 156 and a wrap of 422.
            if (availableWidth <= 0)
            {
                availableWidth = minColumns * (minItemWidth + gap);
            }
            else
            {
                availableWidth -= SystemParameters.VerticalScrollBarWidth + 2;
            }

            // 2. 动态计算列数 
            if (columns < 0)
            {
                // 重点：使用 Ceiling 保证列数向上取整
                int targetColumns = (int)Math.Ceiling(availableWidth / (maxItemWidth + gap));
                columns = Math.Max(minColumns, targetColumns);
            }

            // 3. 计算容器总间距需求：总间距 = 列数 * gap
            double totalGap = columns * gap;

            // 4. 根据列数计算实际卡片宽度
            double calculatedWidth = (availableWidth - totalGap) / columns;

            // 5. 强制约束边界
            if (calculatedWidth < minItemWidth) calculatedWidth = minItemWidth;
            else if (calculatedWidth > maxItemWidth) calculatedWidth = maxItemWidth;

            // 6. 后处理步进
            calculatedWidth = Math.Max(minItemWidth, Math.Floor(calculatedWidth / 8.0) * 8.0);

            // 高度
            double itemHeightPx = Math.Floor(calculatedWidth * 1.2);

            // 7. 设置容器的包裹宽度
            // 这里的 +2.0 是为了补偿可能的 1 像素浮点误差，确保 WrapPanel 能容纳全部卡片
            double wrapBlockWidth = (columns * (calculatedWidth + gap) + 2.0);

            // If nothing changed, the property setters are not touched.
            if (itemWidth == calculatedWidth && itemHeight == itemHeightPx && wrapWidth == wrapBlockWidth)
            {
                return;
            }

            // The three values are set together on the UI thread so that the bound WrapPanel and
            // cards update as one.
            SysUtils.RunOnMain(() =>
            {
                ItemWidth = calculatedWidth;
                ItemHeight = itemHeightPx;
                WrapWidth = wrapBlockWidth;
            });
        }
        /// <summary>
        /// 从服务器获取功能导航菜单数据
        /// </summary>
        private void get_exe_navs()
        {
            // The disk cache is used only when nothing is shown or pending yet, so a refetch never
            // overwrites visible cards with stale data.
            if (allExeNavItems.Count == 0 && pendingInitialNavsData == null)
            {
                var cached = readExeNavsCache();
                if (!string.IsNullOrEmpty(cached))
                {
                    try
                    {
                        var cachedArray = JArray.Parse(cached);
                        RenderNavsWhenLayoutReady(cachedArray, cached);
                    }
                    catch (Exception ex)
                    {
                        // A corrupt cache is logged and ignored, and the network request below
                        // still runs.
                        Trace.WriteLine("[ExeNavs] 解析首页缓存失败: " + ex.Message);
                    }
                }
            }
            // A successful fetch makes later calls cache-only no-ops until a language change
            // resets the flag.
            if (isNavsInited) return;
            if (isNavsLoading) return;
            isNavsLoading = true;
            // The language is captured at request time so the reply can be checked against the
            // language in use when it arrives.
            string reqLang = currentNavsLang();
            serverAPI.exe_navs((data) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    isNavsLoading = false;
                    // If the language changed while the request was in flight, the reply is
                    // dropped and the cards are fetched again in the current language. The loading
                    // flag is already clear, so the nested call can proceed.
                    if (currentNavsLang() != reqLang) { isNavsInited = false; get_exe_navs(); return; }
                    if (!data.IsError())
                    {
                        var msgArray = data.GetArray("msg");
                        string sjson = msgArray?.ToString(Formatting.None);
                        // This skips a redundant rebuild when the server returns exactly what is
                        // already shown, for example the same data as the cache.
                        if (sjson != null && sjson != lastRenderedNavsJson)
                        {
                            RenderNavsWhenLayoutReady(msgArray, sjson);
                        }
                        // Relayout is done even when nothing was re-rendered, so the card sizes
                        // follow the current width.
                        if (hasRenderedNavs && this.ActualWidth > 0 && !isSuppressLayoutUpdate)
                        {
                            updateLayout();
                        }
                        // The cache is refreshed on every success. A null array gives null JSON,
                        // and the write method ignores that.
                        writeExeNavsCacheAsync(sjson);
                        isNavsInited = true;   // 运行期标记（不持久化）
                    }
                    else if (allExeNavItems.Count == 0)
                    {
                        MessageBoxUtils.Error(data.GetString("msg"));
                    }
                });
            });
        }

        /// <summary>
        /// Ready only when the control is in the visual tree, has a real width and is not in a
        /// suppressed resize animation.
        /// </summary>
        private bool CanRenderNavsAtStableWidth()
        {
            return IsLoaded && ActualWidth > 0.0d && !isSuppressLayoutUpdate;
        }

        /// <summary>
        /// Before the first render, data waits in the pending fields until the width is stable.
        /// After the first render, data is rendered at once. A null array is ignored.
        /// </summary>
        private void RenderNavsWhenLayoutReady(JArray data, string json)
        {
            if (data == null) return;

            // 首次布局完成、宽度稳定之前先暂存数据，待可以渲染时再展开卡片。
            if (!hasRenderedNavs && !CanRenderNavsAtStableWidth())
            {
                pendingInitialNavsData = data;
                pendingInitialNavsJson = json;
                return;
            }

            pendingInitialNavsData = null;
            pendingInitialNavsJson = null;
            renderExeNavsFromData(data);
            lastRenderedNavsJson = json;
        }

        /// <summary>
        /// Renders the held data if the layout is ready now. It returns true only when it rendered
        /// something, and clears the pending fields before rendering.
        /// </summary>
        private bool TryRenderPendingInitialNavs()
        {
            if (pendingInitialNavsData == null || !CanRenderNavsAtStableWidth())
                return false;

            var data = pendingInitialNavsData;
            var json = pendingInitialNavsJson;
            pendingInitialNavsData = null;
            pendingInitialNavsJson = null;
            renderExeNavsFromData(data);
            lastRenderedNavsJson = json;
            return true;
        }

        /// <summary>
        /// Rebuilds the master list from the JSON array. Each element must be an object with title,
        /// thumb, desc, bg and action entries.
        /// </summary>
        private void renderExeNavsFromData(JArray data)
        {
            if (data == null)
                return;

            allExeNavItems.Clear();
            foreach (JObject obj in data)
            {
                ExeNavItem item = new ExeNavItem();
                item.Title = obj["title"].ToString();
                item.Thumb = normalizeHomeThumbnailUrl(obj["thumb"].ToString());
                item.Desc = obj["desc"].ToString();
                // A zero-width space goes between every character, so the description can wrap at
                // any point; exeNavKeywordMatch removes them again before searching.
                item.Desc = string.Join("\u200B", item.Desc?.ToCharArray() ?? new char[0]);
                item.Bg = ColorUtils.getBrush(obj["bg"].ToString());
                item.Action = obj["action"].ToString();
                applyExeNavRename(item);
                allExeNavItems.Add(item);
            }
            // The swap runs before the local cards are added, so it only sees server cards.
            swapHomeCardBackgrounds(allExeNavItems);
            insertLocalCard_WindowCapRender();
            insertLocalCard_Img2DXF();
            // Card sizes are computed before filtering, so the new collections bind with the
            // current sizes.
            updateLayout();
            applyExeNavFilter();
            hasRenderedNavs = true;
        }

        /// <summary>
        /// Exchanges the background brushes of two specific cards, matched case-insensitively. If
        /// either card is missing, nothing changes.
        /// </summary>
        private static void swapHomeCardBackgrounds(IList<ExeNavItem> items)
        {
            if (items == null)
                return;

            var trellisItem = items.FirstOrDefault(item =>
                string.Equals(item?.Action, "Trellis-3D", StringComparison.OrdinalIgnoreCase));
            var gptImage2Item = items.FirstOrDefault(item =>
                string.Equals(item?.Action, "ReplicateAIRedraw", StringComparison.OrdinalIgnoreCase));

            if (trellisItem == null || gptImage2Item == null)
                return;

            var background = trellisItem.Bg;
            trellisItem.Bg = gptImage2Item.Bg;
            gptImage2Item.Bg = background;
        }

        /// <summary>首页导航用什么语言拉取——由 UI 全局语言决定。</summary>
        private static string currentNavsLang()
        {
            // Every UI language other than en-US fetches the zh-cn card set.
            return LanguageManager.CurrentLanguage == "en-US" ? "en" : "zh-cn";
        }

        /// <summary>
        /// Each language has its own file, so after a switch the cache of the other language is not
        /// shown.
        /// </summary>
        private static string getExeNavsCachePath()
        {
            // v2：按语言分文件，旧版单语言缓存(exe_navs_v2.json)不再被误读。
            return AppDomain.CurrentDomain.BaseDirectory + "\\cache\\exenavs\\exe_navs_v2_" + currentNavsLang() + ".json";
        }

        /// <summary>
        /// Returns the cached JSON text, or null when the file is missing or cannot be read.
        /// </summary>
        private static string readExeNavsCache()
        {
            try
            {
                var path = getExeNavsCachePath();
                if (File.Exists(path))
                {
                    return File.ReadAllText(path, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ExeNavs] 读首页缓存失败: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Writes the cache on a thread-pool task without waiting. Failures are only logged, and
        /// null or empty JSON is never written.
        /// </summary>
        private static void writeExeNavsCacheAsync(string json)
        {
            if (string.IsNullOrEmpty(json))
                return;

            Task.Run(() =>
            {
                try
                {
                    var path = getExeNavsCachePath();
                    FileUtils.CreateDirectory(path, true);
                    File.WriteAllText(path, json, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[ExeNavs] 写首页缓存失败: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Adds a local window-render card only when the server list has neither window action. It
        /// goes before one specific popular card, or at the end if that card is missing.
        /// </summary>
        private void insertLocalCard_WindowCapRender()
        {
            for (int i = 0; i < allExeNavItems.Count; i++)
            {
                if (allExeNavItems[i].Action == "WindowCapRender" || allExeNavItems[i].Action == "WindowRender")
                    return;
            }
            var item = new ExeNavItem();
            bool en = LanguageManager.CurrentLanguage == "en-US";
            // The card is local, so its text follows the current language here rather than coming
            // from the server.
            item.Title = en ? "Window Render" : "窗口渲染";
            item.Desc = en ? "Capture & render desktop windows" : "捕获并渲染桌面窗口";
            item.Bg = ColorUtils.getBrush("#2a2a3e");
            item.Action = "WindowCapRender";
            item.Thumb = "";
            // 插在 NanoBananaPro 前面；没有时放到末尾
            int pos = allExeNavItems.Count;
            for (int i = 0; i < allExeNavItems.Count; i++)
            {
                if (allExeNavItems[i].Action == "NanoBananaPro") { pos = i; break; }
            }
            allExeNavItems.Insert(pos, item);
        }

        /// <summary>
        /// Appends a local image-to-DXF card unless the server already supplies that action. The
        /// key is in no category set, so the card lands in "edit".
        /// </summary>
        private void insertLocalCard_Img2DXF()
        {
            for (int i = 0; i < allExeNavItems.Count; i++)
            {
                if (allExeNavItems[i].Action == "Img2DXF") return;
            }
            var item = new ExeNavItem();
            bool en = LanguageManager.CurrentLanguage == "en-US";
            item.Title = en ? "Image to DXF" : "图转DXF";
            item.Desc = en ? "Convert raster images to DXF vector" : "将位图转换为DXF矢量图";
            item.Bg = ColorUtils.getBrush("#2a3e2a");
            item.Action = "Img2DXF";
            item.Thumb = "";
            allExeNavItems.Add(item);
        }
        
        /// <summary>
        /// Example: the legacy prefix followed by "a/b.png" becomes the new base followed by
        /// "a/b.png". Other addresses, and null or blank values, are returned unchanged. The prefix
        /// match ignores case.
        /// </summary>
        private static string normalizeHomeThumbnailUrl(string thumbnailUrl)
        {
            if (string.IsNullOrWhiteSpace(thumbnailUrl))
                return thumbnailUrl;

            if (!thumbnailUrl.StartsWith(LegacyHomeThumbnailBaseUrl, StringComparison.OrdinalIgnoreCase))
                return thumbnailUrl;

            string relativePath = thumbnailUrl.Substring(LegacyHomeThumbnailBaseUrl.Length);
            return WindowsHomeThumbnailBaseUrl + relativePath;
        }
        
        /// <summary>
        /// 导航项鼠标左键点击
        /// </summary>
        private void G_NavItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each card Grid carries its ExeNavItem as its DataContext; other senders are ignored.
            if (!TryGetExeNavItem(sender, out ExeNavItem item))
                return;
            Trace.WriteLine("[ExeNavs] 点击卡片: Title=" + item.Title + ", Action=" + item.Action);
            triggerExeNavItem(item);
        }

        private void Home_AgentInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter alone sends the text and marks the key handled; Shift+Enter is left for the
            // text box to handle.
            if (e.Key == Key.Return && ((Keyboard.Modifiers & ModifierKeys.Shift) == 0))
            {
                e.Handled = true;
                homeAgentSend();
            }
        }

        private void Home_AgentSend_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            homeAgentSend();
        }

        private void homeAgentSend()
        {
            // Empty input, or a control whose doInit has not run yet, sends nothing.
            var text = (TB_HomeAgentInput?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text)) return;
            if (mainWindow == null) return;
            // The page switch is queued before the send, so the assistant page is selected before
            // it receives the text.
            SysUtils.ExecuteInOrder(
                (() => mainWindow.setNavChecked(NavTitles.T_AIAssist), 80, true),
                (() => mainWindow.M_AIAgentAssist?.SeedAndSend(text), 60, true));
            // The box can be cleared right away because the queued lambda captured the text in a
            // local variable.
            if (TB_HomeAgentInput != null) TB_HomeAgentInput.Text = "";
        }

        /// <summary>
        /// 输入区左侧「附件」按钮：切换到 AI 助手页，并把当前输入的文字带过去。
        /// </summary>
        private void Home_AgentAttach_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike send, this switches page even when the input is empty, and SeedText only
            // places the text without sending it.
            if (mainWindow == null) return;
            var text = (TB_HomeAgentInput?.Text ?? "").Trim();
            SysUtils.ExecuteInOrder(
                (() => mainWindow.setNavChecked(NavTitles.T_AIAssist), 80, true),
                (() =>
                {
                    if (!string.IsNullOrEmpty(text))
                        mainWindow.M_AIAgentAssist?.SeedText(text);
                }, 60, true));
            if (TB_HomeAgentInput != null) TB_HomeAgentInput.Text = "";
        }

        /// <summary>
        /// Legacy entry point: routes an action key to the skills page.
        /// </summary>
        public void RunLegacyAction(string action)
        {
            // An empty action does nothing. Any other action goes to the skills page through the
            // router.
            if (string.IsNullOrEmpty(action))
            {
                return;
            }
            // Route everything through SkillRouter.
            RouteHostedActionToSkills(action);
        }

        /// <summary>
        /// Routes an action key to the skills page via SkillRouter.ConfigureInHost.
        /// </summary>
        private void RouteHostedActionToSkills(string action)
        {
            if (mainWindow == null || string.IsNullOrEmpty(action))
            {
                return;
            }

            SysUtils.ExecuteInOrder(
                (() => mainWindow.setNavChecked(NavTitles.T_SkillsShell), 50, true),
                (() =>
                {
                    // ConfigureInHost returns false for actions it does not support; those are
                    // logged and otherwise ignored.
                    if (!Services.SkillRouter.ConfigureInHost(mainWindow, action))
                    {
                        Trace.WriteLine("[ExeNavs] Unsupported hosted skill action ignored: " + action);
                    }
                }, 50, true));
        }

        /// <summary>
        /// The checks run in order: architectural render actions, known skill actions,
        /// router-hosted actions, then fixed pages. The first match wins. With routeToSkills false,
        /// only the hosted check and the fixed pages apply.
        /// </summary>
        private void triggerExeNavItem(ExeNavItem item, bool routeToSkills = true)
        {
            if (item == null || string.IsNullOrEmpty(item.Action))
            {
                return;
            }
            string act = item.Action;

            // 首页「图生图」的旧 action 改走 GptImage2。
            if (routeToSkills && act.Equals("ReplicateAIRedraw", StringComparison.OrdinalIgnoreCase))
            {
                // The legacy redraw key is replaced by its newer key before lookup. This happens
                // only when routing to skills is allowed.
                act = "GptImage2";
            }

            if (routeToSkills && IsArchitecturalRenderAction(act))
            {
                // Architectural render actions use a separate selector on the skills page.
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_SkillsShell), 50, true),
                    (() => mainWindow.M_SkillsShell?.SelectArchitecturalSkillByAction(act), 50, true));
                return;
            }
            
            // 只把已知 Skill action 路由到技能页。
            if (routeToSkills && ShouldRouteToSkills(act))
            {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_SkillsShell), 50, true),
                    (() => mainWindow.M_SkillsShell?.SelectSkillByAction(act), 50, true));
                return;
            }

            // 宿主托管的技能 action 交给 SkillRouter 处理
            if (Services.SkillRouter.IsHostedAction(act))
            {
                RouteHostedActionToSkills(act);
                return;
            }
            
            // From here on, matches are case-sensitive, unlike the case-insensitive checks above.
            if (act.Equals("Trellis-3D"))
            {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("FalTrellisAPI"), 50, true)
                    );
                return;
            }
            if (act.Equals("Sam-body"))
            {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("FalSamBodyAPI"), 50, true)
                    );
                return;
            }
            if (act.Equals("MatLibs"))
            {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MatLibs), 50, true)
                    );
                return;
            }
            if (act.Equals("DesignAgent"))
            {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_AIAssist), 50, true)
                    );
                return;
            }
            if (act.Equals("MultiObjects3D"))
            {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("MultiObjectsAPI"), 50, true)
                    );
                return;
            }

            Trace.WriteLine("[ExeNavs] Unsupported navigation action ignored: " + act);
        }

        /// <summary>
        /// Accepts only keys known to the skills page, and keeps out the five actions that have
        /// their own pages in triggerExeNavItem, even when the skills page knows them.
        /// </summary>
        private static bool ShouldRouteToSkills(string action)
        {
            if (string.IsNullOrEmpty(action)) return false;
            // 只接受已知 Skill action。
            if (!SkillsShell.IsKnownSkillAction(action)) return false;
            if (action.Equals("DesignAgent", StringComparison.OrdinalIgnoreCase) ||
                action.Equals("Trellis-3D", StringComparison.OrdinalIgnoreCase) ||
                action.Equals("Sam-body", StringComparison.OrdinalIgnoreCase) ||
                action.Equals("MultiObjects3D", StringComparison.OrdinalIgnoreCase) ||
                action.Equals("MatLibs", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Matches the three architectural render keys, ignoring case.
        /// </summary>
        private static bool IsArchitecturalRenderAction(string action)
        {
            return string.Equals(action, "ArchPlanDesign", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "ArchAerialRender", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "ArchDetailRender", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 鼠标滚动事件
        /// </summary>
        private void SV_List_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {

        }
        
        /// <summary>
        /// Created on the first throttled resize and reused after that; it fires the trailing
        /// relayout.
        /// </summary>
        private DispatcherTimer _resizeRelayoutTimer; // 可复用 Timer
        private DateTime _lastRelayoutAt = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between immediate relayouts during a resize.
        /// </summary>
        private const int RelayoutThrottleMs = 40;

        /// <summary>
        /// 容器大小改变事件
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The margin is updated and a pending first render is retried on every size change,
            // even before any cards are shown.
            UpdateExeNavSearchTopMargin();

            TryRenderPendingInitialNavs();

            if (!hasRenderedNavs || e.NewSize.Width <= 0 || isSuppressLayoutUpdate) return;

            // Example: size events at 0, 10 and 20 ms relayout at 0, then restart the timer at 10
            // and 20, so the last size is applied at 60 ms. The first event always runs at once
            // because the last time starts at MinValue.
            var now = DateTime.Now;
            if ((now - _lastRelayoutAt).TotalMilliseconds >= RelayoutThrottleMs)
            {
                _resizeRelayoutTimer?.Stop();
                _lastRelayoutAt = now;
                updateLayout();
            }
            else
            {
                if (_resizeRelayoutTimer == null)
                {
                    _resizeRelayoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RelayoutThrottleMs) };
                    // The tick is a one-shot: it stops itself, records the time and relayouts.
                    _resizeRelayoutTimer.Tick += (s, _) =>
                    {
                        _resizeRelayoutTimer.Stop();
                        _lastRelayoutAt = DateTime.Now;
                        updateLayout();
                    };
                }
                _resizeRelayoutTimer.Stop();
                _resizeRelayoutTimer.Start();
            }
        }
        /// <summary>
        /// 窗口大小改变动画开始时抑制卡片布局刷新；动画结束后恢复并触发一次刷新
        /// </summary>
        public void SuppressLayoutUpdate(bool suppress)
        {
            // Releasing suppression retries a held first render and then relayouts once for the
            // final size.
            isSuppressLayoutUpdate = suppress;
            if (!suppress)
            {
                TryRenderPendingInitialNavs();

                if (hasRenderedNavs)
                    updateLayout();
            }
        }

        /// <summary>
        /// Hover 效果：鼠标进入
        /// </summary>
        private void G_NavItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Sets the hover border on the card's own item; MouseLeave clears it again.
            if (!TryGetExeNavItem(sender, out ExeNavItem item))
                return;
            // 蓝色边框突出 Hover
            item.BorderColor = ColorUtils.getBrush("#5e9bff");
        }

        /// <summary>
        /// Hover 效果：鼠标离开，恢复原色
        /// </summary>
        private void G_NavItem_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!TryGetExeNavItem(sender, out ExeNavItem item))
                return;
            item.BorderColor = Brushes.Transparent;
        }

        /// <summary>
        /// Gets the card item from a Grid sender's DataContext. It returns false for any other
        /// sender or data type.
        /// </summary>
        private static bool TryGetExeNavItem(object sender, out ExeNavItem item)
        {
            item = null;
            var grid = sender as Grid;
            if (grid == null)
                return false;
            item = grid.DataContext as ExeNavItem;
            return item != null;
        }

        /// <summary>
        /// Rebuilds the tags with labels in the current language and checks the first tag ("all").
        /// The tag keys are compared against the category names from getExeNavCategory.
        /// </summary>
        private void initExeNavTags()
        {
            ExeNavTagItems.Clear();
            var tagDefs = new[] {
                new { Tag = "all", Key = "Home_TagAll" },
                new { Tag = "arch", Key = "Home_TagArch" },
                new { Tag = "interior", Key = "Home_TagInterior" },
                new { Tag = "edit", Key = "Home_TagEdit" },
                new { Tag = "other", Key = "Home_TagOther" },
            };
            foreach (var td in tagDefs)
            {
                var tagItem = new MatLibTagItem(LanguageManager.GetString(td.Key));
                tagItem.Tag = td.Tag;
                ExeNavTagItems.Add(tagItem);
            }
            if (ExeNavTagItems.Count > 0)
            {
                curExeNavTagItem = ExeNavTagItems[0];
                curExeNavTagItem.setChecked(ExeNavTagItems, true);
            }

            // Language switch may recreate tag objects while keeping the same keyword/category.
            // Re-apply filtering, otherwise cards stay hidden until the user clicks a tag.
            if (allExeNavItems.Count > 0)
                applyExeNavFilter();
        }

        /// <summary>
        /// Reads the keyword from the text box, drops hidden actions, then applies the category and
        /// keyword filters. It refills the flat list and rebuilds the groups from the same filtered
        /// set.
        /// </summary>
        private void applyExeNavFilter()
        {
            exeNavSearchKeyword = (TB_ExeNavKeyword?.Text ?? "").Trim();
            // An unchecked or missing current tag counts as "all", so every category passes.
            string tagKey = (curExeNavTagItem != null && curExeNavTagItem.IsChecked) ? curExeNavTagItem.Tag : "all";

            // 先剔除隐藏的工具卡片，再走分类/搜索过滤
            var items = allExeNavItems.Where(item => item.Action == null || !hiddenExeNavActions.Contains(item.Action)).AsEnumerable();
            if (!string.IsNullOrWhiteSpace(tagKey) && !tagKey.Equals("all"))
            {
                // The comparison is exact and case-sensitive against "popular", "interior",
                // "gen3d", "arch" or "edit".
                items = items.Where(item => getExeNavCategory(item).Equals(tagKey));
            }
            if (!string.IsNullOrWhiteSpace(exeNavSearchKeyword))
            {
                // The keyword is lowercased once here, and each card's text is lowercased in the
                // match. For example, "3D" matches the title "3D Render".
                var kw = exeNavSearchKeyword.ToLowerInvariant();
                items = items.Where(item => exeNavKeywordMatch(item, kw));
            }
            var filtered = items.ToList();
            ExeNavItems.Clear();
            foreach (var f in filtered) ExeNavItems.Add(f);

            // 按类别分组
            var groups = filtered.GroupBy(it => getExeNavCategory(it)).OrderBy(g => categoryOrder(g.Key));
            ExeNavGroups.Clear();
            foreach (var g in groups)
            {
                var grp = new ExeNavCategoryGroup { Title = categoryDisplay(g.Key) };
                // OrderBy is stable, so cards with equal sub-order keep their server order within
                // a group.
                foreach (var it in g.OrderBy(x => cardSubOrder(x.Action))) grp.Items.Add(it);
                ExeNavGroups.Add(grp);
            }
        }
        /// <summary>
        /// Replaces the server title of two actions with a local title in the current language. It
        /// runs for each card before the card is added.
        /// </summary>
        private void applyExeNavRename(ExeNavItem item)
        {
            if (item == null) return;
            bool en = LanguageManager.CurrentLanguage == "en-US";
            if (item.Action == "MaoPiAutoRender")
            {
                // 房间设计（原：房间毛坯图转真实渲染图）
                item.Title = en ? "Room Design" : "房间设计";
            }
            else if (item.Action == "3Ddetailedrender")
            {
                // 3D渲染（原：3D精细化渲染）
                item.Title = en ? "3D Render" : "3D 渲染";
            }
        }
        // 分类顺序：popular → interior → gen3d → arch → 其他（在最后）
        private static int categoryOrder(string cat)
        {
            // Any category not listed, which in practice is "edit", sorts last.
            switch (cat)
            {
                case "popular": return 0;
                case "interior": return 1;
                case "gen3d": return 2;
                case "arch": return 3;
                default: return 4; // other
            }
        }

        // 每个分类内的卡片排序，数值小的在前
        private static int cardSubOrder(string action)
        {
            // The values are compared only within one group, which is why different categories
            // reuse 0–2. Unlisted actions get 0, the 100 card goes after them and the window cards
            // go last.
            if (action == "NanoBananaPro" || action == "Sam-body") return 0;
            if (action == "DesignAgent" || action == "MultiObjects3D") return 1;
            if (action == "ReplicateAIRedraw" || action == "Trellis-3D") return 2;
            if (action == "ArchPlanDesign") return 0;
            if (action == "ArchAerialRender") return 1;
            if (action == "ArchDetailRender") return 2;
            if (action == "FengGeZhuanHuan") return 100;
            if (action == "WindowRender" || action == "WindowCapRender") return 1000;
            return 0;
        }
        /// <summary>
        /// Category keys are translated to localized headers; "edit" and any unknown key use the
        /// edit label.
        /// </summary>
        private string categoryDisplay(string cat)
        {
            switch (cat)
            {
                case "popular": return LanguageManager.GetString("Home_Cat_Popular");
                case "interior": return LanguageManager.GetString("Home_Cat_Interior");
                case "gen3d": return LanguageManager.GetString("Home_Cat_3DGen");
                case "arch": return LanguageManager.GetString("Home_Cat_Arch");
                default: return LanguageManager.GetString("Home_Cat_Edit"); // other
            }
        }

        // 卡片按 action 映射到分类，未列出的归入 edit
        private string getExeNavCategory(ExeNavItem item)
        {
            // A null item or action maps to "" and so falls into "edit".
            string action = item?.Action ?? "";
            if (catPopular.Contains(action)) return "popular";
            if (catInterior.Contains(action)) return "interior";
            if (cat3DGen.Contains(action)) return "gen3d";
            if (catArch.Contains(action)) return "arch";
            return "edit";
        }

        private bool exeNavKeywordMatch(ExeNavItem item, string keyword)
        {
            string title = item?.Title ?? "";
            string desc = (item?.Desc ?? "").Replace("\u200B", "");
            return title.ToLowerInvariant().Contains(keyword) ||
                   desc.ToLowerInvariant().Contains(keyword);
        }

        /// <summary>
        /// Clicking a tag toggles it, so clicking the checked tag unchecks it and the filter falls
        /// back to "all". A tag other than "all" keeps the tag row visible.
        /// </summary>
        private void B_ExeNavTagItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
                return;
            curExeNavTagItem = border.DataContext as MatLibTagItem;
            if (curExeNavTagItem == null)
                return;
            curExeNavTagItem.setChecked(ExeNavTagItems, !curExeNavTagItem.IsChecked);
            applyExeNavFilter();

            if (curExeNavTagItem != null && !string.Equals(curExeNavTagItem.Tag, "all", System.StringComparison.OrdinalIgnoreCase))
            {
                G_ExeNavTagItems.Visibility = Visibility.Visible;
            }
        }

        private void TB_ExeNavKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter re-filters; typing alone does not.
            if (e.Key == Key.Return)
                applyExeNavFilter();
        }

        /// <summary>
        /// The filter reruns only when the box becomes blank, so clearing the search restores the
        /// cards while typing waits for Enter or the search icon.
        /// </summary>
        private void TB_ExeNavKeyword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TB_ExeNavKeyword.Text))
                applyExeNavFilter();
        }

        private void Img_ExeNavSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            applyExeNavFilter();
        }

        private void B_ExeNavSearchArea_MouseEnter(object sender, MouseEventArgs e)
        {
            // The tag row opens whenever the pointer enters the search area.
            G_ExeNavTagItems.Visibility = Visibility.Visible;
        }

        private void G_ExeNavBottomArea_MouseLeave(object sender, MouseEventArgs e)
        {
            // The tag row hides on leave only when "all" or nothing is selected, so an active
            // category filter stays visible.
            bool checkAll = curExeNavTagItem != null && curExeNavTagItem.IsChecked && string.Equals(curExeNavTagItem.Tag, "all", System.StringComparison.OrdinalIgnoreCase);
            bool checkNone = curExeNavTagItem == null || !curExeNavTagItem.IsChecked;

            if (checkAll || checkNone)
            {
                G_ExeNavTagItems.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the top margin to 2/9 of the window height left below the search area. For example,
        /// a window 900 high with the area ending at 450 gives (900−450)×2/9 = 100. It does nothing
        /// until the window and the area have real heights.
        /// </summary>
        private void UpdateExeNavSearchTopMargin()
        {
            if (B_ExeNavSearchArea == null)
                return;

            var window = System.Windows.Window.GetWindow(this);
            if (window == null || window.ActualHeight <= 0 || B_ExeNavSearchArea.ActualHeight <= 0)
                return;

            var bottomRightInWindow = B_ExeNavSearchArea.TranslatePoint(
                new Point(0, B_ExeNavSearchArea.ActualHeight),
                window
            );

            double remainingHeight = window.ActualHeight - bottomRightInWindow.Y;
            if (remainingHeight < 0)
                remainingHeight = 0;

            ExeNavSearchTopMarginHeight = Math.Max(0.0d, remainingHeight * 2.0d / 9.0d);
        }
    }
}
