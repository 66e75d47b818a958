/*
 * Drives the history panel: it lists local or cloud images, pages cloud video and 3D-model
 * history, and shows a chosen entry in a large preview that holds either an image or an inline
 * MediaElement video. doInit puts the left category sidebar into the main window and, on its first
 * call, creates the cache folder, the ServerAPI client and the drag timer, then starts the first
 * cloud image load. The image and video tabs share the displayed ImageItems collection, so
 * switching tabs snapshots it into a per-mode cache and rebuilds it later. Each cloud list keeps a
 * generation counter, the user token it was loaded for and a load time. Callbacks drop their
 * results once the generation or user has changed, and a cache younger than two minutes is reused
 * instead of reloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics; 
using System.IO;
using System.Linq;
using System.Net.Http; 
using System.Security.Cryptography; 
using System.Text;
using System.Threading; 
using System.Threading.Tasks; 
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq; 

namespace AIDesktopTools.Modules
{
  public partial class SaveImages : UserControl, INotifyPropertyChanged
  {
    /// <summary>
    /// Groups ImageItems into rows of HistoryItemsPerRow for the virtualized LB_HistoryRows list.
    /// The constructor creates it before InitializeComponent, and it is given the item collection
    /// only when the virtualization flag is on.
    /// </summary>
    private readonly HistoryRowCollection<ImageItem> historyRowCollection;

    // 综合历史面板：左侧切换列表由 FunctionListSidebar 提供
    private Grid historyLeftRoot;
    /// <summary>
    /// Lower, star-sized row of historyLeftRoot. ShowHistoryCategory swaps its content between the
    /// 3D generation history and the shared image/video sidebar.
    /// </summary>
    private ContentControl historyLeftHost;
    private FunctionListSidebar historyFuncList;
    private TDM_GenHistory tdmGenHistory;
    /// <summary>
    /// Set by doInit. Uses elsewhere go through ?. so a call that arrives before doInit does
    /// nothing instead of throwing.
    /// </summary>
    private MainWindow mainWindow;

    /// <summary>
    /// Created lazily by doInit or ShowHistoryCategory, whichever runs first, and given this
    /// control once through its own doInit.
    /// </summary>
    private SI_HistorySidebar historySidebar;

    #region Private Members

    private bool isDragging = false;
    /// <summary>
    /// Created in the first doInit. A press has to be held for 300 ms before createFileDrag runs;
    /// the mouse-up handler stops it sooner.
    /// </summary>
    private DispatcherTimer dragTimer; // 防止误触拖拽逻辑
    /// <summary>
    /// The Image element whose Source createFileDrag exports. Pressing a thumbnail sets it, and
    /// arrow-key navigation in the preview sets it to Img_LargePreview.
    /// </summary>
    private Image curSelectedImage; // 当前选中的图片
    /// <summary>
    /// The selected or previewed item. Drag export, open-folder, full-screen view, the external
    /// video player and IsCloudVideoOpenCurrent (through ReferenceEquals) all read it.
    /// </summary>
    private ImageItem imageItem;
    private bool isLargePreview = false; // 当前是否在大图预览状态
    /// <summary>
    /// The last cloud image page requested. It is incremented before each request and reset to 0 on
    /// a clearing load, so the first request asks for page 1.
    /// </summary>
    private int cloudPageNo = 0; // 云端历史记录页码

    /// <summary>
    /// Set when LoadCloudHistory sends a request and cleared in its response callback. While set,
    /// scroll-triggered loads and RefreshCloudHistoryIfExpired do nothing.
    /// </summary>
    private bool isSyncing = false; // 防止重复加载

    /// <summary>
    /// Folder named cloud_cache under SaveImgPath. It holds image thumbnails, downloaded originals
    /// and a video subfolder.
    /// </summary>
    private string cloudCachePath; // 云端缩略图缓存目录

    private ServerAPI serverAPI; // 添加ServerAPI实例

    /// <summary>
    /// Also converts between row offsets and item indices when a scroll position is saved or
    /// restored.
    /// </summary>
    private const int HistoryItemsPerRow = 3;
    /// <summary>
    /// Part of every cached thumbnail file name. Changing it makes every existing cached thumbnail
    /// miss and be downloaded again.
    /// </summary>
    private const string ThumbnailVersion = "v2";
    /// <summary>
    /// A page that returns fewer raw records than this marks the end of a list. One fifth of it (6)
    /// is the video count below which more pages are fetched to fill the tab.
    /// </summary>
    private const int CloudHistoryPageSize = 30;
    /// <summary>
    /// Cloud lists loaded less than this long ago for the same user are reused without a request.
    /// </summary>
    private static readonly TimeSpan CloudHistoryCacheLifetime = TimeSpan.FromMinutes(2);

    private bool isFirstInit = true;
    /// <summary>
    /// SelectedIdx of the current item. triggerKeyDown moves it with the arrow keys and wraps it
    /// within 0 to Count-1.
    /// </summary>
    private int cur_selected_idx = -1;
    private int last_selected_idx = -1;
    private Dictionary<int, int> dbClickMap = new Dictionary<int, int>();

    /// <summary>
    /// The enum default is Image, so a read before doInit sets it still sees Image.
    /// </summary>
    private ViewMode currentMode;

    // 云端图片历史
    private bool hasMoreCloudData = true;
    private bool cloudDataLoaded;
    private string cloudHistoryUserToken;
    /// <summary>
    /// Incremented whenever the image list is cleared or the user is logged out. A request keeps
    /// the value it started with, and each of its callbacks stops as soon as the live value
    /// differs. Reads use Interlocked.CompareExchange with equal arguments as an atomic read.
    /// </summary>
    private int cloudHistoryGeneration;
    private DateTime cloudHistoryLoadedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Lets only one ProcessCloudItemsAsync batch run at a time, so the items of consecutive pages
    /// are appended in page order.
    /// </summary>
    private readonly SemaphoreSlim cloudProcessSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Snapshot of the image tab's list. It is replaced when leaving the Image tab and restored by
    /// TryRestoreCloudItemsFromCache; initLocalImageItems also fills it with local files.
    /// </summary>
    private List<ImageItem> cachedCloudItems = new List<ImageItem>();

    // 云端视频历史
    private int cloudVideoPageNo;
    private bool isVideoSyncing;
    private bool hasMoreCloudVideoData = true;
    private bool cloudVideoDataLoaded;
    private string cloudVideoUserToken;
    private int cloudVideoGeneration;
    /// <summary>
    /// Incremented by every video open and by leaving the preview, switching tabs or failing
    /// playback. Downloads and layout refreshes that belong to an older open compare against it and
    /// stop.
    /// </summary>
    private int cloudVideoOpenGeneration;
    private DateTime cloudVideoLoadedAtUtc = DateTime.MinValue;
    private readonly List<ImageItem> cachedCloudVideoItems = new List<ImageItem>();
    /// <summary>
    /// Incremented by each scheduled presentation refresh and by StopHistoryVideoPlayback, so only
    /// the newest queued refresh reaches the MediaElement.
    /// </summary>
    private int historyVideoPresentationVersion;
    /// <summary>
    /// Set when a refresh is asked for while the control is not loaded or not visible.
    /// SaveImages_IsVisibleChanged reschedules the refresh once the control is visible again.
    /// </summary>
    private bool historyVideoPresentationPending;
    /// <summary>
    /// Full path of the local file the MediaElement is meant to show. It is empty while no video is
    /// active.
    /// </summary>
    private string activeHistoryVideoPath = string.Empty;

    // 云端模型历史
    private int cloudModelPageNo;
    private bool isModelSyncing;
    private bool hasMoreCloudModelData = true;
    private bool cloudModelDataLoaded;
    private string cloudModelUserToken;
    private int cloudModelGeneration;
    /// <summary>
    /// Incremented on each model open and on every tab switch. Callbacks of GET_MODEL_URL and of
    /// the model download compare against it before touching the UI.
    /// </summary>
    private int cloudModelOpenGeneration;
    private DateTime cloudModelLoadedAtUtc = DateTime.MinValue;

    /// <summary>
    /// Saved scroll anchor for each mode. Only Image and Video are ever captured, and only when the
    /// virtualized list is in use.
    /// </summary>
    private readonly Dictionary<ViewMode, HistoryScrollState> virtualizedHistoryScrollStates =
      new Dictionary<ViewMode, HistoryScrollState>();

    #endregion

    #region Dependency Properties

    /// <summary>
    /// Backing field of ImageItems. triggerKeyDown iterates this field directly, while other code
    /// goes through the property.
    /// </summary>
    public ObservableCollection<ImageItem> imageItems = new ObservableCollection<ImageItem>();

    /// <summary>
    /// 历史记录虚拟化行（每行3张）。绑定到 HistoryRows。
    /// </summary>
    public ObservableCollection<HistoryRow<ImageItem>> HistoryRows => historyRowCollection.Rows;

    /// <summary>
    /// Setting null installs a new empty collection, and setting the current instance is ignored.
    /// When virtualization is on, the row collection is re-attached so HistoryRows follows the new
    /// instance.
    /// </summary>
    public ObservableCollection<ImageItem> ImageItems
    {
      get => imageItems;
      set
      {
        var nextCollection = value ?? new ObservableCollection<ImageItem>();
        if (imageItems == nextCollection)
        {
          return;
        }

        imageItems = nextCollection;
        if (UseVirtualizedHistory)
        {
          historyRowCollection?.Attach(imageItems);
        }

        OnPropertyChanged(nameof(ImageItems));
      }
    }
    /// <summary>
    /// Kept apart from ImageItems. The 3D tab binds SV_ModelHistory to it, so model records are not
    /// touched by image and video tab switches.
    /// </summary>
    private readonly ObservableCollection<CloudModelHistoryItem> cloudModelHistoryItems =
      new ObservableCollection<CloudModelHistoryItem>();
    public ObservableCollection<CloudModelHistoryItem> CloudModelHistoryItems => cloudModelHistoryItems;
    protected virtual void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// 从左侧历史面板恢复一条历史记录，在大图预览区域显示图片或视频及其说明。
    /// </summary>
    public void RestoreHistoryItem(EditHistoryItem item)
    {
      if (item == null) return;

      // 使用历史记录的输出文件路径
      var path = item.OutputImagePath;
      // A missing output file shows an error, and the preview state is left unchanged.
      if (string.IsNullOrEmpty(path) || !File.Exists(path))
      {
        MessageBoxUtils.UCError(LanguageManager.GetString("History_NoRecords"), null);
        return;
      }
      imageItem = new ImageItem(path, 0);
       // 显示大图预览
        isLargePreview = true;
        SetHistoryThumbnailListVisibility(Visibility.Collapsed);
        G_LargePreview.Visibility = Visibility.Visible;
        TBL_ImgEmpty.Visibility = Visibility.Collapsed;

        // The extension is lowercased before the comparison, so an upper-case .MP4 also takes the
        // video branch.
        var extension = System.IO.Path.GetExtension(path).ToLower();
        if (extension == ".mp4" || extension == ".webm" || extension == ".avi" || extension == ".mov")
        {
            // Incrementing the open generation makes any cloud video download still in flight
            // ignore its result. The refresh scheduled by TryPlayHistoryVideoFile then binds to
            // the new value.
            System.Threading.Interlocked.Increment(ref cloudVideoOpenGeneration);
            TryPlayHistoryVideoFile(path);
        }
        else
        {
            StopHistoryVideoPlayback();
            Img_LargePreview.Visibility = Visibility.Visible;
            Img_LargePreview.Source = ImageUtils.getImageSource(path);
        }

       // The description is rebuilt from scratch: a bold tool title ("Unknown" when null), the
       // creation time, and the prompt only when it is not blank.
       TB_LargePreviewDesc.Inlines.Clear();
      var titleRun = new Run
      {
        Foreground = ThemeUtils.getSolidColorBrush("SCB_1"),
        Text = (item.ToolTitle ?? "Unknown") + "\n",
        FontSize = 14,
        FontWeight = FontWeights.Bold,
      };
      TB_LargePreviewDesc.Inlines.Add(titleRun);

      var timeRun = new Run
      {
        Foreground = ThemeUtils.getSolidColorBrush("SCB_14"),
        Text = item.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") + "\n\n",
        FontSize = 12,
      };
      TB_LargePreviewDesc.Inlines.Add(timeRun);

      if (!string.IsNullOrWhiteSpace(item.Prompt))
      {
        var promptHeadRun = new Run
        {
          Foreground = ThemeUtils.getSolidColorBrush("SCB_1"),
          Text = "Prompt:\n",
          FontSize = 12,
          FontWeight = FontWeights.Bold,
        };
        TB_LargePreviewDesc.Inlines.Add(promptHeadRun);

        var promptRun = new Run
        {
          Foreground = ThemeUtils.getSolidColorBrush("SCB_9"),
          Text = item.Prompt + "\n",
          FontSize = 12,
        };
        TB_LargePreviewDesc.Inlines.Add(promptRun);
      }
    }
    #endregion

    #region Constructor

    public SaveImages()
    {
      // The row collection gets imageItems only when the virtualization flag is on; otherwise it
      // is created with null and HistoryRows stays empty.
      historyRowCollection = new HistoryRowCollection<ImageItem>(
        PerformanceFeatureFlags.HistoryVirtualizationEnabled ? imageItems : null,
        HistoryItemsPerRow);
      InitializeComponent();
      DataContext = this;
      // The ScrollViewer sits inside the ListBox template, so its ScrollChanged event is caught as
      // it bubbles to LB_HistoryRows. SV_List_ScrollChanged serves both lists and tells them apart
      // by sender.
      LB_HistoryRows.AddHandler(
        ScrollViewer.ScrollChangedEvent,
        new ScrollChangedEventHandler(SV_List_ScrollChanged));
      IsVisibleChanged += SaveImages_IsVisibleChanged;
      // Both thumbnail lists start hidden; ToggleImgList shows one of them once items exist.
      SetHistoryThumbnailListVisibility(Visibility.Collapsed);
    }
    #endregion
    #region Event

    #region UI Event

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }

    

    /// <summary>
    /// 图片拖拽事件
    /// </summary>
    private void Img_Drop(object sender, DragEventArgs e)
    {
      // Saving happens only when the drop carries both a file list and a bitmap. The target folder
      // is the first dropped path if it is a folder, otherwise that file's folder.
      string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
      if (files?.Length > 0)
      {
        var savePath = System.IO.Directory.Exists(files[0]) ? files[0] : System.IO.Path.GetDirectoryName(files[0]);
        var droppedImage = e.Data.GetData(DataFormats.Bitmap) as BitmapSource;
        if (droppedImage != null)
        {
          // The name is stamped to the second, and FileMode.Create replaces an existing file of
          // the same name.
          var filePath = System.IO.Path.Combine(savePath, $"dragged_image_{DateTime.Now:yyyyMMddHHmmss}.png");
          using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
          {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(droppedImage));
            encoder.Save(fileStream);
          }
          MessageBoxUtils.UCSuccess(string.Format(LanguageManager.GetString("History_ImageSavedTo"), filePath), this);
        }
      }
    }

    /// <summary>
    /// Copy is offered only when bitmap data is present. Marking the event handled keeps the
    /// default drag handling from overriding the effect.
    /// </summary>
    private void Img_DragOver(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(DataFormats.Bitmap))
      {
        e.Effects = DragDropEffects.Copy;
      }
      else
      {
        e.Effects = DragDropEffects.None;
      }
      e.Handled = true;
    }

    /// <summary>
    /// Built once. A grid with an auto-height row for the category list (capped at 240) above a
    /// star row for historyLeftHost. Choosing a category passes its key (image, 3d, video or other)
    /// to ShowHistoryCategory.
    /// </summary>
    private void EnsureHistoryLeftRoot()
    {
      if (historyLeftRoot != null) return;
      historyFuncList = new FunctionListSidebar { MaxHeight = 240 };
      var imgCat = new FunctionListSidebar.FuncCategory { Title = "" };
      imgCat.Items.Add(new FunctionListSidebar.FuncItem { Key = "image", Title = LanguageManager.GetString("History_Cat_Image") });
      imgCat.Items.Add(new FunctionListSidebar.FuncItem { Key = "3d", Title = LanguageManager.GetString("History_Cat_3D") });
      imgCat.Items.Add(new FunctionListSidebar.FuncItem { Key = "video", Title = LanguageManager.GetString("History_Cat_Video") });
      imgCat.Items.Add(new FunctionListSidebar.FuncItem { Key = "other", Title = LanguageManager.GetString("History_Cat_Other") });
      historyFuncList.Setup(
          LanguageManager.GetString("History_LeftTitle"),
          new List<FunctionListSidebar.FuncCategory> { imgCat },
          key => ShowHistoryCategory(key));

      historyLeftHost = new ContentControl();
      historyLeftRoot = new Grid();
      historyLeftRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      historyLeftRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      Grid.SetRow(historyFuncList, 0);
      Grid.SetRow(historyLeftHost, 1);
      historyLeftRoot.Children.Add(historyFuncList);
      historyLeftRoot.Children.Add(historyLeftHost);
    }

    /// <summary>
    /// Only the left panel changes here; currentMode and the tab styles are left to the callers.
    /// The 3D panel is re-initialised with the main window's 3D module on every call, and any key
    /// other than video or other falls back to the image filter.
    /// </summary>
    private void ShowHistoryCategory(string key)
    {
      EnsureHistoryLeftRoot();
      historyFuncList?.SetSelected(key);
      if (key == "3d")
      {
        if (tdmGenHistory == null) tdmGenHistory = new TDM_GenHistory();
        tdmGenHistory.doInit(mainWindow?.M_ThreeDModel);
        historyLeftHost.Content = tdmGenHistory;
        return;
      }
      if (historySidebar == null)
      {
        historySidebar = new SI_HistorySidebar();
        historySidebar.doInit(this); // 确保已初始化
      }
      // key: "image"（图片）/ "video"（视频）/ "other"（其他）
      var filter = key == "video"
        ? SI_HistorySidebar.HistoryFilter.Video
        : key == "other"
          ? SI_HistorySidebar.HistoryFilter.ImageToPrompt
          : SI_HistorySidebar.HistoryFilter.Images;
      historySidebar.SetFilter(filter);
      historyLeftHost.Content = historySidebar;
    }

    /// <summary>
    /// 重新打开历史面板时恢复当前分类、标签样式与列表内容。
    /// </summary>
    private void RestoreCurrentHistoryView()
    {
      // Maps the current mode back to the sidebar key, so reopening the panel shows the category
      // that was selected before.
      var category = currentMode == ViewMode.Model3D
        ? "3d"
        : currentMode == ViewMode.Video
          ? "video"
          : currentMode == ViewMode.Other
            ? "other"
            : "image";
      ShowHistoryCategory(category);
      UpdateTabButtonStyle();
      // The image tab reloads only when its cache has gone stale. A video tab that was left in
      // preview re-presents the active video instead of reloading the list. The Other tab needs
      // nothing beyond the sidebar.
      if (currentMode == ViewMode.Image && !isLargePreview)
      {
        RefreshCloudHistoryIfExpired();
        return;
      }

      if (currentMode == ViewMode.Video)
      {
        if (isLargePreview)
        {
          ScheduleHistoryVideoPresentationRefresh();
          return;
        }

        RestoreOrLoadCloudVideoHistory();
        return;
      }
      if (currentMode == ViewMode.Model3D)
      {
        RestoreOrLoadCloudModelHistory();
      }
    }

    /// <summary>
    /// 每次左侧面板显示时重新绑定左侧视图容器。
    /// </summary>
    public void doInit(MainWindow mainWindow)
    {
      // Called each time the left panel is shown. historyLeftRoot is re-assigned to the main
      // window column every time because the window may have shown other content in between.
      this.mainWindow = mainWindow;
      if (historySidebar == null)
      {
        historySidebar = new SI_HistorySidebar();
        historySidebar.doInit(this); // 确保已初始化
      }

      EnsureHistoryLeftRoot();
      mainWindow.SetColWindowContent(historyLeftRoot);

      // 以下内容只需初始化一次
      if (!isFirstInit)
      {
        RestoreCurrentHistoryView();
      }
      else
      {
        // serverAPI, cloudCachePath and dragTimer are created only in this first-call branch. The
        // cloud loads and the press handlers depend on them, so doInit has to run before any of
        // them.
        isFirstInit = false;

        cloudCachePath = Path.Combine(Config.get().SaveImgPath, "cloud_cache");
        if (!Directory.Exists(cloudCachePath))
          Directory.CreateDirectory(cloudCachePath);

        serverAPI = new ServerAPI();
        currentMode = ViewMode.Image;
        ShowHistoryCategory("image");
        UpdateTabButtonStyle();
        initCloudImageItems();

        // 初始化一次 dragTimer
        dragTimer = new DispatcherTimer();
        // The tick stops the timer before starting the drag, so one long press produces one drag
        // operation.
        dragTimer.Tick += (ss, ee) =>
        {
          dragTimer.Stop();
          createFileDrag();
        };
        dragTimer.Interval = TimeSpan.FromMilliseconds(300);
      }
    }

    /// <summary>
    /// 创建拖拽文件
    /// </summary>
    private void createFileDrag()
    {
      // The selected image is written into a DragAndDropImage folder under the working directory.
      // The folder is emptied first, so it holds only the file being dragged, and that file is
      // offered to the drop target as a file-drop list.
      Image img = curSelectedImage;
      if (img != null && img.Source != null)
      {
        //放到暂存区
        string dd = Path.Combine(Environment.CurrentDirectory, @"DragAndDropImage");

        FileUtils.CreateDirectory(dd, false);
        FileUtils.ClearAllFiles(dd, null, null);
        // The file name comes from imageItem while the pixels come from curSelectedImage; the
        // press handlers set both together.
        string filepath = Path.Combine(dd, imageItem.getFileName());
        ImageUtils.saveImageFromBitmapImage(img.Source as BitmapSource, filepath);

        var dragData = new DataObject(DataFormats.FileDrop, new string[] { filepath });
        DragDrop.DoDragDrop(img, dragData, DragDropEffects.Copy);
      }
    }

    #endregion

    #region Methods

    /// <summary> 控制加载中动画是否显示的方法 </summary>
    /// <param name="isShow"></param>
    private void showLoading(bool isShow)
    {
      // Showing the spinner hides the empty-state text. Hiding it leaves that text alone, so
      // ToggleImgList has to decide whether it reappears.
      EL_Loading.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
      if (isShow)
      {
        TBL_ImgEmpty.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// 初始化图片列表
    /// </summary>
    private void initLocalImageItems()
    {
      // Lists files from SaveImgPath on a worker thread; this is the fallback when there is no
      // login token. Files are sorted newest first by the first eight name characters read as
      // yyyyMMdd. Names that do not parse get DateTime.MinValue and sort last, and the stable sort
      // keeps same-day files in scan order.
      ResetVirtualizedHistoryOffset(ViewMode.Image);
      ImageItems.Clear();
      showLoading(true);
      Task.Run(() =>
      {
        List<string> _files = ImageUtils.ScanImageFiles(Config.get().SaveImgPath);

        // 日期提取逻辑
        List<string> sortedFiles = _files
            .OrderByDescending(path =>
            {
              // 提取文件名部分（不含路径）
              string fileName = Path.GetFileName(path);

              // 取前8位数字部分（假设格式为yyyyMMdd_HHmmssfff）
              string datePart = fileName.Length >= 8 ? fileName.Substring(0, 8) : fileName;

              // 解析为DateTime
              return DateTime.TryParseExact(
                      datePart,
                      "yyyyMMdd",
                      null,
                      System.Globalization.DateTimeStyles.None,
                      out DateTime dt)
                  ? dt
                  : DateTime.MinValue;
            })
        .ToList();

        List<ImageItem> _imgsItems = new List<ImageItem>();
        // The loop walks backwards, so the list is oldest first while SelectedIdx counts from the
        // newest. Sorted files [A, B, C] from newest to oldest become items C(2), B(1), A(0).
        for (int i = sortedFiles.Count - 1; i >= 0; i--)
        {
          _imgsItems.Add(new ImageItem(sortedFiles[i], i));
        }
        SysUtils.RunOnMain(() =>
        {
          // The collection is replaced through the setter so the row collection re-attaches. The
          // same items go into cachedCloudItems, so returning to the Image tab restores these
          // local files.
          ImageItems = new ObservableCollection<ImageItem>(_imgsItems);
          cachedCloudItems = ImageItems.ToList();
          showLoading(false);
          ToggleImgList();
        });
      });
    }

    /// <summary>
    /// 从文件名中提取日期时间
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    private DateTime GetDateTimeFromFileName(string fileName)
    {
      // 假设文件名格式为：yyyyMMdd_HHmmssfff.jpg/png
      string dateTimePart = Path.GetFileNameWithoutExtension(fileName); // 去掉扩展名
      DateTime dateTime;

      //一定要用 DateTime.TryParseExact，而不是用 DateTime.TryParse，因为 保存时用的是固定格式 yyyyMMdd_HHmmssfff，为了确保一致性，解析时要使用 TryParseExact，否则可能会出错。
      if (DateTime.TryParseExact(dateTimePart, "yyyyMMdd_HHmmssfff", null, System.Globalization.DateTimeStyles.None, out dateTime))
      {
        return dateTime;
      }

      return DateTime.MinValue; // Invalid date
    }

    /// <summary>
    /// 新生成一张图片时，添加到图片列表中
    /// </summary>
    /// <param name="path"></param>
    public void AddImageItem(string path)
    {
      // New items get SelectedIdx 0 and go to the end of the list, whatever their position.
      ImageItems.Add(new ImageItem(path, 0));
      ToggleImgList();
    }

    /// <summary>
    /// 新生成一张图片时，添加到图片列表中，并保存到本地
    /// </summary>    
    public static void AddAndSaveImageItem(string path, string ini_data = "")
    {
      Task.Run(() =>
      {
        string save_path = "";
        try
        {
          // 执行SaveHistory逻辑
          save_path = Path.Combine(Config.get().SaveImgPath, $"{DateTime.Now:yyyyMMdd}_{ComUtils.GenRandNumString(9)}.jpg");
          File.Copy(path, save_path, true);
          File.WriteAllText(save_path + ".ini", ini_data);
          // 使用统一的方法获取和使用SaveImages实例
          var saveImages = MainWindow.Instance?.M_SaveImages;
          if (saveImages != null)
          {
            SysUtils.RunOnMain(() =>
            {
              saveImages.ImageItems.Add(new ImageItem(save_path, 0));
              saveImages.ToggleImgList();
            });
          }
        }
        catch (Exception ex)
        {
          // On failure, the partly written copy and its sidecar are deleted so the history folder
          // holds no half-saved entry.
          Trace.WriteLine($"❌ 保存历史记录失败: {ex.Message}");
          // 清理失败的文件
          if (!string.IsNullOrEmpty(save_path))
          {
            try
            {
              if (File.Exists(save_path)) File.Delete(save_path);
              if (File.Exists(save_path + ".ini")) File.Delete(save_path + ".ini");
            }
            catch (Exception cleanupEx)
            {
              Trace.WriteLine($"❌ 清理失败: {cleanupEx.Message}");
            }
          }
        }
      });
    }

    private bool UseVirtualizedHistory => PerformanceFeatureFlags.HistoryVirtualizationEnabled;

    private void SetHistoryThumbnailListVisibility(Visibility visibility)
    {
      // At most one list is shown. The virtualized list appears only when Visible is asked for and
      // the flag is on; in every other case SV_List takes the requested value. With the flag on
      // and Collapsed asked for, both lists end up collapsed.
      var showVirtualized = UseVirtualizedHistory && visibility == Visibility.Visible;
      LB_HistoryRows.Visibility = showVirtualized ? Visibility.Visible : Visibility.Collapsed;
      SV_List.Visibility = showVirtualized ? Visibility.Collapsed : visibility;
    }

    /// <summary>
    /// With rows virtualized, the inner ScrollViewer's VerticalOffset is counted in rows. An offset
    /// of 4.6 gives anchor row 4, item index 12 and intra-row offset 0.6. The key of item 12 is
    /// stored so the position can be found again after the list is rebuilt or grows.
    /// </summary>
    private void CaptureVirtualizedHistoryOffset(ViewMode mode)
    {
      if (!UseVirtualizedHistory || (mode != ViewMode.Image && mode != ViewMode.Video))
      {
        return;
      }

      var scrollViewer = FindVisualChild<ScrollViewer>(LB_HistoryRows);
      if (scrollViewer == null)
      {
        return;
      }

      var logicalOffset = scrollViewer.VerticalOffset;
      var anchorRow = Math.Max(0, (int)Math.Floor(logicalOffset));
      var anchorItemIndex = anchorRow * HistoryItemsPerRow;
      var stableItemKey = anchorItemIndex < ImageItems.Count
        ? GetHistoryItemStableKey(ImageItems[anchorItemIndex])
        : null;
      virtualizedHistoryScrollStates[mode] = new HistoryScrollState
      {
        StableItemKey = stableItemKey,
        LogicalOffset = logicalOffset,
        IntraRowOffset = Math.Max(0, logicalOffset - anchorRow)
      };
    }

    private void RestoreVirtualizedHistoryOffset(ViewMode mode)
    {
      if (!UseVirtualizedHistory ||
          currentMode != mode ||
          !virtualizedHistoryScrollStates.TryGetValue(mode, out var state))
      {
        return;
      }

      // Deferred to Loaded priority so the rebuilt rows have been laid out. Mode and visibility
      // are checked again because the tab may have changed before the callback runs.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        if (currentMode != mode || LB_HistoryRows.Visibility != Visibility.Visible)
        {
          return;
        }

        var scrollViewer = FindVisualChild<ScrollViewer>(LB_HistoryRows);
        if (scrollViewer == null)
        {
          return;
        }

        var restoredOffset = state.LogicalOffset;
        if (!string.IsNullOrEmpty(state.StableItemKey))
        {
          for (var index = 0; index < ImageItems.Count; index++)
          {
            if (!string.Equals(
                  GetHistoryItemStableKey(ImageItems[index]),
                  state.StableItemKey,
                  StringComparison.Ordinal))
            {
              continue;
            }

            // If the anchor item now sits at index 20, the offset becomes 20/3 = 6 (integer
            // division) plus 0.6, so 6.6. The result is then capped at ScrollableHeight. When the
            // key is missing or not found, the raw stored offset is used.
            restoredOffset = index / HistoryItemsPerRow + state.IntraRowOffset;
            break;
          }
        }

        scrollViewer.ScrollToVerticalOffset(Math.Min(restoredOffset, scrollViewer.ScrollableHeight));
      }), DispatcherPriority.Loaded);
    }

    private void ResetVirtualizedHistoryOffset(ViewMode mode)
    {
      if (!UseVirtualizedHistory)
      {
        return;
      }

      // A state with offset 0 and no key, so the next restore scrolls to the top.
      virtualizedHistoryScrollStates[mode] = new HistoryScrollState { LogicalOffset = 0 };
    }

    /// <summary>
    /// Task id is preferred over path because video items change Path when their cover thumbnail
    /// arrives. The prefixes keep a task id from matching a path or URL with the same text. Returns
    /// null when all three fields are empty, and such an anchor falls back to the raw offset.
    /// </summary>
    private static string GetHistoryItemStableKey(ImageItem item)
    {
      if (item == null)
      {
        return null;
      }

      if (!string.IsNullOrEmpty(item.TaskId))
      {
        return "task:" + item.TaskId;
      }

      if (!string.IsNullOrEmpty(item.Path))
      {
        return "path:" + item.Path;
      }

      if (!string.IsNullOrEmpty(item.CloudUrl))
      {
        return "url:" + item.CloudUrl;
      }

      return null;
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order, including the root's direct
    /// children. A null root returns null.
    /// </summary>
    private static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
      if (root == null)
      {
        return null;
      }

      for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
      {
        var child = VisualTreeHelper.GetChild(root, index);
        if (child is T match)
        {
          return match;
        }

        var descendant = FindVisualChild<T>(child);
        if (descendant != null)
        {
          return descendant;
        }
      }

      return null;
    }

    /// <summary>
    /// 设置图片列表的显示样式
    /// </summary>
    public void ToggleImgList()
    {
      // The 3D tab uses the model list. Its empty text shows only when nothing is loading and no
      // model records exist.
      if (currentMode == ViewMode.Model3D)
      {
        SetHistoryThumbnailListVisibility(Visibility.Collapsed);
        SV_ModelHistory.Visibility = CloudModelHistoryItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        TBL_ImgEmpty.Visibility = EL_Loading.Visibility == Visibility.Visible || CloudModelHistoryItems.Count != 0
          ? Visibility.Collapsed
          : Visibility.Visible;
        return;
      }

      SV_ModelHistory.Visibility = Visibility.Collapsed;

      // While the spinner is up, the list's visibility is left as it is and only the empty text is
      // hidden.
      if (EL_Loading.Visibility == Visibility.Visible)
      {
        TBL_ImgEmpty.Visibility = Visibility.Collapsed;
        return; // 如果正在加载，直接返回
      }

      if (ImageItems.Count > 0)
      {
        SetHistoryThumbnailListVisibility(Visibility.Visible);
        TBL_ImgEmpty.Visibility = Visibility.Collapsed;
      }
      else
      {
        SetHistoryThumbnailListVisibility(Visibility.Collapsed);
        TBL_ImgEmpty.Visibility = Visibility.Visible;
      }
    }
    #endregion
    #region Large Preview

    /// <summary>
    /// 单选图片（模拟拖拽防误触）
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Img_Preview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      //每次按下切换图片 都会重新判断
      if (sender is Image _img)
      {
        // A thumbnail without an ImageItem data context is ignored before any selection state
        // changes.
        imageItem = _img.DataContext as ImageItem;
        if(imageItem==null) return;
        cur_selected_idx = imageItem.SelectedIdx;
        imageItem.SetSelected(true, ImageItems);
        curSelectedImage = _img;
        // Each press starts the 300 ms drag timer unless it is already running.
        if (!dragTimer.IsEnabled)
        {
          dragTimer.Start();
        }
        //单图在预览模式状态下 鼠标选中图片切换图片
        if (isLargePreview)
        {
          Img_LargePreview.Source = _img.Source;

          loadImageConfig(imageItem);
        }
      }
    }

    /// <summary>
    /// Releasing within 300 ms stops the timer, so a plain click never starts a drag.
    /// </summary>
    private void Img_Preview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      dragTimer.Stop();
    }

    /// <summary>
    /// 切换大图预览模式
    /// </summary>
    /// <param name="image"></param>
    /// <param name="imageItem"></param>
    private void toogleLargePreview(Image image = null, ImageItem imageItem = null)
    {

      //  isLargePreview在每次打开后变成true，再次点击缩略图就不会走这里，除非左下角退出预览
      if (isLargePreview || image == null)
      {
        // 返回模式
        isLargePreview = false;
        // Incrementing here makes pending video downloads and layout refreshes for the closed
        // preview drop out.
        System.Threading.Interlocked.Increment(ref cloudVideoOpenGeneration);
        StopHistoryVideoPlayback();
        showLoading(false);
        TBL_SyncStatus.Visibility = Visibility.Collapsed;

        // Img_LargePreview is made visible again because opening a video collapses it.
        Img_LargePreview.Visibility = Visibility.Visible;
        // The list and the empty text follow the current item count, since the tab may have been
        // reloaded while the preview was open.
        SetHistoryThumbnailListVisibility(ImageItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
        G_LargePreview.Visibility = Visibility.Collapsed;

        TBL_ImgEmpty.Visibility = ImageItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
      }
      else
      {
        // 预览模式
        isLargePreview = true;
        SetHistoryThumbnailListVisibility(Visibility.Collapsed);
        G_LargePreview.Visibility = Visibility.Visible;
        TBL_ImgEmpty.Visibility = Visibility.Collapsed;
        
        // 如果是云端图片，加载原图并缓存
        if (imageItem != null && imageItem.IsCloudImage && !string.IsNullOrEmpty(imageItem.CloudUrl))
        {
          // 先显示当前已加载的缩略图（作为预览）
          Img_LargePreview.Source = image.Source;
          // 然后异步加载原图并缓存
          LoadCloudOriginalImage(imageItem);
        }
        else
        {
          Img_LargePreview.Source = image.Source;
        }
        
        loadImageConfig(imageItem);
      }
    }

    /// <summary>
    /// 加载云端原图并缓存
    /// </summary>
    private void LoadCloudOriginalImage(ImageItem imageItem)
    {
      // The original is cached as cloud_original_{TaskId}.jpg in cloudCachePath. A cache hit sets
      // OriginalPath and the preview source straight away. A download uses its own client with a
      // 60 s timeout and replaces the preview only while the preview is still open. Any failure
      // keeps the thumbnail on screen.
      Task.Run(async () =>
      {
        try
        {
          // 检查是否已有缓存的原图
          var originalFileName = $"cloud_original_{imageItem.TaskId}.jpg";
          var originalPath = Path.Combine(cloudCachePath, originalFileName);
          
          // 如果已有缓存，直接更新显示
          if (File.Exists(originalPath))
          {
            SysUtils.RunOnMain(() =>
            {
              imageItem.OriginalPath = originalPath;
              // 直接使用新路径加载图片
              Img_LargePreview.Source = ImageUtils.getImageSource(originalPath);
            });
            return;
          }
          
          // 下载原图
          using (var httpClient = new HttpClient())
          {
            httpClient.Timeout = TimeSpan.FromSeconds(60); // 原图较大，增加超时时间
            var originalData = await httpClient.GetByteArrayAsync(imageItem.CloudUrl);
            File.WriteAllBytes(originalPath, originalData);
            
            // 更新显示为原图
            SysUtils.RunOnMain(() =>
            {
              imageItem.OriginalPath = originalPath;
              
              // 检查当前是否还在预览模式
              if (isLargePreview)
              {
                // 直接使用新路径加载图片
                Img_LargePreview.Source = ImageUtils.getImageSource(originalPath);
              }
            });
          }
        }
        catch (Exception)
        {
          // 加载原图失败，保持显示缩略图
        }
      });
    }

    /// <summary>
    /// 获取可用的图片路径（优先原图）
    /// </summary>
    private string GetAvailableImagePath(ImageItem item)
    {
      // OriginalPath wins only when that file exists. Otherwise Path is returned without an
      // existence check; that is the local file or the cached thumbnail, and the callers check it.
      if (item == null) return null;
      
      // 优先使用原图
      if (!string.IsNullOrEmpty(item.OriginalPath) && File.Exists(item.OriginalPath))
      {
        return item.OriginalPath;
      }
      
      // 回退到缩略图
      return item.Path;
    }

    #region Event

    /// <summary> 加载图片配置 </summary>
    private void loadImageConfig(ImageItem imageItem)
    {
      // Reads the sidecar "<Path>.ini" as JSON, and gen_type chooses how the description is built.
      // The SDWebUI and API-SD3 types use their panels' builders. Other types use the desc field,
      // or the raw JSON when desc is empty. A missing sidecar shows the no-description text; a
      // read or parse error leaves only the Information heading.
      var fileFullPathName = imageItem.Path + ".ini";
      var CPD = "";
      
      // 重置富文本并添加Information标题
      TB_LargePreviewDesc.Inlines.Clear();
      var info_title = new Run
      {
        Foreground = ThemeUtils.getSolidColorBrush("SCB_1"),
        Text = LanguageManager.GetString("History_Information") + "\n",
        FontSize = 14,
        FontWeight = FontWeights.Bold
      };
      TB_LargePreviewDesc.Inlines.Add(info_title);
      
      if (File.Exists(fileFullPathName))
      {
        try
        {
          string jsonContent = File.ReadAllText(fileFullPathName);
          var jTool = new JSONParser(jsonContent);
          string _gen_type = jTool.GetString("gen_type");
          if (_gen_type.Equals("SDWebUI")) {
            jTool.SetJObjectByKeyValue("extra", jTool.GetString("extra"));
            CPD = WR_MainPanel.buildLargeImgDesc(jTool);
          } else if (_gen_type.Equals("API-SD3")) {
              CPD = WR_APISD3.buildLargeImgDesc(jTool);
          } else {
              CPD = jTool.GetString("desc");
              if (string.IsNullOrEmpty(CPD)) {
                CPD = jsonContent;
              }
          }
          
        }
        catch (Exception)
        {
          // 读取或解析文件失败，不显示任何内容
        }
      }
      else
      {
        CPD = LanguageManager.GetString("History_NoDescription");
      }
      
      // 添加CPD内容
      var cpdRun = new Run { Text = CPD, FontSize = 14 };
      TB_LargePreviewDesc.Inlines.Add(cpdRun);
    }

    private void Img_LargePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      //比较少用到，一般情况都是通过左右键来切换大图预览
      dragTimer.Start();
    }
    #endregion

    public void triggerKeyDown(KeyEventArgs key)
    {
      // Arrow keys act only in preview and wrap around. With 5 items, Right from index 4 goes to 0
      // and Left from 0 goes to 4. The item whose SelectedIdx equals the new index is loaded from
      // its Path. If no item matches, only the index changes.
      if (isLargePreview)
      {
        if (key.Key == Key.Right)
        {
          cur_selected_idx++;
          if (cur_selected_idx >= ImageItems.Count)
          {
            cur_selected_idx = 0;
          }
        }
        else if (key.Key == Key.Left)
        {
          cur_selected_idx--;
          if (cur_selected_idx < 0)
          {
            cur_selected_idx = ImageItems.Count - 1;
          }
        }
        foreach (ImageItem item in imageItems)
        {
          if (item.SelectedIdx == cur_selected_idx)
          {
            imageItem = item;
            Img_LargePreview.Source = ImageUtils.getImageSource(item.Path);
            loadImageConfig(item);
            item.SetSelected(true, ImageItems);
            // Pointing curSelectedImage at the preview makes a later drag export the image being
            // viewed.
            curSelectedImage = Img_LargePreview;
            break;
          }
        }
      }
    }
    /// <summary>
    /// 左侧缩略图双击事件
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Img_Preview_DoubleClick(object sender, EventArgs e)
    {
      if (sender is Image _img)
      {
        imageItem = _img.DataContext as ImageItem;
        if(imageItem==null) return;
        // A double-click opens the preview even when a press has already selected the item.
        toogleLargePreview(_img, imageItem);
      }
    }

    /// <summary>
    /// 双击图片打开大图预览窗口
    /// </summary>
    private void Img_LargePreview_DoubleClick(object sender, EventArgs e)
    {
      // The full-screen window opens the downloaded original when there is one, otherwise the
      // local or thumbnail file. A missing file shows the not-found error.
      string availablePath = GetAvailableImagePath(imageItem);
      
      if (!string.IsNullOrEmpty(availablePath) && File.Exists(availablePath))
      {
        var largeWindow = new LargeImageWindow(availablePath) {
          WindowState = WindowState.Maximized,
          WindowStyle = WindowStyle.None,
          ResizeMode = ResizeMode.NoResize,
          Background = System.Windows.Media.Brushes.Black
        };
        largeWindow.Show();
        largeWindow.Activate();
      }
      else
      {
        MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
      }
    }
    #endregion

    #region Click Event

    /// <summary>  放大图片 </summary>
    private void Img_ViewLarge_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      string availablePath = GetAvailableImagePath(imageItem);
      
      if (!string.IsNullOrEmpty(availablePath) && File.Exists(availablePath))
      {
        var largeWindow = new LargeImageWindow(availablePath) {
          WindowState = WindowState.Maximized,
          WindowStyle = WindowStyle.None,
          ResizeMode = ResizeMode.NoResize,
          Background = System.Windows.Media.Brushes.Black
        };
        largeWindow.Show();
        largeWindow.Activate(); // 确保窗口显示在最前面
      }
      else
      {
        MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
      }
    }

    /// <summary> 打开文件所在位置 </summary>
    private void Img_OpenFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Opens Explorer on the best available file; the existence check is left to FileUtils.
      string availablePath = GetAvailableImagePath(imageItem);
      if (!string.IsNullOrEmpty(availablePath))
      {
        FileUtils.OpenFolderAndSelectFile(availablePath);
      }
    }




    /// <summary>
    /// 返回默认图片预览模式
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Img_BackHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Leaving the preview does not reload a fresh image list. A video tab is restored from its
      // cache or reloaded. The 3D tab needs nothing because its list was never hidden by a
      // preview.
      toogleLargePreview();
      if (currentMode == ViewMode.Image)
      {
        RefreshCloudHistoryIfExpired();
        return;
      }

      if (currentMode == ViewMode.Video)
      {
        RestoreOrLoadCloudVideoHistory();
      }
    }

    private void Img_LargePreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {

    }

    #endregion

    #region Cloud History

    private void initCloudImageItems()
    {
      // Page 1 is requested only when the cache is stale or belongs to another user; a fresh cache
      // is shown as it is.
      if (IsCloudHistoryCacheFresh())
      {
        TryRestoreCloudItemsFromCache();
        showLoading(false);
        return;
      }

      cloudPageNo = 0;
      hasMoreCloudData = true;
      LoadCloudHistory(true);
    }

    private string GetCurrentCloudHistoryUserToken()
    {
      // An empty token stands for "not logged in" in every load method below.
      return Config.get().UserBaseInfo?.Token ?? "";
    }

    private bool IsCloudHistoryCacheForCurrentUser()
    {
      return cloudDataLoaded &&
        string.Equals(cloudHistoryUserToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal);
    }

    /// <summary>
    /// A list loaded 90 s ago is fresh; one loaded 130 s ago is stale and triggers a reload.
    /// </summary>
    private bool IsCloudHistoryCacheFresh()
    {
      return IsCloudHistoryCacheForCurrentUser() &&
        DateTime.UtcNow - cloudHistoryLoadedAtUtc < CloudHistoryCacheLifetime;
    }

    private void MarkCloudHistoryLoaded(string userToken)
    {
      cloudHistoryUserToken = userToken ?? "";
      cloudHistoryLoadedAtUtc = DateTime.UtcNow;
      cloudDataLoaded = true;
    }

    /// <summary>
    /// Both the generation and the user have to match. A login switch makes an older request stale
    /// even though nothing cleared the list.
    /// </summary>
    private bool IsCloudHistoryRequestCurrent(string userToken, int generation)
    {
      return generation == Interlocked.CompareExchange(ref cloudHistoryGeneration, 0, 0) &&
        string.Equals(userToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal);
    }

    /// <summary>
    /// 面板可能一直保持挂载；切回已有缓存的图片时重新检查新鲜度，但不能因此丢弃当前列表。
    /// </summary>
    private void RefreshCloudHistoryIfExpired()
    {
      // A stale or other-user cache starts again at page 1 with clearExisting, which clears
      // ImageItems before the new page arrives.
      if (isSyncing || IsCloudHistoryCacheFresh())
      {
        return;
      }

      cloudPageNo = 0;
      hasMoreCloudData = true;
      LoadCloudHistory(true);
    }

    // 历史记录标签页切换事件处理（绑定 XAML 中 BTN_* 的 MouseLeftButtonDown）
    private void BTN_ImageHistory_Click(object sender, MouseButtonEventArgs e) { SwitchHistoryTab(ViewMode.Image); }
    private void BTN_ModelHistory_Click(object sender, MouseButtonEventArgs e) { SwitchHistoryTab(ViewMode.Model3D); }
    private void BTN_VideoHistory_Click(object sender, MouseButtonEventArgs e) { SwitchHistoryTab(ViewMode.Video); }
    private void BTN_OtherHistory_Click(object sender, MouseButtonEventArgs e) { SwitchHistoryTab(ViewMode.Other); }
    private void BTN_Canvas_Click(object sender, MouseButtonEventArgs e) { mainWindow?.OpenCanvasWindow(); }

    /// <summary>
    /// 切换历史记录标签页（图片/模型/视频/其他）
    /// </summary>
    /// <param name="mode">要切换到的模式</param>
    private void SwitchHistoryTab(ViewMode mode)
    {
      // The order matters. The preview closes first, then the scroll position and the list are
      // saved under the old mode, and only then does currentMode change. Saving after the change
      // would file the old tab's items under the new mode.
      if (currentMode == mode)
        return; // 相同模式不需要切换

      // 切过去之前先把可能正处于大图预览状态的旧模式退出来，
      // 否则 mediaElement 会把上一个模式的视频继续播着，和新模式的缩略图列表混在一起
      if (isLargePreview)
      {
        toogleLargePreview();
      }

      CaptureVirtualizedHistoryOffset(currentMode);

      // 保存当前模式的列表缓存
      CacheCloudItems();

      // 模型历史切到新模式时也要作废进行中的打开请求——否则上一次点击启动的 GET_MODEL_URL /
      // 下载请求可能在用户离开 3D tab 后才返回，回调里会继续唤起 ThreeDModel 把切走的视图又拉回来
      System.Threading.Interlocked.Increment(ref cloudModelOpenGeneration);
      // Video opens are cancelled here too, so a download finishing after the switch cannot pull
      // the preview back.
      System.Threading.Interlocked.Increment(ref cloudVideoOpenGeneration);

      currentMode = mode;
      UpdateTabButtonStyle();
      SV_ModelHistory.Visibility = Visibility.Collapsed;

      if (mode == ViewMode.Image)
      {
        ShowHistoryCategory("image");
        // 恢复图片缓存
        if (TryRestoreCloudItemsFromCache())
        {
          showLoading(false);
          RefreshCloudHistoryIfExpired();
        }
        else
        {
          // 缓存也为空，重新加载
          cloudPageNo = 0;
          hasMoreCloudData = true;
          LoadCloudHistory(true);
        }
      }
      else
      {
        // Non-image tabs hide both thumbnail lists and the empty text first. The model and video
        // loaders then decide what to show, and the Other tab shows only its sidebar.
        showLoading(false);
        TBL_SyncStatus.Visibility = Visibility.Collapsed;
        SetHistoryThumbnailListVisibility(Visibility.Collapsed);
        TBL_ImgEmpty.Visibility = Visibility.Collapsed;
        if (mode == ViewMode.Model3D)
        {
          ShowHistoryCategory("3d");
          RestoreOrLoadCloudModelHistory();
        }
        else if (mode == ViewMode.Video)
        {
          ShowHistoryCategory("video");
          RestoreOrLoadCloudVideoHistory();
        }
        else
        {
          ShowHistoryCategory("other");
        }
      }
    }

    /// <summary>
    /// 更新标签页按钮样式
    /// </summary>
    private void UpdateTabButtonStyle()
    {
      // Marshalled to the UI thread because callers include network callbacks. The selected tab
      // gets the accent colour at alpha 20 for its background and 46 for its border (out of 255);
      // the other tabs are transparent.
      SysUtils.RunOnMain(() =>
      {
        var isImg = currentMode == ViewMode.Image;
        var isModel = currentMode == ViewMode.Model3D;
        var isVideo = currentMode == ViewMode.Video;
        var isOther = currentMode == ViewMode.Other;

        var selectedBackground = CreateHistoryAccentBrush(20);
        var selectedBorder = CreateHistoryAccentBrush(46);
        var selectedBrush = ThemeUtils.getSolidColorBrush("SCB_17");
        var normalTextBrush = ThemeUtils.getSolidColorBrush("SCB_1");
        var normalIconBrush = ThemeUtils.getSolidColorBrush("SCB_3");

        ApplyHistoryTabState(
          BTN_ImageHistory,
          TB_ImageHistory,
          Icon_ImageHistory,
          Underline_ImageHistory,
          isImg,
          selectedBackground,
          selectedBorder,
          selectedBrush,
          normalTextBrush,
          normalIconBrush);

        ApplyHistoryTabState(
          BTN_ModelHistory,
          TB_ModelHistory,
          Icon_ModelHistory,
          Underline_ModelHistory,
          isModel,
          selectedBackground,
          selectedBorder,
          selectedBrush,
          normalTextBrush,
          normalIconBrush);

        ApplyHistoryTabState(
          BTN_VideoHistory,
          TB_VideoHistory,
          Icon_VideoHistory,
          Underline_VideoHistory,
          isVideo,
          selectedBackground,
          selectedBorder,
          selectedBrush,
          normalTextBrush,
          normalIconBrush);

        ApplyHistoryTabState(
          BTN_OtherHistory,
          TB_OtherHistory,
          Icon_OtherHistory,
          Underline_OtherHistory,
          isOther,
          selectedBackground,
          selectedBorder,
          selectedBrush,
          normalTextBrush,
          normalIconBrush);
      });
    }

    private Brush CreateHistoryAccentBrush(byte alpha)
    {
      // Takes the colour of the SCB_17 theme resource, or a fixed fallback when the resource is
      // missing, and keeps only its RGB part. Freezing the brush lets all four tabs share it.
      var accent = (TryFindResource("SCB_17") as SolidColorBrush)?.Color
        ?? Color.FromRgb(0x02, 0x5E, 0xE5);
      var brush = new SolidColorBrush(Color.FromArgb(alpha, accent.R, accent.G, accent.B));
      brush.Freeze();
      return brush;
    }

    private void ApplyHistoryTabState(
      Border tab,
      TextBlock label,
      System.Windows.Shapes.Path icon,
      System.Windows.Shapes.Rectangle underline,
      bool isSelected,
      Brush selectedBackground,
      Brush selectedBorder,
      Brush selectedBrush,
      Brush normalTextBrush,
      Brush normalIconBrush)
    {
      // Each element is optional and skipped when null. The underline is collapsed in both states,
      // so only background, border and colours mark the selected tab.
      if (tab != null)
      {
        tab.Background = isSelected ? selectedBackground : Brushes.Transparent;
        tab.BorderBrush = isSelected ? selectedBorder : Brushes.Transparent;
      }

      if (label != null)
      {
        label.Foreground = isSelected ? selectedBrush : normalTextBrush;
        label.FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal;
      }

      if (icon != null)
      {
        icon.Stroke = isSelected ? selectedBrush : normalIconBrush;
      }

      if (underline != null)
      {
        underline.Visibility = Visibility.Collapsed;
      }
    }



    private void SV_List_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      // LB_HistoryRows scrolls by rows, so its threshold is one row; SV_List scrolls by pixels and
      // uses 100. With an extent of 20 rows, a viewport of 5 and an offset of 14, 14 + 5 ≥ 20 - 1,
      // so the next page loads. A zero extent (empty or not yet measured) never triggers a load.
      var loadThreshold = sender == LB_HistoryRows
        ? 1d
        : 100d;
      if (e.ExtentHeight <= 0 ||
          e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - loadThreshold)
      {
        return;
      }

      if (currentMode == ViewMode.Image && hasMoreCloudData && !isSyncing)
      {
        LoadCloudHistory(false);
      }
      else if (currentMode == ViewMode.Video && hasMoreCloudVideoData && !isVideoSyncing)
      {
        LoadCloudVideoHistory(false);
      }
    }

    private void SV_ModelHistory_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      // The model list scrolls by pixels and loads its next page within 100 px of the bottom. It
      // has no guard against a zero extent.
      if (currentMode == ViewMode.Model3D &&
          e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 100 &&
          hasMoreCloudModelData &&
          !isModelSyncing)
      {
        LoadCloudModelHistory(false);
      }
    }

    private bool IsCloudVideoRequestCurrent(string userToken, int generation)
    {
      return generation == Interlocked.CompareExchange(ref cloudVideoGeneration, 0, 0) &&
        string.Equals(userToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal);
    }

    private bool IsCloudVideoCacheFresh()
    {
      return cloudVideoDataLoaded &&
        string.Equals(cloudVideoUserToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal) &&
        DateTime.UtcNow - cloudVideoLoadedAtUtc < CloudHistoryCacheLifetime;
    }

    private void RestoreOrLoadCloudVideoHistory()
    {
      // A fresh cache is shown directly. If fewer than 6 videos were found and more pages exist,
      // the next page is fetched to fill the tab.
      if (IsCloudVideoCacheFresh())
      {
        RestoreCloudVideoItems();
        if (hasMoreCloudVideoData && cachedCloudVideoItems.Count < CloudHistoryPageSize / 5 && !isVideoSyncing)
        {
          LoadCloudVideoHistory(false);
        }
        return;
      }
      LoadCloudVideoHistory(true);
    }

    private void RestoreCloudVideoItems()
    {
      // 缓存的云端记录可能混有图片任务。显示恢复前再清理一次，
      // 确保只展示有效的视频记录。
      RemoveInvalidCachedCloudVideoItems();

      ImageItems.Clear();
      for (int index = 0; index < cachedCloudVideoItems.Count; index++)
      {
        cachedCloudVideoItems[index].SelectedIdx = index;
        ImageItems.Add(cachedCloudVideoItems[index]);
      }
      showLoading(false);
      TBL_SyncStatus.Visibility = Visibility.Collapsed;
      ToggleImgList();
      RestoreVirtualizedHistoryOffset(ViewMode.Video);
    }

    private void LoadCloudVideoHistory(bool clearExisting)
    {
      // Logged out: the generation is incremented so earlier requests drop, the list is emptied,
      // and it is marked loaded for an empty token. That state then counts as fresh for two
      // minutes.
      var requestedUserToken = GetCurrentCloudHistoryUserToken();
      if (string.IsNullOrEmpty(requestedUserToken))
      {
        Interlocked.Increment(ref cloudVideoGeneration);
        cachedCloudVideoItems.Clear();
        ResetVirtualizedHistoryOffset(ViewMode.Video);
        ImageItems.Clear();
        cloudVideoDataLoaded = true;
        cloudVideoUserToken = "";
        cloudVideoLoadedAtUtc = DateTime.UtcNow;
        showLoading(false);
        ToggleImgList();
        return;
      }

      if (isVideoSyncing || (!clearExisting && !hasMoreCloudVideoData))
      {
        return;
      }

      // Results cached for another user cannot be extended, so a change of user turns the call
      // into a clearing reload.
      if (cloudVideoDataLoaded &&
          !string.Equals(cloudVideoUserToken, requestedUserToken, StringComparison.Ordinal))
      {
        clearExisting = true;
      }

      // Only a clearing load starts a new generation. Follow-up pages keep the current value, so
      // they stay valid alongside the page 1 request that started it.
      var requestedGeneration = clearExisting
        ? Interlocked.Increment(ref cloudVideoGeneration)
        : Interlocked.CompareExchange(ref cloudVideoGeneration, 0, 0);

      if (clearExisting)
      {
        cloudVideoPageNo = 0;
        hasMoreCloudVideoData = true;
        cachedCloudVideoItems.Clear();
        ResetVirtualizedHistoryOffset(ViewMode.Video);
        if (currentMode == ViewMode.Video)
        {
          ImageItems.Clear();
        }
        cloudVideoDataLoaded = false;
        cloudVideoLoadedAtUtc = DateTime.MinValue;
        cloudVideoUserToken = requestedUserToken;
      }

      isVideoSyncing = true;
      // The page number is incremented before the request. A clearing load resets it to 0 first,
      // so it asks for page 1.
      cloudVideoPageNo++;
      var requestedPage = cloudVideoPageNo;

      if (currentMode == ViewMode.Video)
      {
        TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadingPage"), requestedPage);
        TBL_SyncStatus.Visibility = Visibility.Visible;
        if (cachedCloudVideoItems.Count == 0)
        {
          showLoading(true);
        }
      }
      serverAPI.get_video_logs(requestedPage, (ResponseData resp) =>
      {
        var startMediaLoad = false;
        try
        {
          if (!IsCloudVideoRequestCurrent(requestedUserToken, requestedGeneration))
          {
            return;
          }

          if (resp.isError || resp.GetInt("code") != 1)
          {
            if (currentMode == ViewMode.Video)
            {
              TXT_SyncStatus.Text = LanguageManager.GetString("History_SyncFailed");
              showLoading(false);
              ToggleImgList();
            }
            return;
          }

          var videoItems = resp.GetArray("msg");
          var rawItemCount = videoItems?.Count ?? 0;
          // Uses the raw record count: 30 records means more pages may follow, 29 ends paging,
          // however many of them are usable videos.
          hasMoreCloudVideoData = rawItemCount >= CloudHistoryPageSize;

          // 缓存中可能混入图片任务；每次合入新页面前重新分类，
          // 让用户重新打开视频选项卡时能从缓存中排出这些误混入的记录。
          RemoveInvalidCachedCloudVideoItems();
          // Records are deduplicated by task id, or by URL when there is no task id, so a record
          // repeated across pages is added once.
          var existingKeys = new HashSet<string>(
            cachedCloudVideoItems.Select(item => !string.IsNullOrEmpty(item.TaskId) ? item.TaskId : item.CloudUrl));
          var acceptedItemCount = 0;

          if (videoItems != null)
          {
            foreach (var itemToken in videoItems)
            {
              // The video URL is the first non-blank value among output_video_url, video_url and
              // output_url. Records without one, or whose URL is not a remote media URI, are
              // skipped.
              var outputUrl = GetFirstNonEmptyJsonValue(
                itemToken,
                "output_video_url",
                "video_url",
                "output_url");
              if (string.IsNullOrWhiteSpace(outputUrl))
              {
                continue;
              }

              var taskId = GetFirstNonEmptyJsonValue(itemToken, "task_id", "id");
              if (!CloudHistoryClassifier.TryGetRemoteMediaUri(outputUrl, out var mediaUri))
              {
                continue;
              }

              var cloudUrl = mediaUri.AbsoluteUri;
              var itemKey = !string.IsNullOrEmpty(taskId) ? taskId : cloudUrl;
              if (!existingKeys.Add(itemKey))
              {
                continue;
              }

              var addTime = itemToken["add_time"]?.ToObject<long>() ?? 0L;
              // add_time is stored as Unix seconds (OpenCloudVideoHistoryItem reads it that way).
              // The item's index is its position in the cache.
              var cloudItem = new ImageItem(cloudUrl, taskId, addTime, true, cachedCloudVideoItems.Count);
              cachedCloudVideoItems.Add(cloudItem);

              QueueCloudVideoThumbnailLoad(
                cloudItem,
                GetFirstNonEmptyJsonValue(itemToken, "input_img_url", "input_img", "image_url"),
                requestedUserToken,
                requestedGeneration);
              acceptedItemCount++;
            }
          }

          cloudVideoDataLoaded = true;
          cloudVideoUserToken = requestedUserToken;
          cloudVideoLoadedAtUtc = DateTime.UtcNow;

          if (currentMode == ViewMode.Video)
          {
            RestoreCloudVideoItems();
          }

          // 图片历史混入视频时可能一整页都没有可播放视频。继续补齐前
          // 若加载圈被最终 UI 块收起，会留下空白的"等待中"状态。
          startMediaLoad = hasMoreCloudVideoData &&
            currentMode == ViewMode.Video &&
            (acceptedItemCount == 0 || cachedCloudVideoItems.Count < CloudHistoryPageSize / 5);
        }
        catch (Exception)
        {
          // 单页解析失败时也要退出 loading 状态。
          if (currentMode == ViewMode.Video)
          {
            showLoading(false);
            ToggleImgList();
          }
        }
        finally
        {
          // Staleness is read before isVideoSyncing is cleared. A stale response on a visible
          // video tab restarts through RestoreOrLoadCloudVideoHistory. The chained page can pass
          // the syncing guard because the flag has just been cleared.
          var isCurrentVideoRequest = IsCloudVideoRequestCurrent(requestedUserToken, requestedGeneration);
          isVideoSyncing = false;

          if (!isCurrentVideoRequest && currentMode == ViewMode.Video)
          {
            RestoreOrLoadCloudVideoHistory();
          }
          else if (startMediaLoad && isCurrentVideoRequest)
          {
            LoadCloudVideoHistory(false);
          }
        }
      });
    }

    /// <summary>
    /// Returns the first trimmed, non-empty value among the named fields, so whitespace-only values
    /// are skipped. Returns an empty string when none is found or the inputs are null.
    /// </summary>
    private static string GetFirstNonEmptyJsonValue(JToken token, params string[] fieldNames)
    {
      if (token == null || fieldNames == null)
      {
        return string.Empty;
      }

      foreach (var fieldName in fieldNames)
      {
        var value = token[fieldName]?.ToString()?.Trim();
        if (!string.IsNullOrEmpty(value))
        {
          return value;
        }
      }

      return string.Empty;
    }

    // 视频封面缩略图下载限制为三个并发。
    private readonly SemaphoreSlim cloudVideoThumbnailSemaphore = new SemaphoreSlim(3, 3);

    /// <summary>
    /// A cover URL that is not a remote media URI leaves the item as constructed. The cache name is
    /// "video_" plus the MD5 of the cover URL, so the same cover is downloaded once. Path is set
    /// only if the request is still current and the item is still cached.
    /// </summary>
    private void QueueCloudVideoThumbnailLoad(
      ImageItem item,
      string thumbnailUrl,
      string requestedUserToken,
      int requestedGeneration)
    {
      if (item == null || !CloudHistoryClassifier.TryGetRemoteMediaUri(thumbnailUrl, out var thumbnailUri))
      {
        return;
      }

      _ = Task.Run(async () =>
      {
        await cloudVideoThumbnailSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
          var taskId = "video_" + SecureUtils.getMD5(thumbnailUri.AbsoluteUri, false);
          var localThumbnailPath = await DownloadThumbnailAsync(thumbnailUri.AbsoluteUri, taskId).ConfigureAwait(false);
          if (string.IsNullOrEmpty(localThumbnailPath))
          {
            return;
          }

          SysUtils.RunOnMain(() =>
          {
            if (IsCloudVideoRequestCurrent(requestedUserToken, requestedGeneration) &&
                cachedCloudVideoItems.Contains(item))
            {
              item.Path = localThumbnailPath;
            }
          });
        }
        finally
        {
          cloudVideoThumbnailSemaphore.Release();
        }
      });
    }

    private void RemoveInvalidCachedCloudVideoItems()
    {
      // Drops null entries, entries that are not videos, and entries whose URL is not a remote
      // media URI, so image tasks that got into the video list are removed.
      cachedCloudVideoItems.RemoveAll(item =>
        item == null ||
        !item.IsVideo ||
        !CloudHistoryClassifier.TryGetRemoteMediaUri(item.CloudUrl, out _));
    }

    private bool IsCloudModelRequestCurrent(string userToken, int generation)
    {
      return generation == Interlocked.CompareExchange(ref cloudModelGeneration, 0, 0) &&
        string.Equals(userToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal);
    }

    private bool IsCloudModelCacheFresh()
    {
      return cloudModelDataLoaded &&
        string.Equals(cloudModelUserToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal) &&
        DateTime.UtcNow - cloudModelLoadedAtUtc < CloudHistoryCacheLifetime;
    }

    private void RestoreOrLoadCloudModelHistory()
    {
      // The 3D tab never shows the image thumbnail lists. A fresh cache only needs its visibility
      // refreshed because CloudModelHistoryItems is never cleared by tab switches.
      SetHistoryThumbnailListVisibility(Visibility.Collapsed);
      if (IsCloudModelCacheFresh())
      {
        showLoading(false);
        TBL_SyncStatus.Visibility = Visibility.Collapsed;
        ToggleImgList();
        return;
      }
      LoadCloudModelHistory(true);
    }

    private void LoadCloudModelHistory(bool clearExisting)
    {
      // Mirrors the video loader: a missing token empties the list and marks it loaded, a change
      // of user forces a clearing reload, and the generation moves only when clearing.
      var requestedUserToken = GetCurrentCloudHistoryUserToken();
      if (string.IsNullOrEmpty(requestedUserToken))
      {
        Interlocked.Increment(ref cloudModelGeneration);
        CloudModelHistoryItems.Clear();
        cloudModelDataLoaded = true;
        cloudModelUserToken = "";
        cloudModelLoadedAtUtc = DateTime.UtcNow;
        showLoading(false);
        ToggleImgList();
        return;
      }

      if (isModelSyncing || (!clearExisting && !hasMoreCloudModelData))
      {
        return;
      }
      if (cloudModelDataLoaded &&
          !string.Equals(cloudModelUserToken, requestedUserToken, StringComparison.Ordinal))
      {
        clearExisting = true;
      }

      var requestedGeneration = clearExisting
        ? Interlocked.Increment(ref cloudModelGeneration)
        : Interlocked.CompareExchange(ref cloudModelGeneration, 0, 0);
      if (clearExisting)
      {
        cloudModelPageNo = 0;
        hasMoreCloudModelData = true;
        CloudModelHistoryItems.Clear();
        cloudModelDataLoaded = false;
        cloudModelLoadedAtUtc = DateTime.MinValue;
        cloudModelUserToken = requestedUserToken;
      }

      isModelSyncing = true;
      cloudModelPageNo++;
      var requestedPage = cloudModelPageNo;
      if (currentMode == ViewMode.Model3D)
      {
        TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadingPage"), requestedPage);
        TBL_SyncStatus.Visibility = Visibility.Visible;
        if (CloudModelHistoryItems.Count == 0)
        {
          showLoading(true);
        }
      }

      serverAPI.get_model_logs(requestedPage, (ResponseData resp) =>
      {
        try
        {
          if (!IsCloudModelRequestCurrent(requestedUserToken, requestedGeneration))
          {
            return;
          }

          if (resp.isError || resp.GetInt("code") != 1)
          {
            if (currentMode == ViewMode.Model3D)
            {
              TXT_SyncStatus.Text = LanguageManager.GetString("History_SyncFailed");
              showLoading(false);
              ToggleImgList();
            }

            return;
          }

          var items = resp.GetArray("msg");
          var rawItemCount = items?.Count ?? 0;
          // A page of 30 raw records allows another page. Records are kept only if their id parses
          // as a positive integer that has not been seen before.
          hasMoreCloudModelData = rawItemCount >= CloudHistoryPageSize;
          var seenIds = new HashSet<int>(CloudModelHistoryItems.Select(item => item.Id));

          if (items != null)
          {
            foreach (JToken item in items)
            {
              if (!int.TryParse(item["id"]?.ToString(), out var id) ||
                  id <= 0 ||
                  !seenIds.Add(id))
              {
                continue;
              }

              CloudModelHistoryItems.Add(new CloudModelHistoryItem
              {
                Id = id,
                TaskId = item["task_id"]?.ToString() ?? "",
                ApiType = item["api_type"]?.ToString() ?? "",
                ThumbnailUrl = GetThumbnailUrl(item["input_img"]?.ToString() ?? ""),
                AddTime = item["add_time"]?.ToObject<long>() ?? 0L
              });
            }
          }

          cloudModelDataLoaded = true;
          cloudModelUserToken = requestedUserToken;
          cloudModelLoadedAtUtc = DateTime.UtcNow;
          if (currentMode == ViewMode.Model3D)
          {
            showLoading(false);
            TBL_SyncStatus.Visibility = Visibility.Collapsed;
            ToggleImgList();
          }
        }
        catch (Exception)
        {
          if (currentMode == ViewMode.Model3D)
          {
            showLoading(false);
            ToggleImgList();
          }
        }
        finally
        {
          // Unlike the video loader, a current model response does not chain another page; more
          // pages come from scrolling. A stale response on the 3D tab restarts through
          // RestoreOrLoadCloudModelHistory.
          var isCurrentModelRequest = IsCloudModelRequestCurrent(requestedUserToken, requestedGeneration);
          isModelSyncing = false;
          if (!isCurrentModelRequest && currentMode == ViewMode.Model3D)
          {
            RestoreOrLoadCloudModelHistory();
          }
        }
      });
    }

    private void VideoHistoryCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      var item = (sender as FrameworkElement)?.DataContext as ImageItem;
      if (item == null || !item.IsVideo)
      {
        return;
      }

      // A card whose URL is not a remote media URI is removed from the cache and the list, and the
      // rest are renumbered before the error appears.
      if (!CloudHistoryClassifier.TryGetRemoteMediaUri(item.CloudUrl, out var mediaUri))
      {
        cachedCloudVideoItems.Remove(item);
        ImageItems.Remove(item);
        ReindexCloudVideoItems();
        ToggleImgList();
        MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
        e.Handled = true;
        return;
      }

      OpenCloudVideoHistoryItem(item, mediaUri);
      e.Handled = true;
    }

    private void OpenCloudVideoHistoryItem(ImageItem item, Uri mediaUri)
    {
      var requestedUserToken = GetCurrentCloudHistoryUserToken();
      // This open gets a new generation number, and every later step checks it through
      // IsCloudVideoOpenCurrent. The preview opens at once with a spinner, a "video" title and the
      // local time of add_time when that is set.
      var openGeneration = Interlocked.Increment(ref cloudVideoOpenGeneration);
      imageItem = item;
      item.SetSelected(true, ImageItems);
      isLargePreview = true;
      SetHistoryThumbnailListVisibility(Visibility.Collapsed);
      SV_ModelHistory.Visibility = Visibility.Collapsed;
      TBL_ImgEmpty.Visibility = Visibility.Collapsed;
      G_LargePreview.Visibility = Visibility.Visible;
      Img_LargePreview.Visibility = Visibility.Collapsed;
      StopHistoryVideoPlayback();
      ShowHistoryVideoLoading();
      showLoading(false);
      TXT_SyncStatus.Text = LanguageManager.GetString("History_Loading");
      TBL_SyncStatus.Visibility = Visibility.Collapsed;
      TB_LargePreviewDesc.Inlines.Clear();
      TB_LargePreviewDesc.Inlines.Add(new Run(LanguageManager.GetString("History_Tab_Video") + "\n")
      {
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Foreground = ThemeUtils.getSolidColorBrush("SCB_1")
      });
      if (item.AddTime > 0)
      {
        TB_LargePreviewDesc.Inlines.Add(new Run(
          DateTimeOffset.FromUnixTimeSeconds(item.AddTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"))
        {
          FontSize = 12,
          Foreground = ThemeUtils.getSolidColorBrush("SCB_14")
        });
      }

      string videoPath;
      try
      {
        // Building the cache path can throw (creating the folder, for instance), and that is
        // reported as a missing resource.
        videoPath = GetCloudVideoCachePath(item, mediaUri);
      }
      catch (Exception)
      {
        ShowHistoryVideoError();
        return;
      }

      // A cached file that passes the header check plays without a download.
      if (IsUsableMediaFile(videoPath))
      {
        TryPlayCloudVideoFile(item, videoPath, requestedUserToken, openGeneration);
        return;
      }

      if (serverAPI == null)
      {
        ShowHistoryVideoError();
        return;
      }

      serverAPI.download(mediaUri.AbsoluteUri, videoPath, (ResponseData downloadResp) =>
      {
        if (!IsCloudVideoOpenCurrent(item, requestedUserToken, openGeneration))
        {
          return;
        }

        // A failed or unusable download first tries the web player in the browser and shows the
        // error only if that cannot be launched.
        if (downloadResp == null || downloadResp.isError || !IsUsableMediaFile(videoPath))
        {
          showLoading(false);
          TBL_SyncStatus.Visibility = Visibility.Collapsed;
          HideHistoryVideoLoading();
          if (TryOpenHistoryVideoInExternalPlayer())
          {
            return;
          }
          ShowHistoryVideoError();
          return;
        }

        TryPlayCloudVideoFile(item, videoPath, requestedUserToken, openGeneration);
      });
    }

    private void TryPlayCloudVideoFile(ImageItem item, string videoPath, string requestedUserToken, int openGeneration)
    {
      if (!IsCloudVideoOpenCurrent(item, requestedUserToken, openGeneration))
      {
        return;
      }

      // If the file fails to play, the generation is incremented so any callback still pending for
      // this open is ignored.
      if (!TryPlayHistoryVideoFile(videoPath))
      {
        Interlocked.Increment(ref cloudVideoOpenGeneration);
      }
    }

    private bool IsCloudVideoOpenCurrent(ImageItem item, string userToken, int generation)
    {
      // An open stays current only while its generation is the newest, the Video tab is active,
      // the preview is open, the item is still the selected one, and the user is unchanged.
      return generation == Interlocked.CompareExchange(ref cloudVideoOpenGeneration, 0, 0) &&
        currentMode == ViewMode.Video &&
        isLargePreview &&
        ReferenceEquals(imageItem, item) &&
        string.Equals(userToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal);
    }

    private string GetCloudVideoCachePath(ImageItem item, Uri mediaUri)
    {
      var cacheDir = Path.Combine(cloudCachePath, "video");
      Directory.CreateDirectory(cacheDir);

      // The cache name is the SHA-256 of the trimmed task id, or of the URL when there is no task
      // id, cut to its first 32 hex characters (128 bits). The extension comes from the URL and is
      // kept only if it is in the list, lowercased, so .MOV becomes .mov and an unlisted one such
      // as .flv becomes .mp4.
      var identity = string.IsNullOrWhiteSpace(item.TaskId) ? mediaUri.AbsoluteUri : item.TaskId.Trim();
      string hash;
      using (var sha256 = System.Security.Cryptography.SHA256.Create())
      {
        var bytes = System.Text.Encoding.UTF8.GetBytes(identity);
        hash = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
      }

      var extension = CloudHistoryClassifier.GetRemoteExtension(mediaUri.AbsoluteUri, ".mp4");
      if (!new[] { ".mp4", ".webm", ".mov", ".avi", ".mkv" }.Contains(extension, StringComparer.OrdinalIgnoreCase))
      {
        extension = ".mp4";
      }

      return Path.Combine(cacheDir, hash.Substring(0, 32) + extension.ToLowerInvariant());
    }

    private static bool IsUsableMediaFile(string filePath)
    {
      try
      {
        // A usable file has at least 12 bytes, and one of three markers is looked for in its first
        // 64 bytes: "ftyp" anywhere, a fixed four-byte signature at offset 0, or both "RIFF" and
        // "AVI ". An HTML error page saved as a video fails all three. Any I/O error, such as a
        // locked file, returns false.
        if (string.IsNullOrWhiteSpace(filePath) ||
            !File.Exists(filePath) ||
            new FileInfo(filePath).Length < 12)
        {
          return false;
        }

        // 过滤 DNS 劫持/CDN 错误页等看似成功但内容无效的下载结果。
        var header = new byte[64];
        int bytesRead;
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          bytesRead = stream.Read(header, 0, header.Length);
        }

        return bytesRead >= 4 && (
          ContainsAsciiMarker(header, bytesRead, "ftyp") ||
          (header[0] == 0x1A && header[1] == 0x45 && header[2] == 0xDF && header[3] == 0xA3) ||
          (ContainsAsciiMarker(header, bytesRead, "RIFF") && ContainsAsciiMarker(header, bytesRead, "AVI ")));
      }
      catch
      {
        return false;
      }
    }

    private static bool ContainsAsciiMarker(byte[] buffer, int length, string marker)
    {
      if (buffer == null || string.IsNullOrEmpty(marker) || length < marker.Length)
      {
        return false;
      }

      // Tries every start position inside the bytes read. With 64 bytes and a 4-character marker,
      // positions 0 to 60 are tested.
      for (var start = 0; start <= length - marker.Length; start++)
      {
        var matched = true;
        for (var offset = 0; offset < marker.Length; offset++)
        {
          if (buffer[start + offset] != (byte)marker[offset])
          {
            matched = false;
            break;
          }
        }

        if (matched)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Source is not set here. Earlier playback is stopped without collapsing the element, the
    /// spinner is shown, and the path is recorded; the scheduled refresh binds the source after
    /// layout.
    /// </summary>
    private bool TryPlayHistoryVideoFile(string filePath)
    {
      if (!IsUsableMediaFile(filePath))
      {
        ShowHistoryVideoError();
        return false;
      }

      try
      {
        var localPath = Path.GetFullPath(filePath);
        StopHistoryVideoPlayback(collapse: false);
        Img_LargePreview.Visibility = Visibility.Collapsed;
        ME_HistoryVideo.Visibility = Visibility.Visible;
        ShowHistoryVideoLoading();
        activeHistoryVideoPath = localPath;
        ScheduleHistoryVideoPresentationRefresh();
        return true;
      }
      catch (Exception)
      {
        ShowHistoryVideoError();
        return false;
      }
    }

    private void StopHistoryVideoPlayback(bool collapse = true)
    {
      // Incrementing the version cancels any queued presentation refresh. Setting Source to null
      // releases the file, so the cached video can be overwritten or deleted.
      Interlocked.Increment(ref historyVideoPresentationVersion);
      activeHistoryVideoPath = string.Empty;
      historyVideoPresentationPending = false;
      HideHistoryVideoLoading();
      if (collapse)
      {
        ME_HistoryVideo.Visibility = Visibility.Collapsed;
      }
      try { ME_HistoryVideo.Stop(); } catch (Exception) { }
      // 释放媒体后端占用的文件句柄，否则缓存文件会一直被占用。
      try { ME_HistoryVideo.Source = null; } catch (Exception) { }
    }

    private void SaveImages_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // 选项卡仍保留在可视树里，但用户离开该选项卡时不能继续播放视频。
      if (!IsVisible)
      {
        // Hiding only pauses the video; coming back to a visible control reschedules the
        // presentation so playback resumes from the bound source.
        if (isLargePreview && ME_HistoryVideo != null && ME_HistoryVideo.Visibility == Visibility.Visible)
        {
          try { ME_HistoryVideo.Pause(); } catch (Exception) { }
        }
        return;
      }

      if (historyVideoPresentationPending ||
          (isLargePreview && ME_HistoryVideo != null && ME_HistoryVideo.Visibility == Visibility.Visible))
      {
        ScheduleHistoryVideoPresentationRefresh();
      }
    }

    private void ScheduleHistoryVideoPresentationRefresh()
    {
      if (!isLargePreview ||
          ME_HistoryVideo == null ||
          ME_HistoryVideo.Visibility != Visibility.Visible ||
          !IsUsableMediaFile(activeHistoryVideoPath))
      {
        return;
      }

      // Each call gets a new version, so earlier queued refreshes become stale. The open
      // generation and the path are captured too, so a refresh cannot apply to a different video.
      // If the control is not loaded or not visible, only the pending flag is set.
      var refreshVersion = Interlocked.Increment(ref historyVideoPresentationVersion);
      var playbackGeneration = Interlocked.CompareExchange(ref cloudVideoOpenGeneration, 0, 0);
      var expectedPath = activeHistoryVideoPath;

      if (!IsLoaded || !IsVisible)
      {
        historyVideoPresentationPending = true;
        return;
      }

      historyVideoPresentationPending = false;

      // Runs in two passes: at Loaded priority once layout has run, then again at ContextIdle.
      // Each pass checks the captured values before it acts.
      Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
      {
        // 等第一轮布局完成后再设置视频源并开始播放。
        if (!CanRefreshHistoryVideoPresentation(refreshVersion, playbackGeneration, expectedPath))
        {
          return;
        }

        RefreshHistoryVideoPresentationCore(expectedPath);

        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
          if (CanRefreshHistoryVideoPresentation(refreshVersion, playbackGeneration, expectedPath))
          {
            // MediaElement 在第一帧可读之后仍可能调整 viewport，因此保留一个二次
            // 刷新机会，确保视频画到 G_LargePreview 内。
            RefreshHistoryVideoPresentationCore(expectedPath);
          }
        }));
      }));
    }

    private bool CanRefreshHistoryVideoPresentation(
      int refreshVersion,
      int playbackGeneration,
      string expectedPath)
    {
      // A refresh applies only if nothing newer was scheduled, the same open is current, the
      // preview and the element are visible, the path is unchanged (compared case-insensitively)
      // and the file still passes the header check.
      return refreshVersion == Interlocked.CompareExchange(ref historyVideoPresentationVersion, 0, 0) &&
        playbackGeneration == Interlocked.CompareExchange(ref cloudVideoOpenGeneration, 0, 0) &&
        isLargePreview &&
        IsLoaded &&
        IsVisible &&
        ME_HistoryVideo.Visibility == Visibility.Visible &&
        string.Equals(expectedPath, activeHistoryVideoPath, StringComparison.OrdinalIgnoreCase) &&
        IsUsableMediaFile(expectedPath);
    }

    private void RefreshHistoryVideoPresentationCore(string expectedPath)
    {
      try
      {
        var expectedSource = new Uri(expectedPath, UriKind.Absolute);
        // Source is assigned only when it differs, so the second pass re-lays out and plays
        // without reloading the media.
        if (ME_HistoryVideo.Source == null || !ME_HistoryVideo.Source.Equals(expectedSource))
        {
          ME_HistoryVideo.Source = expectedSource;
        }

        G_LargePreview?.InvalidateMeasure();
        G_LargePreview?.InvalidateArrange();
        ME_HistoryVideo.InvalidateMeasure();
        ME_HistoryVideo.InvalidateArrange();
        G_LargePreview?.UpdateLayout();
        ME_HistoryVideo.UpdateLayout();
        ME_HistoryVideo.InvalidateVisual();
        ME_HistoryVideo.Play();
        historyVideoPresentationPending = false;
      }
      catch (Exception)
      {
        // A failure marks this open stale so other callbacks for it stop, then reports the error.
        Interlocked.Increment(ref cloudVideoOpenGeneration);
        ShowHistoryVideoError();
      }
    }

    private void ME_HistoryVideo_MediaOpened(object sender, RoutedEventArgs e)
    {
      // Events from a MediaElement that the preview has since hidden are ignored.
      if (!isLargePreview || ME_HistoryVideo.Visibility != Visibility.Visible)
      {
        return;
      }

      showLoading(false);
      TBL_SyncStatus.Visibility = Visibility.Collapsed;
      HideHistoryVideoLoading();
      // Playback is rewound and started once the media opens; the MediaEnded handler below rewinds
      // again, so the video loops.
      ME_HistoryVideo.Position = TimeSpan.Zero;
      ME_HistoryVideo.Play();
    }

    private void ME_HistoryVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
      if (!isLargePreview || ME_HistoryVideo.Visibility != Visibility.Visible)
      {
        return;
      }

      try
      {
        ME_HistoryVideo.Position = TimeSpan.Zero;
        ME_HistoryVideo.Play();
      }
      catch (Exception)
      {
      }
    }

    private void ME_HistoryVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
      if (!isLargePreview || ME_HistoryVideo.Visibility != Visibility.Visible)
      {
        return;
      }

      // Failed playback cancels the open and releases the file, then falls back to the browser
      // player or the error message.
      Interlocked.Increment(ref cloudVideoOpenGeneration);
      showLoading(false);
      TBL_SyncStatus.Visibility = Visibility.Collapsed;
      StopHistoryVideoPlayback();

      if (TryOpenHistoryVideoInExternalPlayer())
      {
        return;
      }

      ShowHistoryVideoError();
    }

    private bool TryOpenHistoryVideoInExternalPlayer()
    {
      // Works only when the current item has a remote media URL. That URL and a language code
      // ("en" for en-US, otherwise "zh-cn") are escaped into the player's query string, and shell
      // execution opens it in the default browser. A launch failure returns false.
      if (imageItem == null || !CloudHistoryClassifier.TryGetRemoteMediaUri(imageItem.CloudUrl, out var mediaUri))
      {
        return false;
      }

      try
      {
        var language = LanguageManager.CurrentLanguage == "en-US" ? "en" : "zh-cn";
        var playerUrl = "https://video-player.example/sketchup/video-player.html?src=" +
          Uri.EscapeDataString(mediaUri.AbsoluteUri) +
          "&lang=" + Uri.EscapeDataString(language);
        Process.Start(new ProcessStartInfo
        {
          FileName = playerUrl,
          UseShellExecute = true
        });
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    private void ShowHistoryVideoLoading()
    {
      G_HistoryVideoLoading.Visibility = Visibility.Visible;
    }

    private void HideHistoryVideoLoading()
    {
      G_HistoryVideoLoading.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The preview stays open after the error; only the spinner, the status text and playback are
    /// cleared.
    /// </summary>
    private void ShowHistoryVideoError()
    {
      showLoading(false);
      TBL_SyncStatus.Visibility = Visibility.Collapsed;
      StopHistoryVideoPlayback();
      MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
    }

    private void ReindexCloudVideoItems()
    {
      // Keeps SelectedIdx equal to list position after an item is removed.
      for (int index = 0; index < cachedCloudVideoItems.Count; index++)
      {
        cachedCloudVideoItems[index].SelectedIdx = index;
      }
    }

    private void ModelHistoryCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      var item = (sender as FrameworkElement)?.DataContext as CloudModelHistoryItem;
      if (item == null)
      {
        return;
      }

      // Clicks are ignored while a page of model history is being fetched, as well as for records
      // without a positive id.
      if (item.Id <= 0 || isModelSyncing)
      {
        return;
      }

      OpenCloudModelHistoryItem(item);
      e.Handled = true;
    }

    private void OpenCloudModelHistoryItem(CloudModelHistoryItem item)
    {
      // Asks the server for the model's result URL, read from msg or else data. The model is
      // cached as modelcache/cloud/cloud_{id}.glb under the working directory, so a second open
      // skips the download. Each callback checks again that this open is the newest, the 3D tab is
      // active and the user is unchanged.
      var requestedUserToken = GetCurrentCloudHistoryUserToken();
      var openGeneration = Interlocked.Increment(ref cloudModelOpenGeneration);
      TXT_SyncStatus.Text = LanguageManager.GetString("History_Loading");
      TBL_SyncStatus.Visibility = Visibility.Visible;

      serverAPI.get_model_url(item.Id, (ResponseData resp) =>
      {
        if (openGeneration != Interlocked.CompareExchange(ref cloudModelOpenGeneration, 0, 0) ||
            currentMode != ViewMode.Model3D ||
            !string.Equals(requestedUserToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal))
        {
          return;
        }

        try
        {
          if (resp.isError || resp.GetInt("code") != 1)
          {
            throw new InvalidOperationException(LanguageManager.GetString("History_ResourceNotFound"));
          }

          var msg = resp.GetJObject("msg") ?? resp.GetJObject("data");
          var url = msg?["result_url"]?.ToString() ?? "";
          if (string.IsNullOrEmpty(url))
          {
            throw new InvalidOperationException(LanguageManager.GetString("History_ResourceNotFound"));
          }

          var modelCacheDir = Path.Combine(Environment.CurrentDirectory, "modelcache", "cloud");
          Directory.CreateDirectory(modelCacheDir);
          var modelPath = Path.Combine(modelCacheDir, $"cloud_{item.Id}.glb");
          if (File.Exists(modelPath))
          {
            PrepareAndOpenCloudModel(item, modelPath, requestedUserToken, openGeneration);
            return;
          }

          // The download goes through the accelerated host. A missing file afterwards counts as a
          // failure even if no error was reported.
          serverAPI.download(ConvertToOssAccelerateUrl(url), modelPath, (ResponseData downloadResp) =>
          {
            if (openGeneration != Interlocked.CompareExchange(ref cloudModelOpenGeneration, 0, 0) ||
                currentMode != ViewMode.Model3D ||
                !string.Equals(requestedUserToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal))
            {
              return;
            }

            if (downloadResp.isError || !File.Exists(modelPath))
            {
              TBL_SyncStatus.Visibility = Visibility.Collapsed;
              MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
              return;
            }

            PrepareAndOpenCloudModel(item, modelPath, requestedUserToken, openGeneration);
          });
        }
        catch (Exception ex)
        {
          TBL_SyncStatus.Visibility = Visibility.Collapsed;
          MessageBoxUtils.UCError(ex.Message, this);
        }
      });
    }

    private void PrepareAndOpenCloudModel(
      CloudModelHistoryItem item,
      string modelPath,
      string requestedUserToken,
      int openGeneration)
    {
      Task.Run(async () =>
      {
        // The preview image is saved next to the model as a .png and downloaded only once. A
        // failed download is ignored, and the model still opens through the 3D module with the
        // type mapped from api_type.
        var thumbnailPath = Path.ChangeExtension(modelPath, ".png");
        try
        {
          if (!File.Exists(thumbnailPath) && !string.IsNullOrEmpty(item.ThumbnailUrl))
          {
            var thumbnailBytes = await thumbnailHttpClient.GetByteArrayAsync(item.ThumbnailUrl);
            File.WriteAllBytes(thumbnailPath, thumbnailBytes);
          }
        }
        catch (Exception)
        {
          // 缩略图下载失败不影响模型打开。
        }

        SysUtils.RunOnMain(() =>
        {
          if (openGeneration != Interlocked.CompareExchange(ref cloudModelOpenGeneration, 0, 0) ||
              currentMode != ViewMode.Model3D ||
              !string.Equals(requestedUserToken, GetCurrentCloudHistoryUserToken(), StringComparison.Ordinal))
          {
            return;
          }

          TBL_SyncStatus.Visibility = Visibility.Collapsed;
          var mappedType = CloudHistoryClassifier.MapModelApiType(item.ApiType);
          var history = new HistoryModelItem(modelPath, mappedType);
          mainWindow?.setNavChecked("ThreeDModel");
          mainWindow?.M_ThreeDModel?.loadHistoryModel(history);
        });
      });
    }

    private void LoadCloudHistory(bool clearExisting = false)
    {
      var requestedUserToken = GetCurrentCloudHistoryUserToken();
      // Logged out: stale requests are cancelled, an empty result is recorded, and after a login
      // prompt the Image tab falls back to local files through initLocalImageItems.
      if (string.IsNullOrEmpty(requestedUserToken))
      {
        Interlocked.Increment(ref cloudHistoryGeneration);
        cachedCloudItems.Clear();
        MarkCloudHistoryLoaded("");
        SysUtils.RunOnMain(() =>
        {
          MessageBoxUtils.UCError(LanguageManager.GetString("History_PleaseLogin"), this);
          currentMode = ViewMode.Image;
          UpdateTabButtonStyle();
          // 没有登录态时恢复到本地历史，避免卡在空的"云端"视图
          initLocalImageItems();
        });
        return;
      }

      // Also returns when hasMoreCloudData is false, even for a clearing call, so callers that
      // want a reload set it to true first.
      if (isSyncing || !hasMoreCloudData)
      {
        return;
      }

      if (cloudDataLoaded &&
          !string.Equals(cloudHistoryUserToken, requestedUserToken, StringComparison.Ordinal))
      {
        clearExisting = true;
      }

      var requestedGeneration = clearExisting
        ? Interlocked.Increment(ref cloudHistoryGeneration)
        : Interlocked.CompareExchange(ref cloudHistoryGeneration, 0, 0);

      isSyncing = true;

      if (clearExisting)
      {
        cloudPageNo = 0;
        hasMoreCloudData = true;
        // Clearing runs on the UI thread because the collections are bound. Paging fields and
        // cache flags are reset at once, before the request goes out.
        SysUtils.RunOnMain(() =>
        {
          ResetVirtualizedHistoryOffset(ViewMode.Image);
          ImageItems.Clear();
          cachedCloudItems.Clear();
        });
        cloudDataLoaded = false;
        cloudHistoryLoadedAtUtc = DateTime.MinValue;
        cloudHistoryUserToken = requestedUserToken;
      }

      cloudPageNo++;
      SysUtils.RunOnMain(() =>
      {
        if (currentMode == ViewMode.Image)
        {
          TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadingPage"), cloudPageNo);
          TBL_SyncStatus.Visibility = Visibility.Visible;

          if (clearExisting)
          {
            showLoading(true);
          }
        }
      });

      serverAPI.get_sync_logs(cloudPageNo, (ResponseData resp) =>
      {

        try
        {

          if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
          {
            return;
          }

          if (resp.isError)
          {
            SysUtils.RunOnMain(() =>
            {
              if (currentMode == ViewMode.Image)
              {
                MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadFailed"), resp.ErrorInfo), this);
                TBL_SyncStatus.Visibility = Visibility.Collapsed;
                showLoading(false);
              }
            });
            isSyncing = false;
            return;
          }

          var code = 0;
          try
          {
            code = resp.GetInt("code");
          }
          catch (Exception)
          {
            // 忽略解析错误
          }

          // A 401 response carries a text msg instead of an array, so it is read as a string with
          // a generic fallback and reported as a request to log in again.
          if (code == 401)
          {
            // 401 响应里 msg 是字符串，直接按数组解析会失败。
            var errorMsg = LanguageManager.GetString("History_AuthFailed");
            try
            {
              var rawMsg = resp.GetString("msg");
              if (!string.IsNullOrEmpty(rawMsg))
              {
                errorMsg = rawMsg;
              }
            }
            catch
            {
              // 字段缺失或类型不符——保留通用兜底提示。
            }
            SysUtils.RunOnMain(() =>
            {
              if (currentMode == ViewMode.Image)
              {
                MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadFailedRelogin"), errorMsg), this);
                TBL_SyncStatus.Visibility = Visibility.Collapsed;
                showLoading(false);
              }
            });
            isSyncing = false;
            return;
          }


          if (code == 1)
          {
            var msgArray = resp.GetArray("msg");
            // An empty page ends paging. On page 1 it means there are no cloud images, and the
            // status text is hidden after two seconds.
            if (msgArray == null || msgArray.Count == 0)
            {
              hasMoreCloudData = false;
              SysUtils.RunOnMain(() =>
              {
                if (currentMode == ViewMode.Image)
                {
                  var noDataText = cloudPageNo == 1 ? LanguageManager.GetString("History_NoCloudImages") : LanguageManager.GetString("History_NoMoreData");
                  TXT_SyncStatus.Text = noDataText;
                  showLoading(false);
                  ToggleImgList(); // 确保空状态文字显示

                  // 2秒后自动隐藏提示
                  Task.Delay(2000).ContinueWith(_ => SysUtils.RunOnMain(() =>
                  {
                    if (currentMode == ViewMode.Image)
                    {
                      TBL_SyncStatus.Visibility = Visibility.Collapsed;
                    }
                  }));
                }
              });
            if (IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
            {
              MarkCloudHistoryLoaded(requestedUserToken);
            }
            return;
          }

            if (msgArray.Count < CloudHistoryPageSize)
            {
              // 这里比较"接口返回的 raw 条数"，而不是"追加成功的历史条数"。
              // 图片分支丢弃视频、图片下载失败都不能让继续翻页变成死循环。
              hasMoreCloudData = false;
            }

            // The cache is marked loaded as soon as the page is handed over, before its thumbnails
            // arrive. The start index is only provisional, since SelectedIdx is reassigned when
            // each item is added.
            var pageItems = msgArray.ToList();
            ProcessCloudItemsAsync(pageItems, cachedCloudItems.Count, requestedUserToken, requestedGeneration);
            if (IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
            {
              MarkCloudHistoryLoaded(requestedUserToken);
            }
          }
          else
          {
            var errorMsg = LanguageManager.GetString("History_SyncFailed");
            try
            {
              var rawMsg = resp.GetString("msg");
              if (!string.IsNullOrEmpty(rawMsg))
              {
                  errorMsg = rawMsg;
              }
            }
            catch
            {
              errorMsg = "服务器返回异常数据: " + resp.RawData;
            }

            SysUtils.RunOnMain(() =>
            {
              if (currentMode == ViewMode.Image)
              {
                MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadFailed"), errorMsg), this);
                TBL_SyncStatus.Visibility = Visibility.Collapsed;
                showLoading(false);
              }
            });
          }
        }
        catch (Exception ex)
        {

          // 处理其他异常
          SysUtils.RunOnMain(() =>
            {
              if (currentMode == ViewMode.Image)
              {
                MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadError"), ex.Message), this);
                TBL_SyncStatus.Visibility = Visibility.Collapsed;
                showLoading(false);
              }
            });
        }
        finally
        {
          isSyncing = false;
          // A stale response clears only the syncing flag. If the Image tab is still showing,
          // RefreshCloudHistoryIfExpired reloads it when the cache is stale, so quick tab
          // switching does not leave it empty.
          if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
          {
            SysUtils.RunOnMain(() =>
            {
              // 请求期间用户切分类/切账号时，当前请求可能是旧数据。
              // 但如果当前分类仍选中，数据仍应在新鲜度窗口内，不能因为短时间连续切换而永久停在空列表。
              if (currentMode == ViewMode.Image && IsVisible && !isLargePreview)
              {
                RefreshCloudHistoryIfExpired();
              }
            });
          }
        }
      });
    }

    private string GetThumbnailUrl(string originalUrl)
    {
      // The URL is accelerated first. For object-storage hosts the query is removed and a resized
      // copy is requested that fits within 600 x 600 at quality 85; other hosts get the full image
      // URL back.
      if (string.IsNullOrEmpty(originalUrl)) return originalUrl;

      // 首先转换为加速URL
      var accelerateUrl = ConvertToOssAccelerateUrl(originalUrl);

      // 阿里云 OSS 缩略图参数（大幅减小网络流量）
      if (accelerateUrl.Contains("aliyuncs.com") || accelerateUrl.Contains("oss-"))
      {
        // 提取基础 URL（去掉已有的查询参数）
        var baseUrl = accelerateUrl.Split('?')[0];
        var thumbnailUrl = $"{baseUrl}?x-oss-process=image/resize,m_lfit,w_600,h_600/quality,q_85";
        return thumbnailUrl;
      }

      // 如果不是阿里云 OSS，返回加速URL
      return accelerateUrl;
    }

    private string ConvertToOssAccelerateUrl(string url)
    {
      if (string.IsNullOrEmpty(url)) return url;

      // 处理阿里云OSS URL转换为加速域名
      // 支持多种阿里云OSS地域格式，使用正则表达式匹配并替换
      if (url.Contains(".oss-cn-") && url.Contains(".aliyuncs.com"))
      {
        // 使用正则表达式替换地域特定的OSS端点为加速端点
        // 匹配模式: .oss-cn-[地域].aliyuncs.com 替换为 .oss-accelerate.aliyuncs.com
        url = System.Text.RegularExpressions.Regex.Replace(url,
            @"\.oss-cn-[a-z]+\.aliyuncs\.com",
            ".oss-accelerate.aliyuncs.com");
      }

      return url;
    }

    private void ProcessCloudItemsAsync(List<JToken> rawItems, int startIndex, string requestedUserToken, int requestedGeneration)
    {
      // Waits on the semaphore so pages are processed one after another. The spinner is hidden
      // before the first thumbnail, and the current request is checked before each step and after
      // each download.
      Task.Run(async () =>
      {
        await cloudProcessSemaphore.WaitAsync();

        try
        {
          if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
          {
            return;
          }

          SysUtils.RunOnMain(() =>
          {
            if (IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration) && currentMode == ViewMode.Image)
            {
              showLoading(false);
              ToggleImgList();
            }
          });

          int successCount = 0;
          int totalCount = rawItems.Count;
          int currentIndex = 0;

          foreach (var _item in rawItems)
          {
            if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
            {
              return;
            }

            currentIndex++;

            // 获取数据
            string imgUrl, genType;
            long addTime;
            string taskId;
            try
            {
              imgUrl = _item["img_url"]?.ToString() ?? "";
              genType = _item["gen_type"]?.ToString() ?? "";
              addTime = _item["add_time"]?.ToObject<long>() ?? 0L;
              taskId = _item["task_id"]?.ToString() ?? "";

              if (string.IsNullOrEmpty(imgUrl)) continue;
              // Records with no URL, or that the classifier marks as video, are left out of the
              // image tab.
              if (CloudHistoryClassifier.IsVideoRecord(imgUrl, genType)) continue;
              // 在UI线程中更新简单的进度文本
              SysUtils.RunOnMain(() =>
              {
                if (IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration) && currentMode == ViewMode.Image)
                {
                  TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadingProgress"), currentIndex, totalCount);
                }
              });

              // 将原图URL转换为加速URL（新的OSS域名）
              var accelerateImgUrl = ConvertToOssAccelerateUrl(imgUrl);

              // The full-size URL goes into the item for preview and original download, while Path
              // gets the downloaded thumbnail. Items whose thumbnail fails are dropped and do not
              // count toward successCount.
              var cloudItem = new ImageItem(accelerateImgUrl, taskId, addTime, false, startIndex + successCount);

              // 获取缩略图URL并下载缩略图
              var thumbnailUrl = GetThumbnailUrl(accelerateImgUrl);

              // 异步下载缩略图
              var localPath = await DownloadThumbnailAsync(thumbnailUrl, taskId);
              if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
              {
                return;
              }

              if (!string.IsNullOrEmpty(localPath))
              {
                cloudItem.Path = localPath;
                successCount++;

                // 添加到UI集合
                SysUtils.RunOnMain(() =>
                {
                  if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
                  {
                    return;
                  }

                  // 使用缓存索引而不是UI集合索引，避免multi-threading导致的索引错位
                  cloudItem.SelectedIdx = cachedCloudItems.Count;
                  cachedCloudItems.Add(cloudItem);

                  // 如果当前正在显示云端模式，立即添加到UI
                  if (currentMode == ViewMode.Image)
                  {
                    ImageItems.Add(cloudItem);
                    ToggleImgList();
                  }
                });
              }
            }
            catch (Exception)
            {
              continue; // 跳过有问题的数据项，继续处理下一个
            }
          }

          // 最终进度更新
          SysUtils.RunOnMain(() =>
          {
            if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
            {
              return;
            }

            if (currentMode == ViewMode.Image)
            {
              // Reports how many items were added out of the page, then hides the status two
              // seconds later if the request is still current.
              TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadedImages"), successCount);
            }
          });

          // 等待一下再隐藏同步状态
          await Task.Delay(2000);

          SysUtils.RunOnMain(() =>
          {
            if (!IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration))
            {
              return;
            }

            if (currentMode == ViewMode.Image)
            {
              TBL_SyncStatus.Visibility = Visibility.Collapsed;
            }
          });
        }
        catch (Exception ex)
        {
          // 处理整体异常
          SysUtils.RunOnMain(() =>
          {
            if (IsCloudHistoryRequestCurrent(requestedUserToken, requestedGeneration) && currentMode == ViewMode.Image)
            {
              MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadError"), ex.Message), this);
              TBL_SyncStatus.Visibility = Visibility.Collapsed;
              showLoading(false);
            }
          });
        }
        finally
        {
          cloudProcessSemaphore.Release();
        }
      });
    }

    // 使用共享HttpClient提高性能
    private static readonly HttpClient thumbnailHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The cache name is built from the task id and ThumbnailVersion, and an existing file is
    /// returned without a download. The write runs on the thread pool. Any failure returns null,
    /// which callers treat as "no thumbnail".
    /// </summary>
    private async Task<string> DownloadThumbnailAsync(string url, string taskId)
    {
      if (string.IsNullOrEmpty(url)) return null;

      try
      {
        // 生成本地文件名: 使用task_id确保唯一性
        var fileName = $"cloud_{taskId}_{ThumbnailVersion}.jpg";
        var localPath = Path.Combine(cloudCachePath, fileName);
        if (File.Exists(localPath))
        {
          return localPath; // 缓存命中
        }

        // 从网络下载
        var imageData = await thumbnailHttpClient.GetByteArrayAsync(url);

        // 异步保存文件，避免阻塞
        await Task.Run(() => File.WriteAllBytes(localPath, imageData));

        return localPath;
      }
      catch (Exception)
      {
        // 忽略下载失败的错误
        return null;
      }
    }
    /// <summary>
    /// 将当前模式的列表缓存到对应的缓存变量中（确保独立）
    /// </summary>
    private void CacheCloudItems()
    {
      // The Image tab keeps a copied list. The Video tab refills its cache in place because that
      // field is readonly. Other modes do not use ImageItems.
      if (currentMode == ViewMode.Image)
      {
        cachedCloudItems = ImageItems.ToList();
      }
      else if (currentMode == ViewMode.Video)
      {
        cachedCloudVideoItems.Clear();
        cachedCloudVideoItems.AddRange(ImageItems);
      }
    }

    /// <summary>
    /// 尝试从云端缓存恢复列表
    /// </summary>
    private bool TryRestoreCloudItemsFromCache()
    {
      // A cache loaded for another user, or never loaded, is not restored. An unchanged sequence
      // skips the rebuild so the list does not flicker or lose its scroll position.
      if (!IsCloudHistoryCacheForCurrentUser())
      {
        return false;
      }

      if (!ImageItems.SequenceEqual(cachedCloudItems))
      {
        ImageItems.Clear();
        foreach (var item in cachedCloudItems)
        {
          ImageItems.Add(item);
        }
      }

      ToggleImgList();
      TBL_SyncStatus.Visibility = Visibility.Collapsed;
      RestoreVirtualizedHistoryOffset(ViewMode.Image);
      return true;
    }
    #endregion
    #endregion

    /// <summary>
    /// Anchor item key, raw row offset and the fraction of the anchor row scrolled past, as
    /// captured by CaptureVirtualizedHistoryOffset.
    /// </summary>
    private sealed class HistoryScrollState
    {
      public string StableItemKey { get; set; }
      public double LogicalOffset { get; set; }
      public double IntraRowOffset { get; set; }
    }

    private enum ViewMode
    {
      /// <summary>
      /// Image is the zero value, so currentMode starts in Image before doInit assigns it.
      /// </summary>
      Image = 0,
      Model3D = 1,
      Video = 2,
      Other = 3,
    }
  }
}
