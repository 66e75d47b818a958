/*
 * Drives a WPF render panel that binds to itself. It shows a captured input image and generated
 * results, keeps a before/after compare view, and has a hosted mode that collapses its own input
 * and action areas. It also runs image generation jobs. Captured image paths wait in submitQueue,
 * and a background thread takes one at a time while submitQueueWorking is false, calling
 * submitPreview on the UI dispatcher, which picks the generator from Config. For the SDWebUI model
 * a second background thread moves curSubmitQueueData through the txt2Img, get_progress and
 * query_txt2Img actions, then clears submitQueueWorking so the next path can be taken. doInit only
 * builds the two threads; the Ensure methods start them.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using TextBox = HandyControl.Controls.TextBox;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// WindowRender.xaml 的交互逻辑
    /// </summary>
    public partial class WindowRender : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        // 实现 INotifyPropertyChanged 接口
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Because the constructor sets DataContext to this control, XAML bindings refresh by the
        /// property name passed here, so a renamed property must also have its string literal
        /// updated at every call site.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        // 事件：预览图变化通知
        public event System.Action<string> PreviewImagePathChanged;

        public event Action<string> HostedResultImageChanged;
        public event Action<bool> HostedRunStatusChanged;
        public event Action HostedInputClearRequested;

        // 通知预览图变化的方法
        private void NotifyPreviewImagePathChanged()
        {
            // Listeners only receive a path that is non-empty and exists on disk at the time of
            // the call; an unchanged path is raised again each time this runs.
            if (!string.IsNullOrEmpty(previewImgPath) && File.Exists(previewImgPath))
            {
                PreviewImagePathChanged?.Invoke(previewImgPath);
            }
        }
        private const string DefaultZImagePrompt = "Miniature hyperrealistic HongKong planet, landmarks wrap the sphere. 3D white \"HongKong\" text on central park with shadows. Top-down view, golden-hour light, soft clouds, emerald greenery. Swirling sky backdrop. Vibrant greens, warm tones. Photorealistic.";
        private const string DefaultBananaProPrompt = "Ultra-realistic 3D render of a cute, miniature [BRAND NAME] storefront building. Designed using the brand's signature style and color palette. Features a clean, modern exterior with large glass windows and a glowing 3D [DesignToolbox] logo sign on the front. Includes subtle branded props inside the store. Background matches the brand's identity — clean, relevant, and atmospheric. Slight isometric angle, warm lighting, soft shadows, and centered composition.";

        /// <summary>
        /// Null becomes empty and outer whitespace is trimmed, then the text is compared ordinally
        /// and exactly with the two built-in prompts. A built-in prompt with a trailing newline
        /// still counts, but any change in case or inner spacing returns false.
        /// </summary>
        public static bool IsBuiltInTextToImagePrompt(string prompt)
        {
            string normalizedPrompt = prompt?.Trim() ?? string.Empty;
            return normalizedPrompt.Equals(DefaultZImagePrompt, StringComparison.Ordinal) ||
                   normalizedPrompt.Equals(DefaultBananaProPrompt, StringComparison.Ordinal);
        }
        /// <summary>
        /// When this is false, the next submitTimer tick stops the timer instead of refreshing the
        /// capture.
        /// </summary>
        public bool auto_render = false; //是否自动渲染
        public bool isParamOpened = false;
        private bool isPreviewFullScreen = false;
        private bool isOnlyPreview = false;
        /// <summary>
        /// The worker loops run while their exit flag is false; each Ensure method resets its flag
        /// to false before checking the thread.
        /// </summary>
        private bool isSubmitWorkerExit = false;
        private bool isSDWebUIQueryWorkerExit = false;
        private bool isShowRunModeMenu = false;
        private bool isPreconfigEventCalled = false;
        private bool isSelectedCloudService = false;
        private bool isCloudLayoutActive = false;
        private bool isShowCapWindowPreview = false;
        private bool isCompareMode = false;
        private int comparePresentationRefreshVersion = 0;
        private bool comparePresentationRefreshPending = false;
        private bool show_runmode_context = true;

        public System.Windows.Controls.UserControl LastCCModule = null;
        private string preConfigFile = "";

        public string previewImgPath = "";
        public string defaultPosPrompt = "";
        public string defaultNegPrompt = "";
        private int preConfigIndex = 0;
        private Thread submitWorkerThread;
        private Thread sdWebUIQueryWorkerThread;
        private PreviewSingleWindow previewSingleWindow;
        public BitmapSource croppedBitmap;

        /// <summary>
        /// Shared between the UI thread and the SDWebUI query thread; its model and action strings
        /// choose which request the query loop sends next.
        /// </summary>
        private SubmitQueueData curSubmitQueueData = new SubmitQueueData();
        /// <summary>
        /// Serialises the Ensure methods so two callers cannot each create and start a new worker
        /// thread.
        /// </summary>
        private readonly object workerLock = new object();

        private DispatcherTimer progressTimer;
        private DateTime taskStartTime;
        private const int GLOBAL_TIMEOUT_SECONDS = 300;
        private DispatcherTimer sdWebUITimer;
        private DispatcherTimer previewDoubleTimer;
        private DispatcherTimer submitTimer;
        private System.Windows.Controls.UserControl currentComponent;
        private bool hasCropImage;
        private WR_MainPanel hostedWindowCaptureParameterPanel;
        private const string DefaultSkillRenderEngine = "interior_pro";
        private string pendingSkillRenderEngine = DefaultSkillRenderEngine;
        private bool hasPendingSkillRenderEngine;
        private const string DefaultSkillCollageRenderType = "StructFirst";
        private string pendingSkillCollageRenderType = DefaultSkillCollageRenderType;
        private bool hasPendingSkillCollageRenderType;
        private bool isColWindowOpen;
        private bool lastIsColWindowOpen;
        private WR_RenderHistory renderHistoryPanel;
        private FunctionListSidebar renderFuncSidebar;
        private System.Windows.Controls.Grid renderLeftRoot;
        private System.Windows.Controls.ContentControl renderPanelHost;
        private System.Windows.Controls.Grid renderDetailView;
        private System.Windows.Controls.TextBlock renderDetailTitle;
        public string curSelectedCloudService = "WR_CloudService";
        private Dictionary<string, System.Windows.Controls.UserControl> components = new Dictionary<string, System.Windows.Controls.UserControl>();
        private Dictionary<string, System.Windows.Controls.UserControl> components_cc = new Dictionary<string, System.Windows.Controls.UserControl>();

        public MainWindow mainWindow;
        public SDWebUIAPI sdWebUIAPI;
        private SDWebUIAPIData curRunningSDWebUIData;
        public SD3API sd3API;
        public SDWebUIServer sdWebUIServer;
        private ComfyUILocalAPI comfyUILocalAPI;
        private bool isLocalComfyUIGenerating;
        private WinLocalWindowRenderAPI winLocalWindowRenderAPI;
        private bool isCloudWindowRenderGenerating;
        private int SDWebUITxt2Img_CurDataId;
        private string curGenModel;
        private string cropImageFile = "";
        private string renderFileName = "";
        /// <summary>
        /// Paths waiting for generation. The submit worker takes one only while submitQueueWorking
        /// is false, so at most one taken path is being generated at a time.
        /// </summary>
        private Queue<string> submitQueue = new Queue<string>();
        private DispatcherTimer submitQueueTimer;
        private bool submitQueueWorking;

        private bool isShowModelSelectorMenu;
        private bool isMouseInModelSelectorMenu;
        private DispatcherTimer modelSelectorAutoHideTimer;
        private Text2ImageAPI text2ImageAPI;
        private const string ModelTypeWan = "wan";
        private string selectedModelType = ModelTypeWan;
        private int text2ImageRunVersion;
        private FunctionListSidebar renderText2ImagePorts;
        private int bananaProQueryCount;
        private const int BANANA_PRO_MAX_QUERY = 120;
        private DispatcherTimer bananaProQueryTimer;
        private string bananaProCurrentTaskId;
        private bool bananaProQueryCompleted;
        private int bananaProRunVersion;
        private int cloudWRQueryCount;
        private const int CLOUD_WR_MAX_QUERY = 120;
        private DispatcherTimer cloudWRQueryTimer;
        private string cloudWRCurrentTaskId;
        private bool cloudWRQueryCompleted;
        private int cloudWRCost = 5;

        /// <summary>
        /// Starts as the theme's boot_bg bitmap until updateCropPreviewWindow supplies the first
        /// capture.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource cropImagePreview { get; set; } = ThemeUtils.getBitmapImage("boot_bg");
        /// <summary>
        /// Incremented in doInit just before OnComponentChanged runs.
        /// </summary>
        int component_init_idx = 0;
        public System.Windows.Controls.UserControl CurrentComponent
        {
            get
            {
                return currentComponent;
            }
            set
            {
                // Raises the change only when a different component is assigned, so setting the
                // same instance again triggers no rebinding.
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged("CurrentComponent");
                }
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<PreConfigData> PreConfigItems
        {
            get { return preConfigItems; }
            // Unlike the other setters, this raises the change even when the same collection is
            // assigned again.
            set
            {
                preConfigItems = value;
                OnPropertyChanged("PreConfigItems");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<PreConfigData> preConfigItems = new System.Collections.ObjectModel.ObservableCollection<PreConfigData>();
        public BitmapSource CropImagePreview
        {
            get { return cropImagePreview; }
            set
            {
                cropImagePreview = value;
                OnPropertyChanged("CropImagePreview");
            }
        }

        // 实例化 AI 对象的属性
        public WR_MainPanel C_WR_MainPanel { get; set; }
        public WR_APISD3 C_WR_APISD3 { get; set; }
        public WR_Windows C_WR_Windows { get; set; }
        public WR_CloudService C_WR_CloudService { get; set; }
        public WR_CloudService_Arch C_WR_CloudService_Arch { get; set; }
        public WR_AILocalRender_Selector C_WR_AILocalRender_Selector { get; set; }
        public BootSDWebUI C_BootSDWebUI { get; set; }

        private double previewWidth { get; set; }
        public double PreviewWidth
        {
            get { return previewWidth; }
            set
            {
                if (previewWidth != value)
                {
                    previewWidth = value;
                    OnPropertyChanged("PreviewWidth");
                }
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<string> cloudGenImages { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> CloudGenImages
        {
            get { return cloudGenImages; }
            set {
                if (cloudGenImages != value)
                {
                    cloudGenImages = value;
                    OnPropertyChanged("CloudGenImages");
                }
            }
        }
        /// <summary>
        /// Every add, remove or reset of the generated-image list re-evaluates which preview
        /// element is shown.
        /// </summary>
        private void CloudGenImages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateCloudCarouselState();
        }

        /// <summary>
        /// Returns early while the named elements are not yet created, or when the cloud layout is
        /// not active. With an empty list it stops and collapses the carousel, shows the single
        /// preview area and falls back to the default image. With images present the carousel is
        /// also collapsed, and the newest entry, the last one, replaces the preview only if it is
        /// empty or still the placeholder. For example, ["a.png", "b.png"] over the placeholder
        /// shows b.png, but leaves an image the user already has on screen in place.
        /// </summary>
        private void UpdateCloudCarouselState()
        {
            if (C_CloudImages == null || B_ImgPreviewArea == null) return;
            if (!isCloudLayoutActive) return;

            int count = CloudGenImages?.Count ?? 0;
            if (count <= 0)
            {
                C_CloudImages.AutoRun = false;
                if (C_CloudImages.Visibility == Visibility.Visible)
                {
                    C_CloudImages.Visibility = Visibility.Collapsed;
                    B_ImgPreviewArea.Visibility = Visibility.Visible;
                }
                TrySetDefaultPreviewImage();
                return;
            }

            C_CloudImages.AutoRun = false;
            C_CloudImages.Visibility = Visibility.Collapsed;
            B_ImgPreviewArea.Visibility = Visibility.Visible;
            string newestImage = CloudGenImages.LastOrDefault();
            if (!string.IsNullOrEmpty(newestImage) && Img_CapImgPreview != null)
            {
                if (Img_CapImgPreview.Source == null || Img_CapImgPreview.Source == defaultPlaceholderImage)
                {
                    SetPreviewImageFromPath(newestImage);
                }
            }
        }

        // 对比视图属性
        private ImageSource compareBeforeImage = null;
        /// <summary>
        /// Besides raising the change, the compare setters push their value straight into the two
        /// Image controls through SyncCompareImageSources.
        /// </summary>
        private ImageSource compareAfterImage = null;
        private ImageSource defaultPlaceholderImage = null;
        public ImageSource CompareBeforeImage
        {
            get { return compareBeforeImage; }
            set
            {
                if (compareBeforeImage != value)
                {
                    compareBeforeImage = value;
                    SyncCompareImageSources();
                    OnPropertyChanged("CompareBeforeImage");
                }
            }
        }
        public ImageSource CompareAfterImage
        {
            get { return compareAfterImage; }
            set
            {
                if (compareAfterImage != value)
                {
                    compareAfterImage = value;
                    SyncCompareImageSources();
                    OnPropertyChanged("CompareAfterImage");
                }
            }
        }

        /// <summary>
        /// Each control is null-checked because the setters may run before InitializeComponent has
        /// created the named elements.
        /// </summary>
        private void SyncCompareImageSources()
        {
            if (Img_CompareBefore != null)
            {
                Img_CompareBefore.Source = compareBeforeImage;
            }
            if (Img_CompareAfter != null)
            {
                Img_CompareAfter.Source = compareAfterImage;
            }
        }

        private bool isHostedInSkills = false;
        private bool isHostedGenerationRunning = false;
        private bool useHostedLegacyChrome = false;
        private bool isRestoringHostedFace = false;
        private bool hostedShowInput = true;
        private string hostedResultPath = "";

        /// <summary>
        /// Visibilities saved when hosted mode collapses the two action panels, and restored when
        /// hosted mode ends; the defaults apply if hosted mode is left without having saved
        /// anything.
        /// </summary>
        private Visibility nonHostedOpPanelVisibility = Visibility.Collapsed;
        private Visibility nonHostedAIOpPanelVisibility = Visibility.Visible;
        private bool isShowingWindowCapture = false;
        /// <summary>
        /// Derived visibility properties are raised only on a real change, but
        /// UpdateHostedChromeVisibility runs on every assignment, so assigning the same value
        /// re-applies the layout.
        /// </summary>
        public bool IsHostedInSkills
        {
            get { return isHostedInSkills; }
            set
            {
                if (isHostedInSkills != value)
                {
                    isHostedInSkills = value;
                    OnPropertyChanged("HostedGenerationOverlayVisibility");
                    OnPropertyChanged("HostedInputDeleteVisibility");
                }
                UpdateHostedChromeVisibility();
            }
        }
        public bool IsHostedGenerationRunning
        {
            get { return isHostedGenerationRunning; }
        }
        public Visibility HostedGenerationOverlayVisibility
        {
            get
            {
                // The overlay needs all of these: hosted mode, a running generation, and a current
                // component that is one of the two cloud service panels.
                if (!IsHostedInSkills || !isHostedGenerationRunning)
                {
                    return Visibility.Collapsed;
                }
                if (!(CurrentComponent is WR_CloudService) && !(CurrentComponent is WR_CloudService_Arch))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility HostedInputDeleteVisibility
        {
            get
            {
                // The file is checked on disk on every read, so a deleted input file hides the
                // button at the next binding refresh even if cropImageFile still holds its path.
                if (!IsHostedInSkills || !hostedShowInput || isHostedGenerationRunning)
                {
                    return Visibility.Collapsed;
                }
                if (string.IsNullOrEmpty(cropImageFile) || !File.Exists(cropImageFile))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public bool UseHostedLegacyChrome
        {
            get { return useHostedLegacyChrome; }
            set
            {
                // In hosted mode this keeps the 50-pixel action row instead of collapsing it to
                // zero height.
                if (useHostedLegacyChrome != value)
                {
                    useHostedLegacyChrome = value;
                    UpdateHostedChromeVisibility();
                }
            }
        }

        private void UpdateHostedChromeVisibility()
        {
            // Returns early if any of these four elements is missing. G_AIOpPanel is used below
            // without its own check.
            if (RD_InputArea == null || RD_OpArea == null || G_InputArea == null || G_SDWebUIOpPanel == null) return;

            // Row heights: not hosted gives input 200 and action row 50; hosted gives input 0 and
            // action row 0, or 50 when legacy chrome is on.
            RD_InputArea.Height = isHostedInSkills ? new GridLength(0) : new GridLength(200);
            RD_OpArea.Height = (isHostedInSkills && !useHostedLegacyChrome) ? new GridLength(0) : new GridLength(50);
            G_InputArea.Visibility = isHostedInSkills ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ApplyHostedPreviewActionVisibility(isHostedInSkills);
            if (isHostedInSkills)
            {
                // A panel's visibility is saved only when it is not already collapsed, so
                // collapsing twice keeps the earlier real value instead of storing Collapsed.
                if (G_AIOpPanel.Visibility != System.Windows.Visibility.Collapsed)
                {
                    nonHostedAIOpPanelVisibility = G_AIOpPanel.Visibility;
                }
                G_AIOpPanel.Visibility = System.Windows.Visibility.Collapsed;

                if (G_SDWebUIOpPanel.Visibility != System.Windows.Visibility.Collapsed)
                {
                    nonHostedOpPanelVisibility = G_SDWebUIOpPanel.Visibility;
                }
                G_SDWebUIOpPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                G_AIOpPanel.Visibility = nonHostedAIOpPanelVisibility;
                G_SDWebUIOpPanel.Visibility = nonHostedOpPanelVisibility;
            }
        }

        /// <summary>
        /// Maps each preview action button to the visibility it had before hosted mode hid it.
        /// </summary>
        private readonly Dictionary<FrameworkElement, Visibility> hostedSuppressedPreviewActionVisibility = new Dictionary<FrameworkElement, Visibility>();

        private void ApplyHostedPreviewActionVisibility(bool suppress)
        {
            if (!suppress)
            {
                // Iterates over a copy and clears afterwards, so each button gets back its saved
                // visibility exactly once.
                foreach (var pair in hostedSuppressedPreviewActionVisibility.ToList())
                {
                    pair.Key.Visibility = pair.Value;
                }
                hostedSuppressedPreviewActionVisibility.Clear();
                return;
            }

            CollapseHostedPreviewAction(B_CopyImg);
            CollapseHostedPreviewAction(B_DownloadImg);
            CollapseHostedPreviewAction(B_FullScreen);
            CollapseHostedPreviewAction(B_ShowPreview);
        }

        private void CollapseHostedPreviewAction(FrameworkElement element)
        {
            if (element == null) return;
            // Only the first suppression records the original value; repeated calls in hosted mode
            // do not overwrite it with Collapsed.
            if (!hostedSuppressedPreviewActionVisibility.ContainsKey(element))
            {
                hostedSuppressedPreviewActionVisibility[element] = element.Visibility;
            }
            element.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void updateModelSelectorLanguage()
        {
            // Only the exact code "en-US" gets the English prefix; every other language code gets
            // the Chinese one.
            string txt2imgText = LanguageManager.CurrentLanguage == "en-US" ? "Text2Image:" : "文生图:";
            if (RB_Model_Banana != null)
            {
                RB_Model_Banana.Content = txt2imgText + " nano banana1.0";
            }
            if (RB_Model_Zimage != null)
            {
                RB_Model_Zimage.Content = txt2imgText + " Z-image-turbo";
            }
            if (RB_Model_Wan != null)
            {
                RB_Model_Wan.Content = txt2imgText + " Wan-image";
            }
            if (RB_Model_BananaPro != null)
            {
                RB_Model_BananaPro.Content = txt2imgText + " Banana Pro";
            }
        }

        public WindowRender()
        {
            // InitializeComponent must run first, because every later step here touches named XAML
            // elements.
            this.InitializeComponent();
            P_ModelSelectorMenu.CustomPopupPlacementCallback = ModelSelectorPopupPlacement;
            this.DataContext = this;
            updateModelSelectorLanguage(); //更新模型语言选择
            updateText2ImageBtnTips(); //更新按钮提示
            updateCloudGenBtnTips(GetGenerateButtonText(2)); //更新按钮提示
            ApplyText2ImageLayoutIfNeeded();
            UpdateHostedChromeVisibility();
            // The handler is attached to the collection that exists at construction; the
            // CloudGenImages setter does not attach it to a replacement collection.
            CloudGenImages.CollectionChanged += CloudGenImages_CollectionChanged;
            this.IsVisibleChanged += WindowRender_IsVisibleChanged;
        }
        bool isFirstInit = true;
        /// <summary>
        /// mainWindow is updated on every call, but the rest runs only once. Only the "SDWebUI"
        /// model loads WR_MainPanel and creates the API here. Both worker threads are created but
        /// not started.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            if (isFirstInit == false) return; //只初始化一次
            curGenModel = AIDesktopTools.Utils.Config.get().GenModel;

            if (curGenModel.Equals("SDWebUI") == true)
            {
                sdWebUIServer = mainWindow.sdWebUIServer;
                this.loadComponent(typeof(WR_MainPanel).Name);
                sdWebUIAPI = new SDWebUIAPI(mainWindow);
            }
            component_init_idx++;
            OnComponentChanged();

            submitWorkerThread = CreateSubmitWorkerThread();
            sdWebUIQueryWorkerThread = CreateSDWebUIQueryWorkerThread();
            isFirstInit = false;
            updatePreConfigs();
        }
        /// <summary>
        /// Loops until isSubmitWorkerExit is set. When paths are waiting and nothing is running, it
        /// marks the queue as busy, takes one path and runs submitPreview synchronously on the UI
        /// dispatcher. The flag is cleared again by submitPreview on failure or by the SDWebUI
        /// query loop on completion. It polls every 500 ms when the queue is empty and every 100 ms
        /// otherwise. Exceptions are written to Trace and the loop keeps running.
        /// </summary>
        private Thread CreateSubmitWorkerThread()
        {
            return new Thread(() =>
            {
                while (!isSubmitWorkerExit)
                {
                    try
                    {
                        if (submitQueue.Count > 0 && submitQueueWorking == false)
                        {
                            submitQueueWorking = true;
                            var imgfile = submitQueue.Dequeue();
                            Application.Current.Dispatcher.Invoke(() => submitPreview(imgfile));
                        }
                        System.Threading.Thread.Sleep(submitQueue.Count == 0 ? 500 : 100);
                        System.Diagnostics.Trace.WriteLine("队列....");
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e.Message);
                    }
                }
            })
            {
                IsBackground = true
            };
        }
        int progress = 0;
        int progress_max = 100;
        public int sim_progress_step = 0;
        public int sim_progress_step_cur = 0;
        public int sim_progress_action = 1;
        public double sim_progress_sim_cur = 0;
        public double curProgress = 0;
        /// <summary>
        /// Polls curSubmitQueueData only while its model is SDWebUI. isReqReturn allows a single
        /// outstanding request: it is set false before each call and true in the callback. A
        /// callback that never runs therefore stops all further requests. lastProgress lives inside
        /// the thread, so it persists across iterations.
        /// </summary>
        private Thread CreateSDWebUIQueryWorkerThread()
        {
            return new Thread(() =>
            {
                float lastProgress = 0.0f;
                bool isReqReturn = true;
                while (!isSDWebUIQueryWorkerExit)
                {
                    try
                    {
                        if (curSubmitQueueData.IsModel("SDWebUI"))
                        {
                            if (isReqReturn == true && !curSubmitQueueData.IsIdle())
                            {
                                if (curSubmitQueueData.IsAction("txt2Img"))
                                {
                                    isReqReturn = false;
                                    // 这些请求是阻塞的，要确保完成后再发送下一个请求
                                    sdWebUIAPI.txt2Img(curSubmitQueueData.GetData<SDWebUIAPIData>(), (data) =>
                                    {
                                        // After the first txt2Img returns, the loop switches to
                                        // polling progress and shows whatever image the response
                                        // carries.
                                        curSubmitQueueData.SetAction("get_progress");

                                        var msgdata = data.getModelMsgData();
                                        // 这里是否有变化则影响是否刷新整个预览控件，取决是否要刷新预览图片路径
                                        handleShowImage(msgdata);
                                        isReqReturn = true;
                                    });
                                }
                                else if (curSubmitQueueData.IsAction("get_progress"))
                                {
                                    isReqReturn = false;
                                    sdWebUIAPI.get_progress((d) =>
                                    {
                                        // 如果请求出错了则返回
                                        if (d.IsError())
                                        {
                                            isReqReturn = true;
                                            return;
                                        }
                                        JSONParser jsonparser = new JSONParser(d.data);
                                        float cur_progress = jsonparser.GetFloat("progress");
                                        // A reading lower than the previous one is taken as
                                        // finished. For example, 0.8 followed by 0.0 becomes 1.0,
                                        // which shows "100%" and moves on to query_txt2Img.
                                        if(cur_progress<lastProgress)
                                        {
                                          cur_progress = 1.0f;
                                        }
                                        lastProgress = cur_progress;
                                        // Formats the fraction as a whole percentage, so 0.456
                                        // becomes "46%".
                                        string progress_str = (cur_progress * 100.0).ToString("0") + "%";
                                        if (cur_progress >= 1.0f || cur_progress == 1.0f)
                                        {
                                            curSubmitQueueData.SetAction("query_txt2Img");
                                        }
                                        SetStatus(progress_str, cur_progress * 100.0f);
                                        isReqReturn = true;
                                    }, curSubmitQueueData.GetCurDataId().ToString());
                                }
                                else if (curSubmitQueueData.IsAction("query_txt2Img"))
                                {
                                    isReqReturn = false;
                                    SDWebUIAPIData sddata = curSubmitQueueData.GetData<AIDesktopTools.DataItems.SDWebUIAPIData>();
                                    sddata.data_id = curSubmitQueueData.GetCurDataId();
                                    sdWebUIAPI.query_txt2Img(sddata.data_id, (sddata2) =>
                                    {
                                        // Only the reply "ready" triggers the final txt2Img call;
                                        // any other reply keeps the action unchanged, so the check
                                        // repeats on a later loop.
                                        if (sddata2.data.Equals("ready"))
                                        {
                                            sdWebUIAPI.txt2Img(sddata, (sddata3) =>
                                            {
                                                if (sddata.IsError())
                                                {
                                                    isReqReturn = true;
                                                    return;
                                                }
                                                var msgdata = sddata3.getModelMsgData();
                                                // 这里是否有变化则影响是否刷新整个预览控件，取决是否要刷新预览图片路径
                                                handleShowImage(msgdata, true);
                                                // Clearing these lets the submit worker take the
                                                // next queued path and restarts progress tracking
                                                // from zero; ResetAction makes the data idle again.
                                                submitQueueWorking = false;
                                                lastProgress = 0.0f;
                                                cropImageFile = null;
                                                curSubmitQueueData.ResetAction();
                                                isReqReturn = true;
                                            });

                                            return;
                                        }
                                        isReqReturn = true;

                                    });
                                }

                            }
                        }
                        // Sleeps 1 s while idle and 500 ms while a job is in progress.
                        System.Threading.Thread.Sleep(curSubmitQueueData.IsIdle() ? 1000 : 500);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e.Message ?? "");
                    }
                }
            })
            {
                IsBackground = true
            };
        }
        private void EnsureSubmitWorkerThread()
        {
            lock (workerLock)
            {
                isSubmitWorkerExit = false;
                // A stopped Thread cannot be restarted, so a new one is created. Start is called
                // only on an unstarted thread, which means repeated calls start at most one
                // thread.
                if (submitWorkerThread == null || submitWorkerThread.ThreadState.HasFlag(System.Threading.ThreadState.Stopped))
                {
                    submitWorkerThread = CreateSubmitWorkerThread();
                }
                if (!submitWorkerThread.IsAlive && submitWorkerThread.ThreadState.HasFlag(System.Threading.ThreadState.Unstarted))
                {
                    submitWorkerThread.Start();
                }
            }
        }

        private void EnsureSDWebUIQueryWorkerThread()
        {
            lock (workerLock)
            {
                isSDWebUIQueryWorkerExit = false;
                // Follows the same recreate-then-start rule as the submit worker, under the same
                // lock.
                if (sdWebUIQueryWorkerThread == null || sdWebUIQueryWorkerThread.ThreadState.HasFlag(System.Threading.ThreadState.Stopped))
                {
                    sdWebUIQueryWorkerThread = CreateSDWebUIQueryWorkerThread();
                }
                if (!sdWebUIQueryWorkerThread.IsAlive && sdWebUIQueryWorkerThread.ThreadState.HasFlag(System.Threading.ThreadState.Unstarted))
                {
                    sdWebUIQueryWorkerThread.Start();
                }
            }
        }
        /// <summary>
        /// 更新截图图像
        /// </summary>
        /// <param name="bitmapImage"></param>
        public void updateCropPreviewWindow(BitmapSource bitmapImage)
        {
            // A null capture leaves the preview, the compare view and hasCropImage unchanged.
            if (bitmapImage == null)
            {
                return;
            }
            // Only the first capture opens the capture preview window automatically, and only if
            // it is not already showing; hasCropImage is set below so later captures do not reopen
            // it.
            if (!hasCropImage && !isShowCapWindowPreview)
            {
                toggleCapPreviewWindow(true, true); //自动打开半透菜单
            }
            CropImagePreview = bitmapImage;
            hasCropImage = true; //存储是已经预览过
            if (isShowCapWindowPreview)
            {
                B_CapWindowPreview.Visibility = Visibility.Visible;
            }
            // Each capture also becomes the "before" side of the compare view.
            SetCompareBeforeImage(bitmapImage);
        }
        /// <summary>
        /// 同时开始submitTimer
        /// </summary>
        public void startSubmitTimer()
        {
            // The queue worker must be running, or queued paths would never reach submitPreview.
            EnsureSubmitWorkerThread();
            // The timer is created once with a 2-second interval, so repeated calls reuse it and
            // never add a second tick handler.
            if (submitTimer == null)
            {
                submitTimer = new DispatcherTimer();
                submitTimer.Interval = TimeSpan.FromSeconds(2);
                submitTimer.Tick += (object ss, EventArgs ee) => {
                    if (auto_render == false)
                    {
                        submitTimer.Stop();
                        return;
                    }
                    //每次刷新都保存截图文件，保证spri命令行使用的截图是最新的
                    if (mainWindow.isParamPanelOpen)
                    {
                        updateCapImgPewview(Img_CapImgPreview);
                    }
                    else
                    {
                        updateCapImgPewview(croppedBitmap);
                    }
                };
            }
            // Starts the timer only if it is stopped; a running timer is left as is.
            if (submitTimer.IsEnabled == false)
            {
                submitTimer.Start();
            }
        }
        public bool IsSubmitQueueWorking()
        {
            return submitQueueWorking;
        }

        /// <summary>
        /// 调用指定的图片进行预览生成
        /// </summary>
        /// <param name="imgFile"></param>
        public void submitPreview(string imgFile = "")
        {
            // Ensures the worker exists even when this is called directly rather than from the
            // queue.
            EnsureSubmitWorkerThread();
            if (previewSingleWindow != null)
            {
                if (previewSingleWindow.IsVisible)
                {
                    previewSingleWindow.updateDoGenIcon(true);
                }
            }
            PB_Status.Progress = 0;
            string model = AIDesktopTools.Utils.Config.get().GenModel;
            // The configured model is stored before replaceGenModelIfEnable can change the local
            // copy through ref, so curGenModel keeps the configured value.
            curGenModel = model; // 保存实际使用的模型，用于生成后恢复比对视图
            //根据功能控制是否实时隐藏
            this.replaceGenModelIfEnable(ref model);
            bool result = false;
            // Only "SDWebUI" and "API-SD3" run; any other name shows a localized error and leaves
            // result false.
            if (model.Equals("SDWebUI"))
            {
                result = RunSDWebUI();
            }
            else if (model.Equals("API-SD3"))
            {
                result = RunSD3API();
            }
            else
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? string.Format("Model {0} not supported yet", model) : string.Format("暂不支持{0}模型", model), this);
            }
            // On failure the busy flag is cleared so the worker can take the next path; on success
            // it stays set until the generation finishes.
            if (result == false)
            {
                submitQueueWorking = false;
            }
        }
    }
}
