/*
 * Hosts a set of switchable module user controls in one main window and manages the chrome around
 * them: nav tabs, top buttons, dragging, pinning on top, maximizing and full screen. loadModule
 * resolves a name to a cached or new instance and assigns CurrentModule, whose setter runs
 * OnModuleChanged so the module's doInit(this) receives the window. Afterwards the parameter
 * sidebar state is re-applied. The sidebar has two modes chosen by Config.UseIntegratedSidebar: a
 * grid column inside the window, or a popup placed to the left of the window. In popup mode the
 * popup follows the window through WndProc messages and a token-guarded realign sequence. Startup
 * chains fetching base info, an update check, a user info refresh and a one-second timer; closing
 * and logout tear down servers and modules.
 */
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Server;
using AIDesktopTools.Windows;
using AIDesktopTools.Modules;
using System.Text;
using System.Diagnostics.Eventing.Reader;
using AIDesktopTools.Extends;
using Window = System.Windows.Window;
using System.IO;
using AIAssist = AIDesktopTools.Modules.AIAgentAssist;
namespace AIDesktopTools
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Static mirror of the pin-on-top state set by setTopMost. BringAppToFront reads it to
        /// decide whether Topmost stays true after the temporary raise.
        /// </summary>
        public static bool isTopMost = false;

        /// <summary>
        /// Set near the end of Window_Closing, after modules and windows have been shut down.
        /// </summary>
        public bool isAppClosing = false;

        [DllImport("user32", EntryPoint = "SetWindowPos")]
        private static extern int SetWindowPos(IntPtr hWnd, int hwndInsertAfter, int x, int y, int cx,
            int cy, int wFlags);
        /// <summary>
        /// Only assigning a different instance does anything, so re-assigning the current module
        /// never re-runs doInit. On a change the outgoing ThreeDModel is deactivated first, then
        /// the field, binding notification and OnModuleChanged run, and the incoming ThreeDModel is
        /// activated last, after its doInit.
        /// </summary>
        public UserControl CurrentModule
        {
            get { return currentModule; }
            set
            {
                if (currentModule != value)
                {
                    if (currentModule is ThreeDModel oldModel)
                    {
                        oldModel.DeactivateThreeDModel();
                    }

                    currentModule = value;
                    OnPropertyChanged(nameof(CurrentModule));
                    OnModuleChanged();

                    if (currentModule is ThreeDModel newModel)
                    {
                        newModel.ActivateThreeDModel();
                    }
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised for CurrentModule and NavTitless so the XAML bindings, which use this window
            // as DataContext, refresh.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Module references stay null until loadModuleCore or a GetOrCreate method builds the
        /// instance. Window_Closing and other members test them for null before use.
        /// </summary>
        public SaveImages M_SaveImages { get; set; } = null;
        public MatLibs M_MatLibs { get; set; } = null;
        public SetCenter M_SetCenter { get; set; } = null;
        public UserCenter M_UserCenter { get; set; } = null;
        /// <summary>
        /// AIAssist is the using alias for AIDesktopTools.Modules.AIAgentAssist, so this property
        /// and M_AIAgentAssist have the same type; loadModuleCore assigns only M_AIAgentAssist.
        /// </summary>
        public AIAssist M_AIAssist { get; set; } = null;
        public AIAgentAssist M_AIAgentAssist { get; set; } = null;
        public ThreeDModel M_ThreeDModel { get; set; } = null;
        public Img2Desc M_Img2Desc { get; set; } = null;
        public ExeNavs M_ExeNavs { get; set; } = null;
        public SkillsShell M_SkillsShell { get; set; } = null;
        public MoreDetail M_MoreDetail { get; set; } = null;
        public WindowRender M_WindowRender { get; set; } = null;

        /// <summary>
        /// Filled from Config's cached user data by initUserInfo and refreshed again by
        /// initUserInfo and update_score after server replies.
        /// </summary>
        public DataItems.UserInfo UserInfos { get; set; } = new DataItems.UserInfo();

        /// <summary>
        /// Notifying wrapper over navTitless. Assign through this property; setting the backing
        /// auto-property directly raises no change event.
        /// </summary>
        public DataItems.NavTitles NavTitless
        {
            get { return navTitless; }
            set
            {
                navTitless = value;
                OnPropertyChanged(nameof(NavTitless));
            }
        }
        public DataItems.NavTitles navTitless { get; set; } = new DataItems.NavTitles();

        /// <summary>
        /// Snapshot of Config.GenModel from the last time a module was built. When the config value
        /// differs, loadModuleCore builds a fresh instance instead of reusing the cached one.
        /// </summary>
        private string lastModel = Config.get().GenModel;
        /// <summary>
        /// Last nav title or button tag chosen. It is re-applied to the tab strip when SetCenter or
        /// UserCenter is toggled off.
        /// </summary>
        private string lastNavModuleName = DataItems.NavTitles.T_ExeNavs;
        public bool isFirstWindowLoaded = true;
        public bool isFirstCloudServiceCall = true;
        /// <summary>
        /// The profile card is hidden once the per-second counter exceeds this value, so with 2 it
        /// closes on the third idle timer tick, about three seconds after the last mouse movement.
        /// </summary>
        int userProfileShowTimeout = 2;
        /// <summary>
        /// Module instances keyed by type name. AIAgentAssist can sit under two keys pointing at
        /// the same instance, and a rebuild after a GenModel change replaces an entry.
        /// </summary>
        private Dictionary<string, UserControl> modules = new Dictionary<string, UserControl>();

        /// <summary>
        /// Static copies of the window geometry, updated after drags, location changes and size
        /// changes.
        /// </summary>
        public static double curLeft = 0;
        public static double curTop = 0;
        public static double lastHeight = 0;
        public static double curWidth = 0;
        public static double curHeight = 0;

        /// <summary>
        /// Base minimum width without a sidebar. The constructor overwrites the 500 with the
        /// MinWidth declared in XAML, and sidebar modes add IntegratedSidebarWidth on top of it.
        /// </summary>
        private double defaultMinWindowWidth = 500;
        private ServerAPI serverAPI = new ServerAPI();

        private UserControl currentModule = null;
        /// <summary>
        /// Module to return to when the SetCenter or UserCenter button is toggled off;
        /// getInstanceName turns it back into a dictionary key.
        /// </summary>
        private UserControl lastNavModule = null;
        public static bool Toped = false;

        public SDWebUIServer sdWebUIServer;
        public static MainWindow Instance;

        /// <summary>
        /// True only while a drag started from the title area. The global mouse-up handler uses it
        /// so releases elsewhere do not run the end-of-drag work.
        /// </summary>
        private bool tophead_area = false;
        /// <summary>
        /// Tracks the maximize button's own toggle and is not updated when WindowState changes by
        /// other means, such as full screen.
        /// </summary>
        private bool isMax = false;
        public bool isLogout = false;
        public bool isParamPanelOpen = false;
        public bool isColMainWindow = false;
        public bool isTriggerWindowSize = false;
        public bool isSetCenterSelected = false;
        public bool isEnterFullScreen = false;
        public bool isRefreshingUpdateInfo = false;

        public bool isUserCenterSelected = false;
        private const int HTCLIENT = 0x0001;

        private bool isDragging = false;

        /// <summary>
        /// OnModuleChanged does nothing while this is 0. Window_Loaded increments it after the
        /// first ExeNavs load and then calls OnModuleChanged itself, so the home module gets doInit
        /// once.
        /// </summary>
        private int module_init_idx = 0;
        private int userProfileShowCurCounter = 0;

        /// <summary>
        /// Scale factors filled lazily by tryInitDPIData; the popup placement code divides device
        /// pixels by them to get DIPs and multiplies back. It must be set before those paths run.
        /// </summary>
        private DataItems.DPIScaleData dpiScaleData;
        private System.Windows.Threading.DispatcherTimer sysTimer;

        /// <summary>
        /// Generation counter for RealignParamPanel. Every close or new realign increments it, so
        /// queued callbacks carrying an older value back out instead of moving or showing the
        /// popup.
        /// </summary>
        private int paramPanelRealignToken = 0;

        /// <summary>
        /// Width in DIPs of the integrated sidebar column. It is also the distance the popup panel
        /// is placed to the left of the window's left edge.
        /// </summary>
        private const double IntegratedSidebarWidth = 360;
        /// <summary>
        /// Window width with the integrated sidebar closed. Opening adds IntegratedSidebarWidth to
        /// it so a close followed by an open returns to the same width.
        /// </summary>
        private double integratedSidebarCollapsedWindowWidth = 0;
        /// <summary>
        /// Geometry and sidebar state recorded by moduleEnterFullScreen on first entry and restored
        /// by moduleExitFullScreen.
        /// </summary>
        private double preFullScreenWidth = 0;
        private double preFullScreenLeft = 0;
        private bool preFullScreenSidebarOpen = false;
        /// <summary>
        /// True while loadModule runs. openParamPanel returns immediately during that time, so a
        /// module's doInit cannot change the sidebar; loadModule re-applies the saved state
        /// afterwards.
        /// </summary>
        private bool isModuleSwitchInProgress = false;
        /// <summary>
        /// Same field order as the Win32 RECT so Marshal.PtrToStructure can read the rectangle that
        /// lParam points to in WM_MOVING and WM_SIZING.
        /// </summary>
        private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
        
        /// <summary>
        /// WM_MOVING and WM_SIZING carry the proposed window rectangle. WM_NCLBUTTONDOWN with
        /// HTBOTTOMRIGHT starts a system resize from the lower right corner.
        /// </summary>
        private const int WM_MOVING = 0x0216;
        private const int WM_SIZING = 0x0214;
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTBOTTOMRIGHT = 17;

        private DataItems.ConfigData configData;

        public MainWindow()
        {
            InitializeComponent();
            // Binding to itself lets XAML reach NavTitless, UserInfos and CurrentModule directly.
            DataContext = this;

            // Captures the XAML MinWidth before any sidebar logic raises it, so later arithmetic
            // always starts from the sidebar-free minimum.
            this.defaultMinWindowWidth = MinWidth;
        }

        public bool IsIntegratedSidebarEnabled()
        {
            // Read from Config on every call, so every mode check in this window follows the
            // current setting rather than one cached at startup.
            return Config.get().UseIntegratedSidebar;
        }

        public System.Windows.Controls.ContentControl GetColWindowHost()
        {
            if (!IsIntegratedSidebarEnabled())
            {
                return CC_ColWindow;
            }

            return CC_ColWindow_Integrated;
        }

        /// <summary>
        /// Puts content into the host for the current mode and empties the other one. A WPF element
        /// can have only one parent, so the inactive host must not keep it. The reference checks
        /// avoid reassigning content that is already in place.
        /// </summary>
        public void SetColWindowContent(object content)
        {
            if (IsIntegratedSidebarEnabled())
            {
                if (CC_ColWindow_Integrated.Content != content)
                {
                    CC_ColWindow_Integrated.Content = content;
                }

                if (CC_ColWindow.Content != null)
                {
                    CC_ColWindow.Content = null;
                }

                return;
            }

            if (CC_ColWindow.Content != content)
            {
                CC_ColWindow.Content = content;
            }

            if (CC_ColWindow_Integrated.Content != null)
            {
                CC_ColWindow_Integrated.Content = null;
            }
        }

        public object GetColWindowContent()
        {
            // Returns null only when the active host is null; otherwise it returns that host's
            // content, which may itself be null.
            return GetColWindowHost()?.Content;
        }

        /// <summary>
        /// 有参数栏的技能（工坊 / 拉图 / 细节）在技能壳内承载，避免占据 CurrentModule 打断技能与参数栏的耦合。
        /// </summary>
        public UserControl GetActiveSkillModule()
        {
            // When the shell holds no hosted module, or CurrentModule is not the shell,
            // CurrentModule itself is treated as the active skill.
            if (CurrentModule is SkillsShell skillsShell && skillsShell.HostedModule != null)
            {
                return skillsShell.HostedModule;
            }

            return CurrentModule;
        }

        public void HostLegacyModuleInSkills(UserControl module)
        {
            // A null module is ignored without creating the shell.
            if (module == null)
            {
                return;
            }

            if (M_SkillsShell == null)
            {
                // loadModule here also makes the shell CurrentModule and re-applies the sidebar
                // state, so the shell is on screen before the module is placed in it.
                loadModule("SkillsShell");
            }

            // 先确保 SkillRail 在 VisualTree 中，再放入 HostedModule
            // 否则从 SKILL 面板切技能时，子技能无处放置（viewer 为 null -> render 失效）
            M_SkillsShell?.EnsureSkillRailInChrome();
            M_SkillsShell?.SetHostedModule(module);
            M_SkillsShell?.EnsureSkillRailInChrome();
        }

        /// <summary>
        /// Three cases, in order: the cached field is returned as is; an instance already in the
        /// dictionary is adopted and initialised; otherwise a new one is created, registered under
        /// the same key loadModuleCore uses, and initialised. doInit runs only in the last two
        /// cases.
        /// </summary>
        public WindowRender GetOrCreateWindowRender()
        {
            string key = "WindowRender";
            if (M_WindowRender != null)
            {
                return M_WindowRender;
            }

            if (modules.ContainsKey(key) && modules[key] is WindowRender existing)
            {
                M_WindowRender = existing;
                existing.doInit(this);
                return existing;
            }

            WindowRender module = new WindowRender();
            modules[key] = module;
            M_WindowRender = module;
            module.doInit(this);
            return module;
        }

        /// <summary>
        /// Same three-step lookup as GetOrCreateWindowRender, for MoreDetail.
        /// </summary>
        public MoreDetail GetOrCreateMoreDetail()
        {
            string key = "MoreDetail";
            if (M_MoreDetail != null)
            {
                return M_MoreDetail;
            }

            if (modules.ContainsKey(key) && modules[key] is MoreDetail existing)
            {
                M_MoreDetail = existing;
                existing.doInit(this);
                return existing;
            }

            MoreDetail module = new MoreDetail();
            modules[key] = module;
            M_MoreDetail = module;
            module.doInit(this);
            return module;
        }

        /// <summary>
        /// Same three-step lookup as GetOrCreateWindowRender, for Img2Desc.
        /// </summary>
        public Img2Desc GetOrCreateImg2Desc()
        {
            string key = "Img2Desc";
            if (M_Img2Desc != null)
            {
                return M_Img2Desc;
            }

            if (modules.ContainsKey(key) && modules[key] is Img2Desc existing)
            {
                M_Img2Desc = existing;
                existing.doInit(this);
                return existing;
            }

            Img2Desc module = new Img2Desc();
            modules[key] = module;
            M_Img2Desc = module;
            module.doInit(this);
            return module;
        }

        private UserControl GetEffectiveModuleForTarget(string moduleName)
        {
            // The shell is resolved through M_SkillsShell and every other name through the
            // dictionary. A name that was never loaded gives null, which loadModuleCore treats as
            // "no current instance".
            if (string.IsNullOrEmpty(moduleName))
            {
                return null;
            }

            if (moduleName.Equals(nameof(SkillsShell)))
            {
                return M_SkillsShell;
            }

            if (!modules.ContainsKey(moduleName))
            {
                return null;
            }

            return modules[moduleName];
        }

        /// <summary>
        /// 技能壳默认展示模块名／ModuleContainer 目标模块名。
        /// WindowRender / MoreDetail / Img2Desc 实际跑在 M_SkillsShell.HostedModule 里，
        /// 此处把它们归一到 SkillsShell，使其他模块（如 SaveImages）能正确识别当前 skill
        /// 并重新装载主窗口（loadModule(Img2Desc) 会走「宿主托管」分支）。
        /// </summary>
        private static string NormalizePrimaryModuleTarget(string moduleName)
        {
            // Ordinal, case-sensitive comparison. For example, loadModule("Img2Desc") continues as
            // "SkillsShell", while "img2desc" passes through unchanged.
            if (string.Equals(moduleName, nameof(WindowRender), StringComparison.Ordinal)
                || string.Equals(moduleName, nameof(MoreDetail), StringComparison.Ordinal)
                || string.Equals(moduleName, nameof(Img2Desc), StringComparison.Ordinal))
            {
                return nameof(SkillsShell);
            }

            return moduleName;
        }

        public bool IsColWindowVisible()
        {
            // In integrated mode the border stays Visible even when closed, and only the column
            // width drops to 0, so visibility is judged by a width above 0.1 rather than
            // IsVisible.
            if (IsIntegratedSidebarEnabled())
            {
                return Col_IntegratedSidebar != null && Col_IntegratedSidebar.Width.Value > 0.1;
            }

            return CC_ColWindow != null && CC_ColWindow.IsVisible;
        }

        /// <summary>
        /// Moves existing sidebar content to the host for the current mode, but only when that host
        /// is empty, so content in an already-filled target is never replaced. The content is
        /// detached before it is reattached because an element cannot have two parents.
        /// </summary>
        private void SyncColWindowHostForMode()
        {
            if (IsIntegratedSidebarEnabled())
            {
                if (CC_ColWindow_Integrated.Content == null && CC_ColWindow.Content != null)
                {
                    object content = CC_ColWindow.Content;
                    CC_ColWindow.Content = null;
                    CC_ColWindow_Integrated.Content = content;
                }
                return;
            }

            if (CC_ColWindow.Content == null && CC_ColWindow_Integrated.Content != null)
            {
                object content = CC_ColWindow_Integrated.Content;
                CC_ColWindow_Integrated.Content = null;
                CC_ColWindow.Content = content;
            }
            // In popup mode the integrated column is also collapsed to width 0, so a mode switch
            // leaves no empty column behind.
            SetIntegratedSidebarVisible(false);

        }

        private void SetIntegratedSidebarVisible(bool isVisible)
        {
            // If the named elements are missing, only the resize handle is updated.
            if (Col_IntegratedSidebar == null || B_IntegratedSidebar == null)
            {
                UpdateSidebarResizeHandleVisibility();
                return;
            }

            // The border stays Visible with opacity 1; only the column width and hit-testing
            // change. This way a zero-width column cannot catch clicks, and IsColWindowVisible can
            // rely on the width.
            Col_IntegratedSidebar.Width = isVisible ? new GridLength(IntegratedSidebarWidth) : new GridLength(0);
            B_IntegratedSidebar.Visibility = Visibility.Visible;
            B_IntegratedSidebar.IsHitTestVisible = isVisible;
            B_IntegratedSidebar.Opacity = 1;
            UpdateSidebarResizeHandleVisibility();
        }

        private void UpdateSidebarResizeHandleVisibility()
        {
            if (Thumb_IntegratedSidebarResize == null)
            {
                return;
            }

            // The resize thumb is collapsed whatever the state, so
            // Thumb_IntegratedSidebarResize_DragDelta gets no drags while this holds.
            Thumb_IntegratedSidebarResize.Visibility = Visibility.Collapsed;
        }

        private void ResizeWindowKeepRight(double targetWidth)
        {
            // Maximized and minimized windows are left alone because Width and Left do not apply
            // to them.
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            // Keeps the right edge fixed. For example, Left 600 and Width 800 give a right edge of
            // 1400; a target of 1160 sets Left to 240.
            double rightEdge = Left + Width;
            Width = targetWidth;
            Left = rightEdge - targetWidth;
        }

        private void UpdateSidebarToggleIcon()
        {
            if (Btn_SidebarToggle == null)
            {
                return;
            }

            // Inside the skills shell the toggle reflects the in-shell drawer; elsewhere it
            // reflects isParamPanelOpen.
            bool isOpen = CurrentModule is SkillsShell skillsModule
                ? skillsModule.IsSkillRailDrawerOpen
                : isParamPanelOpen;

            if (B_SidebarToggleFill != null)
            {
                B_SidebarToggleFill.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
            }

            string labelKey = isOpen ? "Main_CollapseSidebar" : "Main_ExpandSidebar";
            // Uses the localized string resource for the tooltip, falling back to an English label
            // when the key is missing or not a string.
            object localized = TryFindResource(labelKey);
            Btn_SidebarToggle.ToolTip = (localized as string) ?? (isOpen ? "Collapse Sidebar" : "Expand Sidebar");
        }

        /// <summary>
        /// 侧边栏开/关状态改变时，从外部刷新切换按钮的实心/空心背景，
        /// 例如 SKILL 面板内的 X 按钮会直接改 isParamPanelOpen=false 而未经过 openParamPanel，
        /// 必须由外部触发一次刷新切换按钮。
        /// </summary>
        public void RefreshSidebarToggleIcon()
        {
            // Needed by callers that change isParamPanelOpen or the shell drawer without going
            // through openParamPanel.
            UpdateSidebarToggleIcon();
        }

        private void UpdateWindowMinWidthForSidebar(bool isSidebarOpen, bool resizeIfNeeded = true)
        {
            // For example, with a base of 500 an open sidebar gives a minimum of 860. The 0.1
            // tolerance avoids rewriting MinWidth for floating-point noise.
            double targetMinWidth = defaultMinWindowWidth + (isSidebarOpen ? IntegratedSidebarWidth : 0);
            if (Math.Abs(MinWidth - targetMinWidth) > 0.1)
            {
                MinWidth = targetMinWidth;
            }

            // With resizeIfNeeded false only the minimum changes. Callers that restore state after
            // a module switch pass false so the window does not jump.
            if (resizeIfNeeded && WindowState == WindowState.Normal && Width < MinWidth)
            {
                ResizeWindowKeepRight(MinWidth);
            }
        }

        private void CaptureIntegratedSidebarCollapsedWindowWidth()
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            // Records the current width as the sidebar-closed width, never below the base minimum,
            // and only in the Normal state.
            integratedSidebarCollapsedWindowWidth = Math.Max(defaultMinWindowWidth, Width);
        }

        private void ResizeWindowForIntegratedSidebarToggle(bool openingSidebar)
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            // Opening adds the sidebar width to the captured closed width; closing subtracts it
            // with a floor. For example, 900 opens to 1260, 1260 closes to 900, and 700 closes to
            // max(500, 340) = 500. The right edge stays in place.
            double targetWidth;
            if (openingSidebar)
            {
                CaptureIntegratedSidebarCollapsedWindowWidth();
                targetWidth = integratedSidebarCollapsedWindowWidth + IntegratedSidebarWidth;
            }
            else
            {
                targetWidth = Math.Max(defaultMinWindowWidth, Width - IntegratedSidebarWidth);
                integratedSidebarCollapsedWindowWidth = targetWidth;
            }

            ResizeWindowKeepRight(targetWidth);
        }

        private bool TryLockMainContentColumnWidth(out GridLength originalWidth, double preferredWidth = 0)
        {
            // The star width is the fallback result when there is nothing to lock. A false return
            // tells the caller not to unlock.
            originalWidth = new GridLength(1, GridUnitType.Star);
            if (MainContent == null || MainContent.ColumnDefinitions == null || MainContent.ColumnDefinitions.Count < 2)
            {
                return false;
            }

            ColumnDefinition contentColumn = MainContent.ColumnDefinitions[1];
            originalWidth = contentColumn.Width;
            // Pins content column 1 to a pixel width, using preferredWidth when it is positive and
            // otherwise the current ActualWidth. A zero width, for example before the first
            // layout, means nothing is locked.
            double columnWidth = preferredWidth > 0 ? preferredWidth : contentColumn.ActualWidth;
            if (columnWidth <= 0)
            {
                return false;
            }

            contentColumn.Width = new GridLength(columnWidth, GridUnitType.Pixel);
            return true;
        }

        private void UnlockMainContentColumnWidth(GridLength originalWidth, bool isLocked, bool deferToRender = true)
        {
            if (!isLocked)
            {
                return;
            }

            // The column count is checked again inside the action because the grid may have
            // changed before a deferred restore runs.
            Action restore = () =>
            {
                if (MainContent != null && MainContent.ColumnDefinitions != null && MainContent.ColumnDefinitions.Count >= 2)
                {
                    MainContent.ColumnDefinitions[1].Width = originalWidth;
                }
            };

            if (deferToRender)
            {
                // By default the star width returns on the dispatcher at Render priority instead
                // of during the current call.
                Dispatcher.BeginInvoke(restore, DispatcherPriority.Render);
            }
            else
            {
                restore();
            }
        }

        private void BeginSidebarLayoutTransition()
        {
            if (B_MainContent != null)
            {
                // Renders the main content from a bitmap at scale 1 while the sidebar width
                // changes, instead of re-rendering its visual tree on every frame.
                B_MainContent.CacheMode = new BitmapCache { RenderAtScale = 1 };
            }
        }

        private void EndSidebarLayoutTransition(bool deferToRender = true)
        {
            if (B_MainContent == null)
            {
                return;
            }

            Action clearCache = () =>
            {
                if (B_MainContent != null)
                {
                    B_MainContent.CacheMode = null;
                }
            };

            if (deferToRender)
            {
                // The bitmap cache is dropped only at ApplicationIdle, after pending layout and
                // render work, so the content does not re-render in the middle of the transition.
                Dispatcher.BeginInvoke(clearCache, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                clearCache();
            }
        }

        private void ResizeGrip_BR_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Maximized windows cannot be resized, so the grip does nothing then.
            if (WindowState == WindowState.Maximized) return;
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Releasing mouse capture and sending a non-client button-down with HTBOTTOMRIGHT
                // hands the drag to the system's own resize loop, as if the window's lower right
                // corner had been grabbed. Any failure is swallowed and the click is left
                // unhandled.
                ReleaseCapture();
                SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTBOTTOMRIGHT, IntPtr.Zero);
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// One-shot flag. When true, the next WM_NCCALCSIZE with a non-zero wParam is answered with
        /// zero and marked handled, and the flag resets.
        /// </summary>
        private bool _suppressDwmResizeBitBlt = false;
        /// <summary>
        /// Makes sure the window shadow is removed only once per sizing session and restored when
        /// the session ends.
        /// </summary>
        private bool _shadowSuppressedForResize = false;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists at this point, so the message hook can be attached.
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(WndProc);
        }

        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_EXITSIZEMOVE = 0x0232;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOACTIVATE = 0x0010;

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The first WM_SIZING of a session drops the shadow effect for the rest of the resize.
            if (msg == WM_SIZING && !_shadowSuppressedForResize)
            {
                _shadowSuppressedForResize = true;
                if (B_WindowShadow != null) B_WindowShadow.Effect = null;
            }
            else if (msg == WM_EXITSIZEMOVE && _shadowSuppressedForResize)
            {
                // ClearValue restores whatever effect XAML or a style supplies rather than setting
                // a specific one in code.
                _shadowSuppressedForResize = false;
                if (B_WindowShadow != null)
                    B_WindowShadow.ClearValue(UIElement.EffectProperty);
            }

            // Consumes the one-shot flag; this branch returns before the hit-test and popup
            // handling below.
            if (msg == WM_NCCALCSIZE && wParam != IntPtr.Zero && _suppressDwmResizeBitBlt)
            {
                _suppressDwmResizeBitBlt = false;
                handled = true;
                return IntPtr.Zero;
            }

            if (msg == 0x0084)
            {
                // lParam packs the screen x coordinate in its low 16 bits and y in its high bits.
                // The point is converted to window coordinates and hit-tested against the visual
                // tree.
                Point point = this.PointFromScreen(new Point((int)lParam & 0xFFFF, (int)lParam >> 16));
                var element = InputHitTest(point) as System.Windows.FrameworkElement;

                // These two named elements report HTCLIENT with the message marked handled, so
                // their own mouse handlers get the click.
                if (element != null && (element.Name == "Img_Extend_Popup" || element.Name == "Btn_SidebarToggle"))
                {
                    handled = true;
                    return new IntPtr(HTCLIENT);
                }
            }
            else if (msg == WM_MOVING && !IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel.IsOpen && dpiScaleData != null)
            {
                // WM_MOVING supplies the proposed window rectangle in device pixels before the
                // window moves, so the popup can be placed in the same step.
                RECT rect = Marshal.PtrToStructure<RECT>(lParam);

                // 计算主窗口在设备无关像素(DIP)下的坐标
                double mainLeft = rect.Left / dpiScaleData.dpiX;
                // Converts to DIPs. For example, with a scale of 1.5 and rect.Left 1500, mainLeft
                // is 1000.
                double mainTop = rect.Top / dpiScaleData.dpiY;
                double mainHeight = (rect.Bottom - rect.Top) / dpiScaleData.dpiY;

                double offset = 15;

                // 计算子窗口(Popup)的目标坐标 (需贴紧在最左侧)
                int newLeft = (int)(dpiScaleData.dpiX * (mainLeft - IntegratedSidebarWidth + offset));
                // Converted back to pixels. With scale 1.5, mainLeft 1000 and offset 15, newLeft
                // is 1.5 × (1000 − 360 + 15) = 982; rect.Top 300 gives 200 DIPs and newTop 1.5 ×
                // 206 = 309.
                int newTop = (int)(dpiScaleData.dpiY * (mainTop + 6));

                // 同步设置Popup的高度
                P_ParamPanel.Height = mainHeight - 11.5;

                // The popup is 11.5 DIPs shorter than the window and 6 DIPs below its top.
                P_ParamPanel.UpdateWindow(newLeft, newTop);
            }
            else if (msg == WM_SIZING && !IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel.IsOpen && dpiScaleData != null)
            {
                // Uses the same placement as WM_MOVING, applied to the proposed resized rectangle,
                // so the popup stays against the window edge while the window is resized.
                RECT rect = Marshal.PtrToStructure<RECT>(lParam);

                // 计算主窗口在设备无关像素下的新坐标和尺寸，与 WM_MOVING 中的计算方式完全一致
                double mainLeft = rect.Left / dpiScaleData.dpiX;
                double mainTop = rect.Top / dpiScaleData.dpiY;
                double mainHeight = (rect.Bottom - rect.Top) / dpiScaleData.dpiY;

                double offset = 15;  // 与 WM_MOVING 处理中使用的偏移量一致

                // 计算子窗口新的左侧和顶部位置，贴紧主窗口左侧
                int newLeft = (int)(dpiScaleData.dpiX * (mainLeft - IntegratedSidebarWidth + offset));
                int newTop = (int)(dpiScaleData.dpiY * (mainTop + 6));

                // Keeps the popup height in step with the new window height during the resize.
                P_ParamPanel.Height = mainHeight - 11.5;  // 与 WM_MOVING 下设置的一致

                // 用与位置同步相同的方式移动子窗口
                P_ParamPanel.UpdateWindow(newLeft, newTop);
            }

            // Every other message, and both popup branches, return zero without marking the
            // message handled, so WPF keeps its default processing.
            return IntPtr.Zero;
        }
        private void topheadWindowMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // tophead_area marks that this drag started here, so the mouse-up handler knows
                // the end-of-drag work applies.
                tophead_area = true;
                isDragging = true;
                // Caches the content as a bitmap and deactivates a 3D module so the drag does not
                // re-render them. Restoring both is done by topheadWindowStopMove, or below if
                // DragMove throws.
                B_MainContent.CacheMode = new BitmapCache { RenderAtScale = 1 };
                if (CurrentModule is ThreeDModel threeDModel)
                {
                    threeDModel.DeactivateThreeDModel();
                }
                try
                {
                    // DragMove throws when the left button is not pressed. The catch undoes the
                    // drag preparation because no end-of-drag handling will follow.
                    DragMove();
                }
                catch (Exception)
                {
                    isDragging = false;
                    B_MainContent.CacheMode = null;
                    if (CurrentModule is ThreeDModel threeDModel2)
                    {
                        threeDModel2.ActivateThreeDModel();
                    }
                }
            }
        }

        /// <summary>
        /// Registered in Window_Loaded as a global mouse-up handler, so it sees left releases
        /// anywhere in the window but acts only when tophead_area is set.
        /// </summary>
        private void topheadWindowStopMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (tophead_area)
                {
                    tophead_area = false;
                    isDragging = false;
                    B_MainContent.CacheMode = null;
                    if (CurrentModule is ThreeDModel threeDModel)
                    {
                        threeDModel.ActivateThreeDModel();
                    }
                    // The popup sync is skipped during the drag itself (isDragging), so it is
                    // aligned here once, and the final position is persisted through
                    // Config.initWinParam.
                    updateParamPanel();
                    doUpdateExtendIcon();
                    curLeft = this.Left;
                    curTop = this.Top;
                    Config.initWinParam(this);
                }
            }
        }

        private void BtnTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            setTopMost(!Topmost);
        }

        private void setTopMost(bool _isTopMost)
        {
            // Keeps the static flag, the window's Topmost and Toped in agreement, then swaps the
            // pin icon.
            isTopMost = Topmost = _isTopMost;
            Uri uri = ImageUtils.GetUriFromResource(Topmost ? "toped_2_0955f7.png" : "top_2_b7b7b7.png");
            Toped = Topmost;
            this.BtnTop.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
        }

        public void BringAppToFront()
        {
            // A minimized window is restored first because activating it would not show it.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            bool origTopmost = Topmost;
            // Briefly forcing Topmost raises the window above others. Afterwards it stays on top
            // if the user pinned it, and otherwise returns to the value it had.
            Topmost = true;
            Activate();
            Focus();
            Topmost = isTopMost ? true : origTopmost;
        }

        private void ParamPanelRoot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Works only for an open popup panel in popup mode, and only from its top drag strip.
            // The main window is dragged, and the popup follows through WM_MOVING.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!IsParamPanelActive()) return;
            if (!IsParamPanelDragArea(sender, e)) return;

            BringAppToFront();
            try { DragMove(); } catch { }
        }

        private bool IsParamPanelDragArea(object sender, MouseButtonEventArgs e)
        {
            var root = sender as System.Windows.IInputElement;
            if (root == null) return false;

            // The drag strip is the top 60 DIPs of the sender; lower presses belong to the panel
            // content.
            Point p = e.GetPosition(root);
            if (p.Y > 60) return false;

            // A press in the strip still does not drag when it lands on an interactive control.
            return !IsParamPanelDragBlocked(e.OriginalSource as DependencyObject);
        }

        private bool IsParamPanelDragBlocked(DependencyObject source)
        {
            // Walks from the clicked element up the visual tree. Any ancestor that is the collapse
            // button, an input or selection control, a scrollbar, a slider or thumb, or an element
            // with the hand cursor blocks the drag.
            DependencyObject current = source;
            while (current != null)
            {
                if (current == Btn_Collapse_Popup)
                    return true;

                if (current is System.Windows.Controls.Primitives.TextBoxBase ||
                    current is System.Windows.Controls.PasswordBox ||
                    current is System.Windows.Controls.ComboBox ||
                    current is System.Windows.Controls.Primitives.Selector ||
                    current is System.Windows.Controls.Primitives.ButtonBase ||
                    current is System.Windows.Controls.Primitives.ToggleButton ||
                    current is System.Windows.Controls.Primitives.ScrollBar ||
                    current is System.Windows.Controls.Slider ||
                    current is System.Windows.Controls.Primitives.Thumb)
                    return true;

                if (current is System.Windows.FrameworkElement fe && fe.Cursor == Cursors.Hand)
                    return true;

                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void BtnMin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMax_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles from isMax rather than WindowState, so a state change made elsewhere can
            // leave the first click doing the same as the current state.
            if (isMax)
            {
                WindowState = WindowState.Normal;
                isMax = false;
            }
            else
            {
                WindowState = WindowState.Maximized;
                isMax = true;
            }
        }

        private void BtnExitApp_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }

        private void nav_update(int type, System.Windows.Controls.Border border, System.Windows.Shapes.Rectangle border_rect = null)
        {
            // Styles a tab border as one piece of the outline around the selected tab. 0 and 3 are
            // left neighbours (open to the right, rounded lower right), 1 and 5/6 the selected tab
            // (short, rounded top, no bottom edge), 2 and 4 the right neighbour. Every type except
            // 2 and 4 writes border_rect, so those need a non-null rectangle.
            if (type == 0)
            {
                border.Height = 30.0;
                border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                border.Margin = new System.Windows.Thickness(0.0, 10.0, 0.0, 0.0);
                border.BorderThickness = new System.Windows.Thickness(0.0, 0.0, 2.0, 2.0);
                border.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 5.0, 0.0);
                border_rect.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            if (type == 1)
            {
                border.Height = 10.0;
                border.Margin = new System.Windows.Thickness(-2, 0.0, 0.0, 5.0);
                border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                border.BorderThickness = new System.Windows.Thickness(2.0, 2.0, 2.0, 0.0);
                border.CornerRadius = new System.Windows.CornerRadius(5.0, 5.0, 0.0, 0.0);
                border_rect.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            if (type == 2)
            {
                border.Height = 30.0;
                border.Margin = new System.Windows.Thickness(-2, 10.0, 0.0, 0.0);
                border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                border.BorderThickness = new System.Windows.Thickness(2.0, 0.0, 0.0, 2.0);
                border.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 0.0, 5.0);
                return;
            }
            if (type == 3)
            {
                border_rect.Visibility = System.Windows.Visibility.Collapsed;
                border.Height = 35.0;
                border.Margin = new System.Windows.Thickness(0.0, 5.0, 0.0, 0.0);
                border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                border.BorderThickness = new System.Windows.Thickness(0.0, 0.0, 2.0, 2.0);
                border.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 5.0, 0.0);
                return;
            }
            if (type == 4)
            {
                border.Height = 30.0;
                border.Margin = new System.Windows.Thickness(-2, 10.0, 0.0, 0.0);
                border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                border.BorderThickness = new System.Windows.Thickness(2.0, 0.0, 0.0, 2.0);
                border.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 0.0, 5.0);
                return;
            }
            if (type == 5 || type == 6)
            {
                border.Height = 10.0;
                border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                border.Margin = new System.Windows.Thickness(-2, 0.0, 0.0, 0.0);
                border.BorderThickness = new System.Windows.Thickness(2.0, 2.0, 2.0, 0.0);
                border.CornerRadius = new System.Windows.CornerRadius(5.0, 5.0, 0.0, 0.0);
                border_rect.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void resetNavChecked()
        {
            setNavBtnChecked(null, true);
        }

        private void setNavBtnChecked(string navTitle, bool isReset = false)
        {
            // Every call first returns the whole strip to the flat baseline: underlined borders,
            // no corners, separators visible. Only then is the three-piece highlight applied.
            this.B_Tab_Left.Height = 30.0;
            this.B_Tab_Left.Margin = new System.Windows.Thickness(0.0, 10.0, 0.0, 0.0);
            this.B_Tab_Left.BorderThickness = new System.Windows.Thickness(0.0, 0.0, 0.0, 2.0);
            this.B_Tab_Left.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 0.0, 0.0);
            System.Windows.Controls.Border[] tabBorders = new System.Windows.Controls.Border[]
            {
                this.B_Tab_WindowRender,
                this.B_Tab_Img2Desc,
                this.B_Tab_MoreDetail,
                this.B_Tab_ThreeDModel,
                this.B_Tab_AIAssist,
                this.B_Tab_SaveImages
            };
            System.Windows.Shapes.Rectangle[] tabSeparators = new System.Windows.Shapes.Rectangle[]
            {
                this.R_Tab_WindowRender,
                this.R_Tab_Img2Desc,
                this.R_Tab_MoreDetail,
                this.R_Tab_ThreeDModel,
                this.R_Tab_AIAssist,
                this.R_Tab_SaveImages
            };
            for (int i = 0; i < tabBorders.Length; i++)
            {
                System.Windows.Controls.Border border = tabBorders[i];
                border.Height = 30.0;
                border.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                border.Margin = new System.Windows.Thickness(0.0);
                border.BorderThickness = new System.Windows.Thickness(0.0, 0.0, 0.0, 2.0);
                border.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 0.0, 0.0);
                border.Visibility = Visibility.Visible;
                tabSeparators[i].Visibility = Visibility.Visible;
            }
            this.B_Tab_Right.Height = 35.0;
            this.B_Tab_Right.Margin = new System.Windows.Thickness(0.0, 5.0, 0.0, 0.0);
            this.B_Tab_Right.BorderThickness = new System.Windows.Thickness(0.0, 0.0, 0.0, 2.0);
            this.B_Tab_Right.CornerRadius = new System.Windows.CornerRadius(0.0, 0.0, 0.0, 0.0);
            this.L_Tab_WindowRender.Visibility = Visibility.Visible;
            // During the first load, or when resetting, only the baseline is applied. Otherwise
            // navTitle must be non-null, because it is compared with Equals.
            if (this.isFirstWindowLoaded || isReset)
            {
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_ExeNavs) || navTitle.Equals(typeof(ExeNavs).Name))
            {
                // The home page styles the left end cap, the WindowRender tab as selected and the
                // AIAssist tab as the right neighbour.
                nav_update(3, this.B_Tab_Left, this.L_Tab_WindowRender);
                nav_update(1, this.B_Tab_WindowRender, this.R_Tab_WindowRender);
                nav_update(2, this.B_Tab_AIAssist, null);
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_AIAssist) || navTitle.Equals(typeof(AIAgentAssist).Name) || navTitle.Equals(typeof(AIAssist).Name))
            {
                // For example, the AIAssist title makes the WindowRender tab the left neighbour,
                // AIAssist selected and MoreDetail the right neighbour.
                nav_update(0, this.B_Tab_WindowRender, this.R_Tab_WindowRender);
                nav_update(1, this.B_Tab_AIAssist, this.R_Tab_AIAssist);
                nav_update(2, this.B_Tab_MoreDetail, null);
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_ThreeDModel) || navTitle.Equals(typeof(ThreeDModel).Name))
            {
                nav_update(0, this.B_Tab_MoreDetail, this.R_Tab_MoreDetail);
                nav_update(1, this.B_Tab_ThreeDModel, this.R_Tab_ThreeDModel);
                nav_update(2, this.B_Tab_SaveImages, null);
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_SkillsShell) || navTitle.Equals(typeof(SkillsShell).Name)
                || navTitle.Equals(DataItems.NavTitles.T_WindowRender) || navTitle.Equals(typeof(WindowRender).Name)
                || navTitle.Equals(DataItems.NavTitles.T_MoreDetail) || navTitle.Equals(typeof(MoreDetail).Name)
                || navTitle.Equals(DataItems.NavTitles.T_Img2Desc) || navTitle.Equals(typeof(Img2Desc).Name))
            {
                // The shell and the three skill names all highlight the MoreDetail tab, with
                // AIAssist on its left and ThreeDModel on its right.
                nav_update(0, this.B_Tab_AIAssist, this.R_Tab_AIAssist);
                nav_update(1, this.B_Tab_MoreDetail, this.R_Tab_MoreDetail);
                nav_update(2, this.B_Tab_ThreeDModel, null);
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_SaveImages) || navTitle.Equals(typeof(SaveImages).Name))
            {
                // SaveImages sits last, so its right neighbour is the B_Tab_Right end piece.
                nav_update(0, this.B_Tab_ThreeDModel, this.R_Tab_ThreeDModel);
                nav_update(6, this.B_Tab_SaveImages, this.R_Tab_SaveImages);
                nav_update(4, this.B_Tab_Right, null);
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_Img2Desc) || navTitle.Equals(typeof(Img2Desc).Name))
            {
                nav_update(0, this.B_Tab_MoreDetail, this.R_Tab_MoreDetail);
                nav_update(1, this.B_Tab_Img2Desc, this.R_Tab_Img2Desc);
                nav_update(2, this.B_Tab_SaveImages, null);
                return;
            }
            if (navTitle.Equals(DataItems.NavTitles.T_MatLibs) || navTitle.Equals(typeof(MatLibs).Name))
            {
                nav_update(0, this.B_Tab_SaveImages, this.R_Tab_SaveImages);
                nav_update(6, this.B_Tab_MatLibs, this.R_Tab_MatLibs);
                nav_update(4, this.B_Tab_Right, null);
            }
        }

        private void NavBtn_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button btn = (System.Windows.Controls.Button)sender;
            // A button's Tag takes precedence over its Content as the module name.
            lastNavModuleName = btn.Tag?.ToString() ?? btn.Content.ToString();
            setNavChecked(lastNavModuleName);
        }

        public void setNavChecked(string lastNavModuleName)
        {
            // Clearing the top buttons also brings back the nav row hidden by SetCenter or
            // UserCenter. lastNavModule is taken after loading, so it holds the instance actually
            // shown.
            clearTopBtnStatus();
            setNavBtnChecked(lastNavModuleName, false);
            loadModule(lastNavModuleName);
            lastNavModule = CurrentModule;
        }

        private void tryInitDPIData()
        {
            // DPI data is computed once and reused by every later placement.
            if (dpiScaleData == null)
                dpiScaleData = SysUtils.getDefaultDPIScale(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Instance is set before any module loads, so modules can reach the window statically
            // while they initialise.
            Instance = this;
            TB_AppVersion.Text = SysUtils.getAppVersion();
            init_popup();
            // Content is moved to the correct host before the first module loads.
            SyncColWindowHostForMode();
            showExpendIcon(false);
            UpdateSidebarToggleIcon();
            tryInitDPIData();
            SysUtils.doFitCurrentDevice(this);
            Config.initWinParam(this);
            lastHeight = this.Height;
            // Loaded while module_init_idx is still 0, so the setter's OnModuleChanged does
            // nothing; the increment and the explicit call just below run doInit once.
            loadModule(typeof(ExeNavs).Name);
            lastNavModule = CurrentModule;
            module_init_idx++;
            OnModuleChanged();
            Mouse.AddMouseUpHandler(this, new MouseButtonEventHandler(topheadWindowStopMove));
            // isFirstWindowLoaded is still true here, so this only applies the baseline tab style.
            this.setNavBtnChecked(lastNavModuleName);
            // goHome loads ExeNavs again; the cached branch reuses the same instance, so the
            // setter does not re-init, and ShowNotificationPanel is called.
            goHome();
            startSysTimer();
            clearCache();
            UiFreezeWatchdog.Start();
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged += OnLanguageChanged;
            initUserInfo();
            // The update check is chained after the base-info request and runs whether that
            // request succeeds or fails.
            init_base_info(
                    () =>
                    {
                        chk_update();
                    }
                );
            CaptureIntegratedSidebarCollapsedWindowWidth();

            if (!isFirstWindowLoaded)
                showExpendIcon(CurrentModule.Equals(typeof(WindowRender).Name));
            // From here on nav styling, expand icons and sidebar visibility changes apply, and the
            // home tab is highlighted.
            isFirstWindowLoaded = false;
            setNavBtnChecked(DataItems.NavTitles.T_ExeNavs, false);

            // Pre-initialize CefSharp in background to use the idle ~1s gap before login
            System.Threading.Tasks.Task.Run(() => {
                // Init itself is marshalled back to the UI thread through Dispatcher.Invoke; the
                // background task only supplies the 500 ms delay. Failures are written to Trace
                // and nothing else.
                try
                {
                    System.Threading.Thread.Sleep(500);
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        AIDesktopTools.Utils.CefSharpUtils.Init();
                    });
                }
                catch (Exception ex) 
                {
                     System.Diagnostics.Trace.WriteLine($"CefSharp 预初始化失败: {ex.Message}");
                }
            });
        }

        private void init_popup()
        {
        }

        private void clearCache()
        {
            // Runs off the UI thread so file deletion does not delay startup. The folder path is
            // the root path with "cache" appended, with no separator inserted.
            Task.Run(() =>
            {
                string cache_path = SysUtils.GetAppRootPath() + "cache";
                FileUtils.ClearAllFiles(cache_path, "paste_img");
            });
        }

        public static void init_base_info(Action action = null)
        {
            // Static method with its own ServerAPI, so it can run without a window instance.
            ServerAPI serverAPI = new ServerAPI();

            serverAPI.get_base_info((DataItems.ResponseData resp) =>
            {

                // Only a successful response updates Config. The fields are copied from the
                // response message and saved together.
                if (!resp.IsError())
                {
                    Config.get().RechargeOption = resp.GetString("msg.recharge_option");
                    Config.get().AIChatModels = resp.GetString("msg.aichat_models");
                    Config.get().AppUpdateInfo = resp.GetString("msg.update_info");
                    Config.get().ContactEmail = resp.GetString("msg.contact_email");
                    // TutorialUrl is set to a fixed string rather than taken from the response.
                    Config.get().TutorialUrl = "https://tutorials.example/ai-courses";
                    DataItems.APICost.parseAPICost(resp.GetString("msg.api_cost"));
                    Config.save();
                }

                // The continuation runs in both the success and the failure callback, so callers
                // always proceed.
                if (action != null) action();
            },
            () =>
            {
                if (action != null) action();
            }
            );
        }

        public void chk_update(bool forceShow = false, bool skipRefresh = false)
        {
            // 主窗口未显示（启动时被其他窗口抢占前台）时不弹框
            if (!IsVisible) return;

            // The check has two phases: the first call refreshes the cached update info from the
            // server and then calls itself again with skipRefresh true to evaluate it.
            if (!skipRefresh)
            {
                RefreshUpdateInfoFromServer(() =>
                {
                    chk_update(forceShow, true);
                });
                return;
            }

            DataItems.AppUpdatePackData updateInfo = new DataItems.AppUpdatePackData();
            string updateInfoStr = EnsureAppUpdateInfo();

            if (!string.IsNullOrWhiteSpace(updateInfoStr))
            {
                try
                {
                    // Parse failures are treated as "already newest" and stop the check.
                    updateInfo.parse(updateInfoStr);
                }
                catch
                {
                    // 更新配置解析失败，静默失败不影响应用使用
                    MsgBroadcaster.UpdateAppVersion("newest");
                    return;
                }

                // Unequal strings alone do not prompt. Both versions are normalised, and the
                // dialog is considered only when the server version is numerically higher; for
                // example, 1.2.10 beats 1.2.9. An unparsable local version counts as older.
                if (!updateInfo.app_version.Equals(SysUtils.getAppVersion()))
                {
                    Version currentVersion = NormalizeVersion(SysUtils.getAppVersion());
                    Version latestVersion = NormalizeVersion(updateInfo.app_version);
                    if (latestVersion != null && (currentVersion == null || latestVersion > currentVersion))
                    {
                        // A version the user chose to skip is honoured unless the check is forced
                        // or the update is marked as forced.
                        if(!forceShow && !updateInfo.is_force && updateInfo.app_version == Config.get().SkipUpdateVersion)
                        {
                            return;
                        }

                        //INFO:auto or force update app
                        if (forceShow || Config.get().IsAutoUpdate || updateInfo.is_force ||
                            DateTimeUtils.GetNowTimestamp() - Config.get().lastUpdateCheck > updateInfo.chk_freq)
                        {
                            // Shown when forced, when auto update is on, when the update is
                            // forced, or when the time since lastUpdateCheck exceeds chk_freq,
                            // measured in GetNowTimestamp units. The dialog is modal.
                            Windows.UpdateWindow updateWindow = new AIDesktopTools.Windows.UpdateWindow(updateInfo, "app_update", this);
                            updateWindow.ShowDialog();
                        }
                    }
                    else
                    {
                        MsgBroadcaster.UpdateAppVersion("newest");
                    }
                }
                else
                {
                    MsgBroadcaster.UpdateAppVersion("newest");
                }
            }
            else
            {
                MsgBroadcaster.UpdateAppVersion("newest");
            }
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // Logout and score events run on the calling thread; only the expired-login case is
            // marshalled to the UI dispatcher.
            if (e.Data.Action.Equals(Extends.MsgBroadcastAction.LogoutEvent))
            {
                logout();
            }
            else if (e.Data.Action.Equals(Extends.MsgBroadcastAction.UpdateScoreEvent))
            {
                update_score();
            }
            else if (e.Data.Action.Equals(Extends.MsgBroadcastAction.AuthExpiredEvent))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // isLogout is checked both before the notice and again after the 1.5 s delay,
                    // so a logout that already happened is not repeated.
                    if (isLogout) return;
                    Utils.MessageBoxUtils.UCInfo("登录已失效（可能是其他设备或 SketchUp 插件登录），请重新登录。");
                    Utils.SysUtils.delayRun(1500, () =>
                    {
                        if (!isLogout)
                        {
                            logout();
                        }
                    });
                });
            }
        }

        private void update_score()
        {
            serverAPI.get_score((DataItems.ResponseData resp) =>
            {
                // The predicate defines success as code 0; only then is the score stored. The same
                // value is passed for both arguments of setLevelScore.
                if (!resp.IsError((DataItems.ResponseData resp2) => { return resp2.GetInt("code") == 0; }))
                {
                    int score = resp.GetInt("msg.score");
                    DataItems.UserBaseInfo userBaseInfo = Config.get().UserBaseInfo;
                    userBaseInfo.setLevelScore(score, score);
                    Config.save();
                    this.UserInfos.SetData(userBaseInfo);
                    MsgBroadcaster.UpdateUserInfoEvent();
                }
            });
        }

        private void RefreshUpdateInfoFromServer(Action callback)
        {
            // If a refresh is already in flight, the callback runs at once with whatever update
            // info is cached rather than waiting for the pending request.
            if (isRefreshingUpdateInfo)
            {
                SysUtils.RunOnMain(() =>
                {
                    callback?.Invoke();
                });
                return;
            }

            isRefreshingUpdateInfo = true;
            serverAPI.get_base_info((DataItems.ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    // A blank update_info leaves the cached value untouched.
                    string updateInfo = resp.GetString("msg.update_info");
                    if (!string.IsNullOrWhiteSpace(updateInfo))
                    {
                        Config.get().AppUpdateInfo = updateInfo;
                        Config.save();
                    }
                }

                // The flag is cleared in both callbacks, and the continuation is always marshalled
                // to the main thread.
                isRefreshingUpdateInfo = false;
                SysUtils.RunOnMain(() =>
                {
                    callback?.Invoke();
                });
            },
            () =>
            {
                isRefreshingUpdateInfo = false;
                SysUtils.RunOnMain(() =>
                {
                    callback?.Invoke();
                });
            });
        }

        public void initUserInfo(bool isForce = false)
        {
            DataItems.UserBaseInfo userBaseInfo = Config.get().UserBaseInfo;
            // Cached values are shown at once; the server refresh below runs only when the cached
            // info needs updating or when forced.
            UserInfos.SetAvatar(userBaseInfo.Avatar);
            UserInfos.SetNickName(userBaseInfo.NickName);
            
            if (userBaseInfo.isNeedUpdate() || isForce)
            {
                serverAPI.get_uinfo(userBaseInfo.Token, (DataItems.ResponseData resp) => {
                    
                    // A local avatar file that exists is kept; otherwise the server's value is
                    // used. Null nickname or avatar becomes "--", so bindings never see null.
                    if (userBaseInfo.Avatar == null || !System.IO.File.Exists(userBaseInfo.Avatar))
                    {
                        userBaseInfo.Avatar = resp.GetString("msg.avatar");
                    }
                    userBaseInfo.NickName = resp.GetString("msg.nickname");
                    userBaseInfo.NickName = userBaseInfo.NickName == null ? "--" : userBaseInfo.NickName;
                    userBaseInfo.Avatar = userBaseInfo.Avatar == null ? "--" : userBaseInfo.Avatar;
                    userBaseInfo.SignInfos = resp.GetString("msg.sign_scores");
                    userBaseInfo.ConSignDays = resp.GetInt("msg.con_sign_days");
                    userBaseInfo.setLevelScore(resp.GetInt("msg.score"), resp.GetInt("msg.score"));

                    Config.save();
                    UserInfos.SetData(userBaseInfo);
                    MsgBroadcaster.UpdateUserInfoEvent();
                });
            }
        }

        private void startSysTimer()
        {
            // The timer and its handler are created once, so repeated calls restart the same timer
            // without adding handlers.
            if (sysTimer == null)
            {
                sysTimer = new System.Windows.Threading.DispatcherTimer();
                sysTimer.Interval = TimeSpan.FromSeconds(1);
                sysTimer.Tick += (ss, ee) => {
                    checkUserProfieCard();
                    MsgBroadcaster.SysTimeEvent();
                };
            }

            sysTimer.Start();
        }

        private void checkUserProfieCard()
        {
            // Counts one-second ticks while the card is visible; mouse movement over the card
            // resets the count.
            if (B_UserProfileCard.IsVisible)
            {
                userProfileShowCurCounter++;
                
                if(userProfileShowCurCounter > userProfileShowTimeout)
                {
                    showUserProfileCard(false);
                }
            }
        }

        //类名转实例名
        private string getInstanceName(UserControl userControl)
        {
            // Maps an instance back to its dictionary key. A null or unknown control gives "", and
            // loadModuleCore ignores an empty name, so the current module stays.
            string instanceName = "";
            if (userControl is WindowRender)
            {
                instanceName = "WindowRender";
            }
            else if(userControl is SaveImages)
            {
                instanceName = "SaveImages";
            }
            else if(userControl is Img2Desc)
            {
                instanceName = "Img2Desc";
            }
            else if(userControl is MoreDetail)
            {
                instanceName = "MoreDetail";
            }
            else if(userControl is SetCenter)
            {
                instanceName = "SetCenter";
            }
            else if(userControl is ThreeDModel)
            {
                instanceName = "ThreeDModel";
            }
            else if (userControl is AIAgentAssist)
            {
                instanceName = "AIAgentAssist";
            }
            else if(userControl is AIAssist)
            {
                instanceName = "AIAssist";
            }
            else if(userControl is MatLibs)
            {
                instanceName = "MatLibs";
            }
            else if(userControl is ExeNavs)
            {
                instanceName = "ExeNavs";
            }
            else if(userControl is SkillsShell)
            {
                instanceName = "SkillsShell";
            }

            return instanceName;
        }

        private void loadModule(string moduleName)
        {
            // The sidebar state is captured before the switch and re-applied in finally, even if
            // loading throws, because the new module may have changed isParamPanelOpen or the
            // popup.
            bool shouldApplySidebar = isParamPanelOpen;
            isModuleSwitchInProgress = true;
            try
            {
                loadModuleCore(moduleName);
            }
            finally
            {
                isModuleSwitchInProgress = false;
                RestoreSidebarStateAfterModuleSwitch(shouldApplySidebar);
            }
        }

        private void loadModuleCore(string moduleName)
        {
            if (string.IsNullOrEmpty(moduleName))
                return;

            // Notes the module name with the freeze watchdog before any construction or switching.
            UiFreezeWatchdog.Note(moduleName);

            // 模块链接名称映射（友好名 → 类型名）
            Dictionary<string, string> moduleMap = new Dictionary<string, string>
            {
                { DataItems.NavTitles.T_ExeNavs,     typeof(ExeNavs).Name },
                { DataItems.NavTitles.T_WindowRender, typeof(WindowRender).Name },
                { DataItems.NavTitles.T_SaveImages,   typeof(SaveImages).Name },
                { DataItems.NavTitles.T_Img2Desc,     typeof(Img2Desc).Name },
                { DataItems.NavTitles.T_MoreDetail,   typeof(MoreDetail).Name },
                { DataItems.NavTitles.T_SkillsShell,  typeof(SkillsShell).Name },
                { DataItems.NavTitles.T_ThreeDModel,  typeof(ThreeDModel).Name },
                { DataItems.NavTitles.T_AIAssist,     typeof(AIAgentAssist).Name },
                { DataItems.NavTitles.T_SetCenter,    typeof(SetCenter).Name },
                { DataItems.NavTitles.T_UserCenter,   typeof(UserCenter).Name },
                { DataItems.NavTitles.T_MatLibs,      typeof(MatLibs).Name }
            };

            // Friendly nav titles become type names; names that are not in the map pass through
            // unchanged. For example, T_WindowRender becomes "WindowRender", which normalisation
            // then turns into "SkillsShell".
            if (moduleMap.ContainsKey(moduleName))
            {
                moduleName = moduleMap[moduleName];
            }

            moduleName = NormalizePrimaryModuleTarget(moduleName);

            // The current instance is looked up by the normalised name, so the shell target
            // resolves to M_SkillsShell.
            UserControl currentEffectiveModule = GetEffectiveModuleForTarget(moduleName);
            bool isSkillModuleTarget = moduleName == typeof(WindowRender).Name
                || currentEffectiveModule is WindowRender
                || moduleName == typeof(MoreDetail).Name
                || moduleName == typeof(ThreeDModel).Name
                || moduleName == typeof(Img2Desc).Name
                || moduleName == typeof(AIAgentAssist).Name
                || moduleName == typeof(SaveImages).Name
                || moduleName == typeof(ExeNavs).Name
                || moduleName == typeof(UserCenter).Name
                || moduleName == typeof(SetCenter).Name
                || moduleName == typeof(SkillsShell).Name
                || currentEffectiveModule is MoreDetail
                || currentEffectiveModule is ThreeDModel
                || currentEffectiveModule is Img2Desc
                || currentEffectiveModule is AIAgentAssist
                || currentEffectiveModule is SaveImages
                || currentEffectiveModule is ExeNavs
                || currentEffectiveModule is SkillsShell;

            if (!isFirstWindowLoaded)
            {
                // Every listed module shows the expand or toggle icon; other targets such as
                // MatLibs hide it.
                showExpendIcon(isSkillModuleTarget);
            }

            // NOTE: 首页固定唯一实例
            if (moduleName.Equals(typeof(ExeNavs).Name) && modules.ContainsKey(moduleName))
            {
                // The home page is checked before the GenModel test, so a model change never
                // rebuilds it.
                CurrentModule = modules[moduleName];
                ((ExeNavs)CurrentModule).ShowNotificationPanel(this);
                return;
            }

            // Reuse requires both a cached instance and an unchanged GenModel. For WindowRender
            // the left render panel is restored.
            if (modules.ContainsKey(moduleName) && lastModel.Equals(Config.get().GenModel))
            {
                CurrentModule = modules[moduleName];
                if (moduleName.Equals(typeof(WindowRender).Name))
                    ((WindowRender)CurrentModule).RestoreRenderLeftPanel(this);
                return;
            }

            // From here a new instance is built and replaces any cached one. lastModel is updated
            // even when no branch below matches the name.
            lastModel = Config.get().GenModel;

            if (moduleName.Equals(typeof(WindowRender).Name))
            {
                WindowRender module = new WindowRender();
                modules[moduleName] = module;
                CurrentModule = module;
                M_WindowRender = (WindowRender)module;
            }
            else if (moduleName.Equals(typeof(SetCenter).Name))
            {
                SetCenter module = new SetCenter();
                modules[moduleName] = module;
                CurrentModule = module;
                M_SetCenter = (SetCenter)module;
            }
            else if (moduleName.Equals(typeof(UserCenter).Name))
            {
                UserCenter module = new UserCenter();
                modules[moduleName] = module;
                CurrentModule = module;
                M_UserCenter = (UserCenter)module;
            }
            else if (moduleName.Equals(typeof(SaveImages).Name))
            {
                SaveImages module = new SaveImages();
                modules[moduleName] = module;
                CurrentModule = module;
                M_SaveImages = (SaveImages)module;
            }
            else if (moduleName.Equals(typeof(Img2Desc).Name))
            {
                Img2Desc module = new Img2Desc();
                modules[moduleName] = module;
                CurrentModule = module;
                M_Img2Desc = (Img2Desc)module;
            }
            else if (moduleName.Equals(typeof(MoreDetail).Name))
            {
                MoreDetail module = new MoreDetail();
                modules[moduleName] = module;
                CurrentModule = module;
                M_MoreDetail = (MoreDetail)module;
            }
            else if (moduleName.Equals(typeof(ThreeDModel).Name))
            {
                ThreeDModel module = new ThreeDModel();
                modules[moduleName] = module;
                CurrentModule = module;
                M_ThreeDModel = (ThreeDModel)module;
            }
            else if (moduleName.Equals(typeof(AIAgentAssist).Name) || moduleName.Equals(typeof(AIAssist).Name))
            {
                // Registered under both the requested name and the AIAgentAssist key, so either
                // lookup finds the same instance.
                AIAgentAssist module = new AIAgentAssist();
                modules[moduleName] = module;
                modules[typeof(AIAgentAssist).Name] = module;
                // These branches record the outgoing module in lastNavModule before switching.
                // setNavChecked overwrites it with the new module afterwards.
                lastNavModule = CurrentModule;
                CurrentModule = module;
                M_AIAgentAssist = (AIAgentAssist)module;
            }
            else if (moduleName.Equals(typeof(MatLibs).Name))
            {
                MatLibs module = new MatLibs();
                modules[moduleName] = module;
                lastNavModule = CurrentModule;
                CurrentModule = module;
                M_MatLibs = (MatLibs)module;
            }
            else if (moduleName.Equals(typeof(ExeNavs).Name))
            {
                ExeNavs module = new ExeNavs();
                modules[moduleName] = module;
                lastNavModule = CurrentModule;
                CurrentModule = module;
                M_ExeNavs = (ExeNavs)module;
            }
            else if (moduleName.Equals(typeof(SkillsShell).Name))
            {
                SkillsShell module = new SkillsShell();
                modules[moduleName] = module;
                lastNavModule = CurrentModule;
                CurrentModule = module;
                M_SkillsShell = (SkillsShell)module;
            }
        }

        private void RestoreSidebarStateAfterModuleSwitch(bool shouldBeOpen)
        {
            // Restores the flag a module may have changed during doInit, then rebuilds the sidebar
            // layout from it.
            isParamPanelOpen = shouldBeOpen;
            SyncColWindowHostForMode();

            if (IsIntegratedSidebarEnabled())
            {
                // Integrated mode never uses the popup, so an open popup is closed and pending
                // realigns are cancelled through the token.
                if (P_ParamPanel.IsOpen)
                {
                    paramPanelRealignToken++;
                    SetParamPanelOpacity(1);
                    P_ParamPanel.IsOpen = false;
                }

                SetIntegratedSidebarVisible(shouldBeOpen);
                // Only the minimum width is adjusted here; the window is not resized during a
                // module switch.
                UpdateWindowMinWidthForSidebar(shouldBeOpen, false);
                B_MainContent.CornerRadius = new CornerRadius(10);
            }
            else
            {
                SetIntegratedSidebarVisible(false);
                UpdateWindowMinWidthForSidebar(false, false);
                P_ParamPanel.Height = this.Height;
                // The left corners are squared while the popup is attached to the left side.
                B_MainContent.CornerRadius = shouldBeOpen ? new CornerRadius(0, 10, 10, 0) : new CornerRadius(10);

                if (shouldBeOpen)
                {
                    if (!P_ParamPanel.IsOpen)
                    {
                        // Opened transparent; RealignParamPanel positions it and then makes it
                        // visible, so it never flashes at a stale location.
                        SetParamPanelOpacity(0);
                        P_ParamPanel.IsOpen = true;
                    }
                    RealignParamPanel();
                }
                else if (P_ParamPanel.IsOpen)
                {
                    paramPanelRealignToken++;
                    SetParamPanelOpacity(1);
                    P_ParamPanel.IsOpen = false;
                }
            }

            UpdateSidebarToggleIcon();
        }

        private void OnModuleChanged()
        {
            // Skipped until Window_Loaded has finished the first module load.
            if (module_init_idx == 0) return;

            // Runs on every change of CurrentModule, including returns to a cached instance, so
            // each module's doInit must tolerate repeated calls.
            if (CurrentModule is WindowRender windowRender)
                windowRender.doInit(this);
            else if (CurrentModule is SaveImages saveImages)
                saveImages.doInit(this);
            else if (CurrentModule is Img2Desc img2Desc)
                img2Desc.doInit(this);
            else if (CurrentModule is MoreDetail moreDetail)
                moreDetail.doInit(this);
            else if (CurrentModule is ThreeDModel threeDModel)
                threeDModel.doInit(this);
            else if (CurrentModule is AIAgentAssist ai_agent_module)
                ai_agent_module.doInit(this);
            else if (CurrentModule is AIAssist aiAssist)
                aiAssist.doInit(this);
            else if (CurrentModule is SetCenter setCenter)
                setCenter.doInit(this);
            else if (CurrentModule is UserCenter userCenter)
                userCenter.doInit(this);
            else if (CurrentModule is MatLibs matLibs)
                matLibs.doInit(this);
            else if (CurrentModule is ExeNavs exeNavs)
            {
                exeNavs.doInit(this);
            }
            else if (CurrentModule is SkillsShell skillsShell)
            {
                // The shell also forces its toggle button visible and refreshes the toggle state.
                skillsShell.doInit(this);
                showExpendIcon(true);
                UpdateSidebarToggleIcon();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Window parameters are saved first, then the external server and the modules are shut
            // down.
            Config.initWinParam(this);
            if (sdWebUIServer != null)
            {
                sdWebUIServer.CloseServer();
                sdWebUIServer.StopWorker();
            }

            if (M_WindowRender != null)
            {
                M_WindowRender?.StopSDWebUI();
                M_WindowRender?.C_WR_CloudService?.Dispose();
            }
            if (M_SetCenter != null)
            {
                M_SetCenter.Dispose();
            }
            if (M_ThreeDModel != null)
            {
                // The argument is false when closing because of a logout, and true for a normal
                // exit.
                M_ThreeDModel.StopThreeDModel(!isLogout);
            }
            M_AIAgentAssist?.Shutdown();
            // Unsubscribed here as well as in Window_Unloaded; removing a handler that is not
            // attached has no effect.
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            WindowManager.DestoryAll();
            isAppClosing = true;
            // A logout has already opened MainStartWindow, so the final CefSharp exit is skipped
            // and the shared CefSharp setup stays up.
            if (isLogout) return;
            CefSharpUtils.Exit(true);
        }

        public void openParamPanel(bool isOpen, bool persistWindowRenderPreference = true)
        {
            // Calls made while a module loads are dropped; loadModule re-applies the saved state
            // itself.
            if (isModuleSwitchInProgress)
            {
                return;
            }

            if (IsIntegratedSidebarEnabled())
            {
                openIntegratedParamPanel(isOpen, persistWindowRenderPreference);
            }
            else
            {
                openPopupParamPanel(isOpen);
            }

            // 面板开关状态已改变，刷新切换按钮的实心/空心背景（此处是大部分入口的统一刷新点）
            UpdateSidebarToggleIcon();
        }

        /// <summary>在技能壳内打开/关闭参数抽屉；非技能壳模块回退到原侧栏行为。</summary>
        public void OpenSkillParamDrawer(bool isOpen)
        {
            // In the shell only the in-shell drawer changes. Elsewhere the popup path is called
            // directly, without the mode check in openParamPanel.
            if (CurrentModule is SkillsShell skillsShell)
            {
                skillsShell.SetSkillRailDrawerOpen(isOpen);
                showExpendIcon(true);
                UpdateSidebarToggleIcon();
                return;
            }

            openPopupParamPanel(isOpen);
            UpdateSidebarToggleIcon();
        }

        private void openPopupParamPanel(bool isOpen)
        {
            // Popup mode never raises the minimum width and always collapses the integrated
            // column.
            SyncColWindowHostForMode();
            UpdateWindowMinWidthForSidebar(false);
            isParamPanelOpen = isOpen;
            P_ParamPanel.Height = this.Height;
            B_MainContent.CornerRadius = isOpen ? new CornerRadius(0, 10, 10, 0) : new CornerRadius(10);
            SetIntegratedSidebarVisible(false);

            if (isOpen)
            {
                // Opening starts transparent and lets RealignParamPanel place it and then make it
                // visible.
                SetParamPanelOpacity(0);
                P_ParamPanel.IsOpen = true;
                RealignParamPanel();
            }
            else
            {
                // Closing cancels any pending realign, resets the opacity for the next open, and
                // puts the main corners back.
                paramPanelRealignToken += 1;
                SetParamPanelOpacity(1);
                P_ParamPanel.IsOpen = false;
                updateParamPanel();
            }

            // The expand icon shows only while the popup is closed.
            if (!isFirstWindowLoaded)
                showExpendIcon(!isOpen);
        }

        private void openIntegratedParamPanel(bool isOpen, bool persistWindowRenderPreference)
        {
            SyncColWindowHostForMode();
            // The previous visibility is read from the column width before any change.
            bool wasColVisible = IsColWindowVisible();
            bool sidebarLayoutChanged = false;
            bool previousParamPanelOpen = isParamPanelOpen;
            isParamPanelOpen = isOpen;

            // A popup left open from popup mode is closed, and its pending realigns are cancelled.
            if (P_ParamPanel.IsOpen)
            {
                paramPanelRealignToken += 1;
                SetParamPanelOpacity(1);
                P_ParamPanel.IsOpen = false;
            }

            if (wasColVisible != isOpen)
            {
                if (isOpen)
                {
                    SetIntegratedSidebarVisible(true);
                    sidebarLayoutChanged = true;
                    CaptureIntegratedSidebarCollapsedWindowWidth();
                    if (WindowState == WindowState.Normal)
                    {
                        // The window grows to the right by exactly the sidebar width from the
                        // captured closed width; for example, 900 becomes 1260.
                        Width = integratedSidebarCollapsedWindowWidth + IntegratedSidebarWidth;
                    }
                }
                else
                {
                    ExeNavs exeNavs = CurrentModule as ExeNavs;
                    if (exeNavs != null)
                    {
                        // The home module's layout updates are suppressed while the column
                        // collapses and the width shrinks, then resumed with a fresh measure.
                        exeNavs.SuppressLayoutUpdate(true);
                    }
                    UpdateWindowMinWidthForSidebar(false, false);
                    SetIntegratedSidebarVisible(false);
                    sidebarLayoutChanged = true;
                    // Narrowing is deferred to ContextIdle, after DwmFlush waits for composition,
                    // so the column collapse is presented before the window shrinks. For example,
                    // 1260 becomes max(500, 900) = 900.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (WindowState != WindowState.Normal)
                        {
                            return;
                        }

                        DwmFlush();
                        double targetWidth = Math.Max(defaultMinWindowWidth, Width - IntegratedSidebarWidth);
                        integratedSidebarCollapsedWindowWidth = targetWidth;
                        Width = targetWidth;
                        UpdateWindowMinWidthForSidebar(false);
                        ExeNavs exeNavsAfter = CurrentModule as ExeNavs;
                        if (exeNavsAfter != null)
                        {
                            exeNavsAfter.SuppressLayoutUpdate(false);
                            exeNavsAfter.InvalidateMeasure();
                        }
                    }), DispatcherPriority.ContextIdle);
                }
            }

            // WindowRender's expanded preference is saved only when the open state actually
            // changed and the caller asked for it.
            if (previousParamPanelOpen != isOpen && persistWindowRenderPreference)
            {
                UserControl activeSkillModule = GetActiveSkillModule();
                if (activeSkillModule is WindowRender)
                {
                    Config.get().IsWindowRenderSidebarExpanded = isOpen;
                    Config.save();
                }
            }

            // Opening may widen the window here, keeping the right edge, when it is still below
            // the new minimum.
            UpdateWindowMinWidthForSidebar(isOpen);
            if (!sidebarLayoutChanged)
            {
                // Re-applies the column when nothing changed above, which keeps the hit-testing in
                // line with the flag.
                SetIntegratedSidebarVisible(isOpen);
            }
            B_MainContent.CornerRadius = new CornerRadius(10);

            if (!isFirstWindowLoaded)
            {
                UserControl activeSkillModule = GetActiveSkillModule();
                bool shouldShowHistoryTrigger = activeSkillModule is WindowRender
                    || activeSkillModule is AIAgentAssist
                    || activeSkillModule is MoreDetail
                    || activeSkillModule is ThreeDModel
                    || activeSkillModule is Img2Desc
                    || activeSkillModule is SaveImages
                    || activeSkillModule is ExeNavs
                    || activeSkillModule is SkillsShell;
                showExpendIcon(shouldShowHistoryTrigger);
            }
        }

        private void P_ParamPanel_Opened(object sender, EventArgs e)
        {
            // Positions the popup once it has actually opened; this does not happen in integrated
            // mode.
            if (!IsIntegratedSidebarEnabled() && isParamPanelOpen)
                doUpdateParamPanel();
        }

        public void moduleEnterFullScreen()
        {
            // A second entry only re-maximizes, so the saved pre-full-screen state from the first
            // entry is kept.
            if (isEnterFullScreen)
            {
                WindowState = WindowState.Maximized;
                return;
            }

            preFullScreenWidth = this.Width;
            preFullScreenLeft = Left;
            preFullScreenSidebarOpen = isParamPanelOpen;

            // The sidebar is hidden in both modes. In integrated mode the window is not narrowed,
            // so the saved width still includes the sidebar.
            if (isParamPanelOpen)
            {
                SetIntegratedSidebarVisible(false);
                if (!IsIntegratedSidebarEnabled())
                {
                    openPopupParamPanel(false);
                }
                isParamPanelOpen = false;
                UpdateSidebarToggleIcon();
            }

            GridLength rowHeight = new GridLength(0);
            // Collapsing rows 0 and 1 hides the title and nav rows, leaving only the module.
            MainContent.RowDefinitions[0].Height = rowHeight;
            MainContent.RowDefinitions[1].Height = rowHeight;
            WindowState = WindowState.Maximized;
            isEnterFullScreen = true;
        }
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // A module hosted inside the shell takes precedence over the shell itself. The first
            // matching type receives the key, and other modules ignore keys.
            UserControl currentModule = GetActiveSkillModule();
            if (currentModule is MoreDetail moreDetail)
            {
                moreDetail.triggerKeyDown(e);
                return;
            }

            if (currentModule is WindowRender windowRender)
            {
                windowRender.triggerKeyDown(e);
                return;
            }

            if (currentModule is SaveImages saveImages)
            {
                saveImages.triggerKeyDown(e);
                return;
            }

            if (currentModule is ThreeDModel threeDModel)
            {
                threeDModel.triggerKeyDown(e);
                return;
            }
        }

        /// <summary>
        /// Resume timers and pause flags shared by successive move and size events.
        /// </summary>
        private DispatcherTimer _win3DResumeTimer;
        private bool _win3DPausedForMove = false;

        private DispatcherTimer _winAgentResumeTimer;
        private bool _winAgentPausedForMove = false;
        private AIDesktopTools.Modules.AIAgentAssist _winAgentPausedModule;

        private void Pause3DForWindowChange()
        {
            // Only a current ThreeDModel is paused. It is deactivated once per burst of events;
            // each later event only restarts the timer.
            ThreeDModel threeDModel = CurrentModule as ThreeDModel;
            if (threeDModel == null) return;

            if (!_win3DPausedForMove)
            {
                threeDModel.DeactivateThreeDModel();
                _win3DPausedForMove = true;
            }

            if (_win3DResumeTimer == null)
            {
                _win3DResumeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                // Resumes 180 ms after the last move or size event, and only if a ThreeDModel is
                // still current.
                _win3DResumeTimer.Tick += (s, _) =>
                {
                    _win3DResumeTimer.Stop();
                    if (_win3DPausedForMove)
                    {
                        _win3DPausedForMove = false;
                        if (CurrentModule is ThreeDModel m)
                        {
                            m.ActivateThreeDModel();
                        }
                    }
                };
            }

            // Stop followed by Start restarts the full 180 ms interval on each event.
            _win3DResumeTimer.Stop();
            _win3DResumeTimer.Start();
        }

        /// <summary>
        /// 与 3D 隔离：移窗/拉伸时挂起 UIA 调度器（默认 UI 线程不再收 UIA COM 调用）。
        /// 静止 180ms 后恢复。
        /// </summary>
        private bool PauseAgentForWindowChange()
        {
            // Returns false when the current module is not the agent, telling callers to do their
            // normal popup sync.
            AIDesktopTools.Modules.AIAgentAssist ai = CurrentModule as AIDesktopTools.Modules.AIAgentAssist;
            if (ai == null) return false;

            // When the current agent differs from the one paused earlier, the old one is resumed
            // before the new one is suspended, so only one is ever suspended.
            if (!_winAgentPausedForMove || !ReferenceEquals(_winAgentPausedModule, ai))
            {
                if (_winAgentPausedModule != null) _winAgentPausedModule.SetWindowChangeSuspended(false);
                _winAgentPausedModule = ai;
                ai.SetWindowChangeSuspended(true);
                _winAgentPausedForMove = true;
            }

            if (_winAgentResumeTimer == null)
            {
                _winAgentResumeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                _winAgentResumeTimer.Tick += (s, _) =>
                {
                    _winAgentResumeTimer.Stop();
                    if (_winAgentPausedForMove)
                    {
                        _winAgentPausedForMove = false;
                        AIDesktopTools.Modules.AIAgentAssist m = _winAgentPausedModule;
                        _winAgentPausedModule = null;
                        if (m != null) m.SetWindowChangeSuspended(false);

                        // After resuming, the popup sync that was skipped during the move is done
                        // once.
                        if (CurrentModule is AIDesktopTools.Modules.AIAgentAssist)
                        {
                            updateParamPanel();
                            doUpdateExtendIcon();
                        }
                    }
                };
            }

            _winAgentResumeTimer.Stop();
            _winAgentResumeTimer.Start();
            return true;
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Pause3DForWindowChange();
            bool agentPaused = PauseAgentForWindowChange();
            // During DragMove, isDragging defers all sync to the mouse-up handler. Otherwise the
            // stored position is refreshed, and the popup is synced only when the agent was not
            // paused.
            if (!isDragging)
            {
                // 移窗期间已经把 UIA 调度器和画布都挂起了，
                // 面板位置同步、Popup 重定位都跳过，静止 180ms 后恢复再统一对齐。
                if (!agentPaused)
                {
                    updateParamPanel();
                    doUpdateExtendIcon();
                }
                curLeft = this.Left;
                curTop = this.Top;
            }
        }

        private void TB_ColToggle_DoubleClick(object sender, EventArgs e)
        {
        }

        private void Btn_UserCenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The selection is read before clearTopBtnStatus resets it, so a second click toggles
            // back to the last nav module and its tab.
            bool wasUserCenterSelected = isUserCenterSelected;
            clearTopBtnStatus();
            if (wasUserCenterSelected)
            {
                updateUserCenterIcon(false);
                loadModule(getInstanceName(lastNavModule));
                setNavBtnChecked(lastNavModuleName, false);
            }
            else
            {
                loadModule("UserCenter");
                updateUserCenterIcon(true);
            }
        }

        //inside|outside
        private void showUserProfileCard(bool isShow)
        {
            // Showing restarts the timeout count; the same reset happens on mouse movement over
            // the card.
            B_UserProfileCard.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;

            if(isShow)
            {
                userProfileShowCurCounter = 0;
            }
        }

        private void Img_GotoUserCenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Simulates a click on the user centre button, so it toggles exactly as a real click
            // would.
            Utils.ElementController.TriggerImageClickEvent(Btn_UserCenter);
        }

        private void Img_ExitLogin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The logout runs only after the user confirms.
            MessageBoxUtils.Ask("确认退出登录吗?", "提示", (bool IsOK) =>
            {
                if (IsOK)
                {
                    logout();
                }
            });
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Static events would otherwise keep references to this window after it unloads.
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            NavTitless.RefreshAllTitles();
        }

        public void goHome()
        {
            clearTopBtnStatus();
            loadModule("ExeNavs");
            setNavBtnChecked(DataItems.NavTitles.T_ExeNavs, false);
        }

        private void Btn_LangSwitch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any current language other than zh-CN switches to zh-CN; zh-CN switches to en-US.
            string newLang = LanguageManager.CurrentLanguage == "zh-CN" ? "en-US" : "zh-CN";
            LanguageManager.SwitchLanguage(newLang);
        }

        private void B_UserProfileCard_MouseMove(object sender, MouseEventArgs e)
        {
            userProfileShowCurCounter = 0;
        }

        private void Img_Extend_Popup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openParamPanel(true);
        }

        private void Btn_SidebarToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled first so ancestor elements do not also process the press.
            e.Handled = true;

            // 技能壳：切换就地参数抽屉（AI技能名下方），不再打开弹出窗。
            if (CurrentModule is SkillsShell skillsModule)
            {
                skillsModule.ToggleSkillRailDrawer();
                UpdateSidebarToggleIcon();
                return;
            }

            // Integrated mode reads the real column width, while popup mode reads the flag.
            bool isOpen = IsIntegratedSidebarEnabled() ? IsColWindowVisible() : isParamPanelOpen;
            openParamPanel(!isOpen);
        }

        private void IntegratedSidebarRoot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging from the integrated sidebar works only when it is open and visible, and
            // only from its top strip outside interactive controls.
            if (!IsIntegratedSidebarEnabled() || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (!isParamPanelOpen || !IsColWindowVisible())
            {
                return;
            }

            if (!IsParamPanelDragArea(sender, e))
            {
                return;
            }

            BringAppToFront();
            try { DragMove(); } catch { }
        }

        private void Thumb_IntegratedSidebarResize_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!IsIntegratedSidebarEnabled() || !isParamPanelOpen || !IsColWindowVisible())
            {
                return;
            }

            if (WindowState != WindowState.Normal)
            {
                return;
            }

            double delta = e.HorizontalChange;
            if (Math.Abs(delta) < 0.1)
            {
                return;
            }

            // Width never drops below the base minimum plus the sidebar, for example 860. The
            // closed width is kept in step, so closing later returns to newWidth − 360.
            double newWidth = Math.Max(defaultMinWindowWidth + IntegratedSidebarWidth, Width + delta);
            Width = newWidth;
            integratedSidebarCollapsedWindowWidth = Math.Max(defaultMinWindowWidth, newWidth - IntegratedSidebarWidth);
            e.Handled = true;
        }

        private void Img_Collapse_Popup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openParamPanel(false);
        }

        private void B_UserProfileCard_MouseLeave(object sender, MouseEventArgs e)
        {
            showUserProfileCard(false);
        }

        private void Img_ShowMainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.goHome();
        }

        private void Btn_UserCenter_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void TBL_Upgrade_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void clearTopBtnStatus()
        {
            // Both icons are unselected; each call also sets the nav row back to 60.
            this.updateSetCenterIcon(false);
            this.updateUserCenterIcon(false);
        }

        public void showExpendIcon(bool isShow)
        {
            // Inside the shell and in integrated mode the expand image stays hidden and only the
            // toggle button is used. The toggle stays visible while a panel is open, even when
            // isShow is false.
            if (CurrentModule is SkillsShell)
            {
                Img_Extend_Popup.Visibility = Visibility.Collapsed;
                if (Btn_SidebarToggle != null)
                {
                    bool showToggle = isShow || isParamPanelOpen;
                    Btn_SidebarToggle.Visibility = showToggle ? Visibility.Visible : Visibility.Collapsed;
                    UpdateSidebarToggleIcon();
                }
                return;
            }

            if (IsIntegratedSidebarEnabled())
            {
                Img_Extend_Popup.Visibility = Visibility.Collapsed;
                if (Btn_SidebarToggle != null)
                {
                    bool showToggle = isShow || isParamPanelOpen;
                    Btn_SidebarToggle.Visibility = showToggle ? Visibility.Visible : Visibility.Collapsed;
                    UpdateSidebarToggleIcon();
                }
            }
            else
            {
                // Only popup mode shows the expand image, and only when isShow is true.
                Img_Extend_Popup.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;

                if (Btn_SidebarToggle != null)
                {
                    bool showToggle = isShow || isParamPanelOpen;
                    Btn_SidebarToggle.Visibility = showToggle ? Visibility.Visible : Visibility.Collapsed;
                    UpdateSidebarToggleIcon();
                }
            }
        }
        #region 设置中心

        private void Btn_SetCenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same toggle logic as the user centre button.
            bool wasSetCenterSelected = isSetCenterSelected;
            clearTopBtnStatus();
            if (wasSetCenterSelected)
            {
                updateSetCenterIcon(false);
                loadModule(getInstanceName(lastNavModule));
                setNavBtnChecked(lastNavModuleName, false);
            }
            else
            {
                loadModule("SetCenter");
                updateSetCenterIcon(true);
            }
        }

        private void updateSetCenterIcon(bool isSelected)
        {
            // Selecting hides the nav row (height 0); unselecting shows it at 60.
            isSetCenterSelected = isSelected;
            Btn_SetCenter.Source = Utils.ThemeUtils.getBitmapImage(isSelected ? "set_selected" : "set_normal");
            updateNav(!isSelected);
        }

        private void updateUserCenterIcon(bool isSelected)
        {
            isUserCenterSelected = isSelected;
            Btn_UserCenter.Source = Utils.ThemeUtils.getBitmapImage(isSelected ? "user_selected" : "user_normal");
            updateNav(!isSelected);
        }

        #endregion

        #region Canvas Mode
        private void Btn_CanvasMode_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// 主应用图库「无限画布」入口（与 CanvasMode 并列，Hide/Show 流程一致）。
        /// </summary>
        public void OpenCanvasWindow()
        {
            // The sidebar is closed first so no popup remains while the main window is hidden.
            // Closing the canvas window shows and activates the main window again.
            if (isParamPanelOpen)
            {
                openParamPanel(false);
            }

            AIDesktopTools.Windows.InfiniteCanvasWindow canvasWindow = new AIDesktopTools.Windows.InfiniteCanvasWindow();
            canvasWindow.Closed += (s, args) =>
            {
                this.Show();
                this.Activate();
            };

            canvasWindow.Show();
            this.Hide();
        }
        #endregion

        private void updateNav(bool isShowNav)
        {
            // Row 1 holds the nav tabs: 60 when shown, 0 when hidden.
            MainContent.RowDefinitions[1].Height = new GridLength(isShowNav ? 60 : 0);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Pause3DForWindowChange();
            PauseAgentForWindowChange();
            // DPI data is ensured before any popup placement that depends on it.
            tryInitDPIData();
            curWidth = e.NewSize.Width;
            curHeight = e.NewSize.Height;
            // isTriggerWindowSize is a one-shot flag: when set before a resize, lastHeight keeps
            // its old value, and it is cleared on every size change.
            if (!isTriggerWindowSize)
            {
                lastHeight = e.NewSize.Height;
            }

            isTriggerWindowSize = false;

            if (!IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel.IsOpen)
            {
                // A visible popup follows the window height and position.
                P_ParamPanel.Height = this.Height;
                doUpdateParamPanel();
            }

            // While the integrated sidebar is closed, user resizes become the new closed-width
            // baseline.
            if (IsIntegratedSidebarEnabled() && !isParamPanelOpen)
            {
                CaptureIntegratedSidebarCollapsedWindowWidth();
            }

            UpdateSidebarResizeHandleVisibility();
        }

        private void doUpdateParamPanel()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }

            // Same placement as WndProc, but from the current Left and Top instead of a proposed
            // rectangle. For example, scale 1, Left 800 and Top 100 give the popup a position of
            // (455, 106) and a height of Height − 11.5. dpiScaleData must already be set.
            double offset = 15;
            double offsetH = 11.5;
            P_ParamPanel.Height = this.Height - offsetH;
            Point mainWindowPosition = new Point(Left, Top);
            int newLeft = (int)(dpiScaleData.dpiX * (mainWindowPosition.X - IntegratedSidebarWidth + offset));
            int newTop = (int)(dpiScaleData.dpiY * (mainWindowPosition.Y + 6));
            P_ParamPanel.UpdateWindow(newLeft, newTop);
        }

        private void RealignParamPanel()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }

            if (!IsParamPanelActive())
            {
                SetParamPanelOpacity(1);
                return;
            }

            // Takes a new token, then hides the popup and parks it off screen until it is placed.
            int token = ++paramPanelRealignToken;
            SetParamPanelOpacity(0);
            MoveParamPanelOffscreen();

            // Placement runs at Loaded priority and again at ApplicationIdle, after pending work,
            // before the popup is made visible. A newer token or a closed panel only restores
            // opacity and stops.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (token != paramPanelRealignToken || !IsParamPanelActive())
                {
                    SetParamPanelOpacity(1);
                    return;
                }

                doUpdateParamPanel();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (token != paramPanelRealignToken || !IsParamPanelActive())
                    {
                        SetParamPanelOpacity(1);
                        return;
                    }

                    doUpdateParamPanel();
                    SetParamPanelOpacity(1);
                }), DispatcherPriority.ApplicationIdle);
            }), DispatcherPriority.Loaded);
        }

        private void SetParamPanelOpacity(double opacity)
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }

            // Opacity is applied to the popup's child element; a popup without a FrameworkElement
            // child is left unchanged.
            FrameworkElement pup = P_ParamPanel?.Child as FrameworkElement;
            if (pup != null)
            {
                pup.Opacity = opacity;
            }
        }

        private void MoveParamPanelOffscreen()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }

            // Offsets of −10000 keep the popup outside the visible area while it is invisible and
            // not yet positioned.
            P_ParamPanel.HorizontalOffset = -10000;
            P_ParamPanel.VerticalOffset = -10000;
        }

        private bool IsParamPanelActive()
        {
            // True only in popup mode with the flag set and the popup actually open.
            return !IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel != null && P_ParamPanel.IsOpen;
        }

        private void doUpdateExtendIcon()
        {
        }
        
        private void updateParamPanel()
        {
            // 集成侧栏模式：参数面板作为主窗口侧栏区域的一部分显示，仅作为子窗口的
            // Popup 不再参与位置同步，避免非置顶模式下的遮挡/重叠问题。
            if (IsIntegratedSidebarEnabled())
            {
                // In integrated mode the column is simply re-synced with the flag.
                B_MainContent.CornerRadius = new CornerRadius(10);
                SetIntegratedSidebarVisible(isParamPanelOpen);
                return;
            }

            B_MainContent.CornerRadius = new CornerRadius(0, 10, 10, 0);
            if (isParamPanelOpen)
            {
                B_MainContent.CornerRadius = new CornerRadius(0, 10, 10, 0);

                // The popup is moved only while it is actually open.
                if (P_ParamPanel.IsOpen)
                {
                    doUpdateParamPanel();
                }
            }
            else
            {
                B_MainContent.CornerRadius = new CornerRadius(10);
            }
        }

        private void TB_ColToggle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        public void moduleExitFullScreen()
        {
            // The rows return to fixed heights of 40 and 60 rather than saved values.
            // isEnterFullScreen is cleared before the state change.
            MainContent.RowDefinitions[0].Height = new GridLength(40);
            MainContent.RowDefinitions[1].Height = new GridLength(60);
            isEnterFullScreen = false;
            WindowState = WindowState.Normal;

            // Width and position come back only when a full-screen entry recorded them.
            if (preFullScreenWidth > 0)
            {
                Width = preFullScreenWidth;
                Left = preFullScreenLeft;
            }

            // Popup mode reopens through openParamPanel. Integrated mode only restores the column
            // and minimum width, because the saved width already included the sidebar.
            if (preFullScreenSidebarOpen && !IsIntegratedSidebarEnabled())
            {
                openParamPanel(true);
            }
            else if (preFullScreenSidebarOpen)
            {
                isParamPanelOpen = true;
                SetIntegratedSidebarVisible(true);
                UpdateWindowMinWidthForSidebar(true, false);
                UpdateSidebarToggleIcon();
            }
        }

        public void logout()
        {
            // Credentials are cleared and saved before the start window opens. isLogout is set
            // before Close so Window_Closing skips the CefSharp exit and stops the 3D module with
            // false.
            Config.get().UserBaseInfo.Token = "";
            Config.get().UserBaseInfo.Password = "";
            Config.save();
            MainStartWindow startWindow = new MainStartWindow();
            startWindow.Show();
            isLogout = true;
            Close();
        }

        private CustomPopupPlacement[] PopupPlacementCallback(System.Windows.Size popupSize, System.Windows.Size targetSize, Point offset)
        {
            // Places the popup entirely to the left of its target, top-aligned; a popup 360 wide
            // gets x = −360.
            double x = -popupSize.Width;
            Point popupPos = new Point(x, 0);

            return new CustomPopupPlacement[] {
                new CustomPopupPlacement(popupPos, PopupPrimaryAxis.Horizontal)
            };
        }

        private string EnsureAppUpdateInfo()
        {
            // Null, empty or whitespace-only config values become "", which chk_update treats as
            // "no update info".
            string updateInfo = Config.get().AppUpdateInfo;
            if (!string.IsNullOrWhiteSpace(updateInfo))
            {
                return updateInfo;
            }

            return "";
        }

        private static Version NormalizeVersion(string rawVersion)
        {
            if (string.IsNullOrWhiteSpace(rawVersion))
            {
                return null;
            }

            // Up to three dot-separated segments are read, using the leading digits of each.
            // Reading stops at the first segment with no leading digit, and missing parts become
            // 0. For example, "2.1.0-beta" gives 2.1.0, "1.5" gives 1.5.0, "1.x.3" gives 1.0.0 and
            // "v1.2" gives null.
            string[] segments = rawVersion.Split('.');
            if (segments.Length == 0)
            {
                return null;
            }

            int depth = Math.Min(segments.Length, 3);
            List<int> normalized = new List<int>(depth);
            for (int i = 0; i < depth; i++)
            {
                string token = segments[i];
                int index = 0;
                while (index < token.Length && char.IsDigit(token[index]))
                {
                    index++;
                }

                if (index == 0)
                {
                    break;
                }

                int value;
                // A digit run too large for int makes the whole version null rather than being
                // truncated.
                if (!int.TryParse(token.Substring(0, index), out value))
                {
                    return null;
                }

                normalized.Add(value);
            }

            if (normalized.Count == 0)
            {
                return null;
            }

            while (normalized.Count < 3)
            {
                normalized.Add(0);
            }

            try
            {
                // Components are always non-negative here. Any exception from Version is still
                // caught, and null is returned.
                return new Version(normalized[0], normalized[1], normalized[2]);
            }
            catch
            {
                return null;
            }
        }
    }
}
