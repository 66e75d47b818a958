/*
 * Runs single-image Trellis 3D generation and shows the resulting GLB model in an embedded
 * Chromium viewer. doInit connects once to the shared task services. doGenModel hands a run
 * context to the task coordinator, and the coordinator's JobChanged events are filtered by the
 * active job key and the current account, then mapped onto the log text, progress bar and panel
 * visibility by ApplyTrellisJobToLegacyUi. A bundled example model is first shown as a lightweight
 * preview, and the browser is created only through loadModel, when the example is opened
 * interactively or a result or history item is reloaded. cur_model_file and cur_model_url name the
 * model that fullscreen, saving and dragging act on, and stop unhooks events and disposes the
 * browser.
 */
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using AIDesktopTools.Elements;
using System.Collections.Generic;
using AIDesktopTools.Windows;
using AIDesktopTools.Modules.ThreeDWorkspace;
using ModelPickOption = AIDesktopTools.Utils.MessageBoxUtils.PickOption;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// TDM_FalTrellis.xaml 的交互逻辑
    /// </summary>
    public partial class TDM_FalTrellis : UserControl, INotifyPropertyChanged, IThreeDGenerationStatus
    {
        /// <summary>
        /// Written by reloadModel and reset in Browser_FrameLoadEnd after every viewer page load.
        /// </summary>
        private bool isLoadHistory = false;
        /// <summary>
        /// True from the moment a run starts or an active job is rebound until updateParentBtn
        /// clears it; showModel reads it to pick the waiting or generating layout.
        /// </summary>
        public bool isGening = false;
        /// <summary>
        /// Seconds counted by progressTimer since the last startProgressTimer call; it is turned
        /// into a simulated percentage against simPercentBase.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// Created lazily by startProgressTimer and reused for every later run.
        /// </summary>
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Delays the start of a drag-out of the model file after the save image is pressed.
        /// </summary>
        private DispatcherTimer dragTimer;
        /// <summary>
        /// The image that was pressed last; createFileDrag uses it as the drag source.
        /// </summary>
        private Image curImgThumb;
        private ThreeDModel threeDModel;
        /// <summary>
        /// Receives Running, Succeeded and Failed notifications for the "trellis_single" mode.
        /// </summary>
        private IThreeDShellHost runStateHost;

        /// <summary>
        /// Used here only to download a remote model when saving as GLB.
        /// </summary>
        private FalTrellisAPI falTrellisAPI;
        private ThreeDTaskCoordinator taskCoordinator;
        private TrellisSingleRunner trellisRunner;
        /// <summary>
        /// Key of the job this control displays; coordinator events for any other key are ignored,
        /// and null means no job is followed.
        /// </summary>
        private ThreeDJobKey? activeJobKey;
        /// <summary>
        /// Status last applied to the UI, compared with the next status so that one-shot steps
        /// (starting the timer, reloading the model, showing an error) run only on a real
        /// transition and not on every repeated JobChanged event.
        /// </summary>
        private ThreeDJobStatus? lastUiJobStatus;
        /// <summary>
        /// Incremented before each run and passed into the run context.
        /// </summary>
        private int observationVersion;

        private ChromiumWebBrowser browser;
        /// <summary>
        /// Volatile because Browser_JavascriptMessageReceived reads it before marshalling to the
        /// dispatcher; true while the example model is being opened in the live browser.
        /// </summary>
        private volatile bool isDefaultModelInteractiveLoad = false;
        /// <summary>
        /// True between the example button click and its idle-priority callback, so repeated clicks
        /// in that window are ignored.
        /// </summary>
        private bool defaultModelLoadScheduled = false;

        /// <summary>
        /// Tracks whether the fullscreen viewer is open; it is flipped by the fullscreen window's
        /// opened and closed events.
        /// </summary>
        private bool isFullScreenMode = false;

        // PropertyChanged事件
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raises PropertyChanged for bindings that use this control as their DataContext.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TDM_FalTrellis()
        {
            InitializeComponent();
            // Lets bindings in the XAML resolve against members of this control itself.
            this.DataContext = this;
        }

        // 标记是否已初始化
        private bool isFirstInit = true;
        /// <summary>
        /// Local path of the model being shown or saved, or empty when none. It is set by the
        /// example model, a finished job, a history load and a successful GLB download.
        /// </summary>
        private string cur_model_file = "";
        /// <summary>
        /// Remote model address; fullscreen and GLB saving fall back to it when no local file
        /// exists.
        /// </summary>
        private string cur_model_url = "";
        /// <summary>
        /// Number of one-second ticks mapped to 100%: after 90 ticks the bar shows 50, and the last
        /// update is at 170 ticks (94%) because 171 ticks round to 95, which is not shown.
        /// </summary>
        private int simPercentBase = 180;
        public bool IsGenerating => isGening;
        /// <summary>
        /// Must run before Img_SaveModel_MouseLeftButtonDown is used, because dragTimer is only
        /// created here; every call after the first only re-attaches the host.
        /// </summary>
        public void doInit(ThreeDModel threeDModel)
        {
            // Attached before the first-init check so that a repeated call still updates which
            // host receives run-state notifications.
            AttachRunStateHost(threeDModel);
            if (!isFirstInit)
            {
                return;
            }

            this.threeDModel = threeDModel;

            // API, runner and coordinator come from the shared ThreeDTaskServices objects, and the
            // same coordinator is queried below for the account's existing jobs.
            var runtime = ThreeDTaskServices.TrellisSingle;
            falTrellisAPI = runtime.Api;
            trellisRunner = runtime.Runner;
            taskCoordinator = ThreeDTaskServices.Coordinator;
            // These two subscriptions are removed again only in stop.
            taskCoordinator.JobChanged += TaskCoordinator_JobChanged;
            ThreeDTaskServices.HistoryNotifier.ResultAvailable += HistoryNotifier_ResultAvailable;

            TB_GenWaiting.Text = LanguageManager.GetString("TDM_UploadAndRun");

            // 加载默认模型
            loadDefaultModel();

            // 拖放定时器，延时点击事件，否则影响双击
            dragTimer = new DispatcherTimer();
            // The tick stops the timer first so that each press starts at most one drag.
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            // The drag begins 300 ms after the mouse press.
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            isFirstInit = false;
            // Runs last, after timers and handlers exist, so that a trellis_single job already
            // active for this account is shown with its current status.
            BindActiveTrellisJobForCurrentAccount();
        }

        internal void AttachRunStateHost(IThreeDShellHost host)
        {
            runStateHost = host;
        }

        /// <summary>
        /// Scans from the end of the coordinator's list, so the last matching active entry wins.
        /// Any failure, such as the account lookup throwing, is only traced and leaves the UI idle.
        /// </summary>
        private void BindActiveTrellisJobForCurrentAccount()
        {
            try
            {
                var accountId = ThreeDAccountIdentity.GetCurrentAccountId();
                var jobs = taskCoordinator.GetJobsForAccount(accountId);
                ThreeDJobState activeJob = null;
                for (var i = jobs.Count - 1; i >= 0; i--)
                {
                    // Only jobs of mode "trellis_single" that are still active qualify; jobs of
                    // other modes for the same account are skipped.
                    if (jobs[i].IsActive && string.Equals(jobs[i].ModeId, "trellis_single", StringComparison.Ordinal))
                    {
                        activeJob = jobs[i];
                        break;
                    }
                }

                if (activeJob == null)
                {
                    return;
                }

                activeJobKey = activeJob.Key;
                // Cleared so that ApplyTrellisJobToLegacyUi treats the job's current status as a
                // fresh transition; for example, a Pending job starts the progress timer.
                lastUiJobStatus = null;
                isGening = true;
                // isGening is set first because showModel picks the generating text and progress
                // bar from it.
                showModel(false);
                toggleGeningView(true);
                runStateHost?.NotifyRunStateChanged("trellis_single", ThreeDRunState.Running);
                ApplyTrellisJobToLegacyUi(activeJob);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Unable to bind active Trellis job: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the whole log text rather than appending, so consecutive calls overwrite each
        /// other. A non-empty input has "|" turned into line breaks and gets a trailing newline
        /// ("a|b" becomes "a\nb\n"), while an empty input clears the box. Dispatcher.Invoke lets it
        /// be called from any thread.
        /// </summary>
        private void updateLogs(string logs)
        {
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs += "\n";
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Expects doInit to have set threeDModel already, since the panel width is copied from it.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 设置宽度
            SP_Panel.Width = threeDModel.ActualWidth;
        }

        /// <summary>
        /// Starts a copy drag of the current local model file from the pressed image; nothing
        /// happens when the file does not exist. DoDragDrop blocks until the drop ends.
        /// </summary>
        private void createFileDrag()
        {
            if (File.Exists(cur_model_file))
            {
                var dragData = new DataObject(DataFormats.FileDrop, new[]
                {
                    cur_model_file
                });
                System.Windows.DragDrop.DoDragDrop(
                    curImgThumb,
                    dragData,
                    DragDropEffects.Copy);
            }
        }

        // 文件拖入进入
        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, and they show the copy cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Calls the page's resetView function; this does nothing while no browser exists, and
            // the page function returns early when no model is loaded.
            browser?.ExecuteScriptAsync("resetView()");
        }

        private void Btn_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isFullScreenMode)
            {
                enterFullScreen();
            }
            else
            {
                exitFullScreen();
            }
        }

        /// <summary>
        /// Needs either a remote address or an existing local file, and prefers the local file when
        /// both are present. The handlers are added to static events on ThreeDModelFullWindow, so
        /// this control stays subscribed until OnFullScreenClosed removes them.
        /// </summary>
        private void enterFullScreen()
        {
            if (string.IsNullOrEmpty(cur_model_url))
            {
                if (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file))
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirstFullscreen"), this);
                    return;
                }
            }

            var owner = Window.GetWindow(this);

            string localFilePath = null;
            string remoteUrl = null;

            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
            {
                localFilePath = cur_model_file;
            }
            else if (!string.IsNullOrEmpty(cur_model_url))
            {
                remoteUrl = cur_model_url;
            }

            var htmlContent = GetModelViewerHtml();

            // Each open adds one subscription, and the matching close removes it, so open and
            // close must stay paired to avoid duplicate handlers.
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;

            ThreeDModelFullWindow.ShowModel(owner, htmlContent, remoteUrl, localFilePath);
        }

        /// <summary>
        /// Only runs the closed handler, which resets the icon and unsubscribes; it does not call
        /// into ThreeDModelFullWindow.
        /// </summary>
        private void exitFullScreen()
        {
            OnFullScreenClosed();
        }

        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            // The icon is swapped through the dispatcher because the event may be raised away from
            // the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (System.Windows.Media.ImageSource)this.FindResource("full_screen2");
            });
        }

        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (System.Windows.Media.ImageSource)this.FindResource("full_screen");
            });

            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        /// <summary>
        /// Starts a new generation for one uploaded image. If doInit has not run, it fetches the
        /// runner and coordinator directly. The current model is cleared first, so saving and
        /// fullscreen refuse until a result arrives. Errors while building the run context are
        /// caught here, and errors from the run itself are handled in ObserveTrellisJobAsync.
        /// </summary>
        public void doGenModel(string selected_upfile)
        {
            if (trellisRunner == null || taskCoordinator == null)
            {
                var compatibilityRuntime = ThreeDTaskServices.TrellisSingle;
                falTrellisAPI = compatibilityRuntime.Api;
                trellisRunner = compatibilityRuntime.Runner;
                taskCoordinator = ThreeDTaskServices.Coordinator;
            }

            isGening = true;
            // isGening is set before showModel so that the generating layout is chosen.
            runStateHost?.NotifyRunStateChanged("trellis_single", ThreeDRunState.Running);

            // 恢复显示旋转Logo以及日志文字
            showModel(false);
            cur_model_file = "";
            cur_model_url = "";

            // 切换界面显示状态logs
            toggleGeningView(true);
            // 打印日志
            updateLogs(LanguageManager.GetString("ThreeD_Trellis_ProcessingImg"));
            // Overwrites the previous log line, because updateLogs replaces the text.
            updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitting"));
            try
            {
                var accountId = ThreeDAccountIdentity.GetCurrentAccountId();
                // The snapshot holds exactly one input file.
                var snapshot = new ThreeDInputSnapshot(new[] { selected_upfile });
                // Each run gets a fresh job id (a Guid as 32 hex digits without hyphens) and the
                // next observation version.
                var context = ThreeDRunContext.Create(
                    accountId,
                    Guid.NewGuid().ToString("N"),
                    "trellis_single",
                    snapshot,
                    ++observationVersion,
                    ThreeDAccountIdentity.GetCurrentAuthenticationToken());
                // The key is stored before observation starts so that JobChanged events from this
                // run are accepted.
                activeJobKey = context.Key;
                lastUiJobStatus = null;
                ObserveTrellisJobAsync(context);
            }
            catch (Exception ex)
            {
                isGening = false;
                toggleGeningView(false);
                updateParentBtn(ThreeDRunState.Failed);
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SubmitFailed") + "\n" + ex.Message, this);
            }
        }

        /// <summary>
        /// Async void, so callers do not wait for it. It awaits the coordinator with no
        /// cancellation, and a non-null result needs no work here, because progress and success
        /// reach the UI through JobChanged. A null result shows a failure only if this run is still
        /// the active job.
        /// </summary>
        private async void ObserveTrellisJobAsync(ThreeDRunContext context)
        {
            try
            {
                var result = await taskCoordinator.RunAsync(
                    context,
                    trellisRunner,
                    System.Threading.CancellationToken.None);
                if (result != null)
                {
                    return;
                }

                SysUtils.RunOnMain(() =>
                {
                    // Skips the failure UI when another run has taken over activeJobKey in the
                    // meantime.
                    if (!activeJobKey.HasValue || !activeJobKey.Value.Equals(context.Key))
                    {
                        return;
                    }

                    activeJobKey = null;
                    toggleGeningView(false);
                    updateParentBtn(ThreeDRunState.Failed);
                    MessageBoxUtils.UCError(LanguageManager.GetString("TDM_Generating"), this);
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Trellis coordinator run failed: " + ex.Message);
                SysUtils.RunOnMain(() =>
                {
                    toggleGeningView(false);
                    updateParentBtn(ThreeDRunState.Failed);
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_GenFailed") + ex.Message, this);
                });
            }
        }

        /// <summary>
        /// The event carries no job information, so the active key is looked up on every change.
        /// Jobs belonging to another account, or an account lookup that throws, are ignored. The UI
        /// update is then marshalled to the main thread.
        /// </summary>
        private void TaskCoordinator_JobChanged(object sender, EventArgs e)
        {
            if (!activeJobKey.HasValue || taskCoordinator == null)
            {
                return;
            }

            if (!taskCoordinator.TryGet(activeJobKey.Value, out var job))
            {
                return;
            }

            string currentAccountId;
            try
            {
                currentAccountId = ThreeDAccountIdentity.GetCurrentAccountId();
            }
            catch
            {
                return;
            }

            if (!StringComparer.Ordinal.Equals(job.AccountId, currentAccountId))
            {
                return;
            }

            SysUtils.RunOnMain(() => ApplyTrellisJobToLegacyUi(job));
        }

        /// <summary>
        /// Maps coordinator job statuses onto the log, progress bar and panels. The key is checked
        /// again because a newer run may have replaced it before this ran on the main thread.
        /// Repeated events with the same status are treated differently per status, using the
        /// previous status.
        /// </summary>
        private void ApplyTrellisJobToLegacyUi(ThreeDJobState job)
        {
            if (!activeJobKey.HasValue || !activeJobKey.Value.Equals(job.Key))
            {
                return;
            }

            var previousStatus = lastUiJobStatus;
            lastUiJobStatus = job.Status;
            switch (job.Status)
            {
                case ThreeDJobStatus.Submitting:
                    updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitting"));
                    break;

                case ThreeDJobStatus.Pending:
                case ThreeDJobStatus.Processing:
                    // The timer starts and "submitted" is logged only when entering the waiting
                    // phase; for example, Submitting→Pending starts it, but Pending→Processing
                    // does not restart it.
                    if (previousStatus != ThreeDJobStatus.Pending
                        && previousStatus != ThreeDJobStatus.Processing)
                    {
                        startProgressTimer();
                        updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitted"));
                    }

                    // The queue text is added only for a positive queue position; position 0 gives
                    // an empty string.
                    var queueText = job.QueuePosition > 0
                        ? string.Format(LanguageManager.GetString("ThreeD_Trellis_QueuePos"), job.QueuePosition)
                        : string.Empty;
                    var statusText = job.Status == ThreeDJobStatus.Pending
                        ? LanguageManager.GetString("ThreeD_Trellis_StatusPending")
                        : LanguageManager.GetString("ThreeD_Trellis_StatusProcessing");
                    // The waiting message is filled with the status text, the elapsed seconds and
                    // the queue text, and the time estimate follows after a blank line.
                    updateLogs(string.Format(
                        LanguageManager.GetString("ThreeD_Trellis_WaitingMsg"),
                        statusText,
                        job.ElapsedSeconds,
                        queueText)
                        + "\n\n" + LanguageManager.GetString("ThreeD_Trellis_TimeEstimate"));
                    break;

                case ThreeDJobStatus.Finalizing:
                    // Stops the simulated progress and jumps the bar to 100 while the result is
                    // being finalized.
                    progressTimer?.Stop();
                    PB_Status.Progress = 100;
                    updateLogs(LanguageManager.GetString("ThreeD_Trellis_GenDone"));
                    break;

                case ThreeDJobStatus.Succeeded:
                    // Runs only once per success and only when a result is present.
                    if (previousStatus == ThreeDJobStatus.Succeeded || job.Result == null)
                    {
                        break;
                    }
                    // The finished model's local path becomes the current model, and reloadModel
                    // then shows it in the viewer; activeJobKey stays set.
                    cur_model_file = job.Result.ViewerPayload.PrimaryModelPath;
                    cur_model_url = string.Empty;
                    updateLogs(LanguageManager.GetString("ThreeD_Trellis_DownloadDone"));
                    toggleGeningView(false);
                    updateParentBtn(ThreeDRunState.Succeeded);
                    reloadModel();
                    break;

                case ThreeDJobStatus.Failed:
                case ThreeDJobStatus.TimedOut:
                    // Failed and TimedOut count as one terminal group, so a switch between them
                    // does not show a second error.
                    if (previousStatus == ThreeDJobStatus.TimedOut
                        || previousStatus == ThreeDJobStatus.Failed)
                    {
                        break;
                    }
                    toggleGeningView(false);
                    updateParentBtn(ThreeDRunState.Failed);
                    ShowTrellisJobError(job);
                    break;
            }
        }

        /// <summary>
        /// Chooses the error text from the job's error code: a timeout has its own message, a
        /// submission failure adds the detail on a new line, and a finalization failure appends the
        /// detail directly. Any other code uses the generic text, or "unknown error" when the
        /// detail is empty.
        /// </summary>
        private void ShowTrellisJobError(ThreeDJobState job)
        {
            if (job.ErrorCode == "query_timed_out")
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_Timeout"), this);
                return;
            }

            if (job.ErrorCode == "submission_failed")
            {
                MessageBoxUtils.UCError(
                    LanguageManager.GetString("ThreeD_Trellis_SubmitFailed")
                    + "\n" + job.Error,
                    this);
                return;
            }

            if (job.ErrorCode == "finalization_failed")
            {
                MessageBoxUtils.UCError(
                    LanguageManager.GetString("ThreeD_Trellis_DownloadFailed")
                    + job.Error,
                    this);
                return;
            }

            MessageBoxUtils.UCError(
                LanguageManager.GetString("ThreeD_Trellis_GenFailed")
                + (string.IsNullOrEmpty(job.Error) ? LanguageManager.GetString("ThreeD_Trellis_UnknownError") : job.Error),
                this);
        }

        /// <summary>
        /// Only trellis_single results refresh the history list; the list is rebuilt on the main
        /// thread through its doInit.
        /// </summary>
        private void HistoryNotifier_ResultAvailable(object sender, ThreeDResultEventArgs e)
        {
            if (e.Result == null || e.Result.ModeId != "trellis_single")
            {
                return;
            }

            SysUtils.RunOnMain(() => threeDModel?.C_TDM_GenHistory?.doInit(threeDModel));
        }

        /// <summary>
        /// The parameter hides the field inside the lambda. With isLoadHistory true and a history
        /// item selected, that item's file becomes the current model. The browser is created on the
        /// first call and otherwise reloaded with fresh HTML. Either way Browser_FrameLoadEnd then
        /// loads cur_model_file.
        /// </summary>
        public void reloadModel(bool isLoadHistory = false)
        {
            this.isLoadHistory = isLoadHistory;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Cleared first so that later page messages are no longer treated as the example
                // load, and so that the preview overlay is hidden.
                isDefaultModelInteractiveLoad = false;
                SetDefaultModelPreviewVisible(false);

                if (isLoadHistory && threeDModel.historyModelItem != null)
                {
                    this.cur_model_file = threeDModel.historyModelItem.FilePath;
                    this.cur_model_url = "";
                    Trace.WriteLine("加载历史模型: " + this.cur_model_file);
                }

                CefSharpUtils.Init(this);
                if (this.browser == null)
                {
                    loadModel();
                }
                else
                {
                    var html = GetModelViewerHtml();
                    // Uses the same base address as loadModel.
                    this.browser.LoadHtml(html, "local://app/viewer/");
                }
                showModel(true);
            }));
        }

        // 默认模型文件路径
        private string default_model_path = "";

        // 加载默认示例模型（仅预设路径，不加载浏览器）
        private void loadDefaultModel()
        {
            // The first existing path wins, in this order: working directory web, working
            // directory Resource\Assets, then the same two under the application base directory.
            string[] candidates = {
                System.Environment.CurrentDirectory + "\\web\\Trellis_example.glb",
                System.Environment.CurrentDirectory + "\\Resource\\Assets\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "web\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "Resource\\Assets\\Trellis_example.glb"
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    default_model_path = candidate;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                // Setting the example as the current model lets save and fullscreen work before
                // any generation; the browser is not created here.
                cur_model_file = default_model_path;
                cur_model_url = "";
                Trace.WriteLine("默认示例模型已准备，等待用户打开交互预览: " + default_model_path);
                ShowDefaultModelPreview();
            }
            else
            {
                // Lists every checked path, to make a missing example file easy to locate.
                Trace.WriteLine("默认示例模型不存在，已检查路径: " + string.Join(", ", candidates));
            }
        }

        /// <summary>
        /// Returns to the lightweight example preview: it clears the load flags, re-enables the
        /// button and restores its labels. SetResourceReference keeps the labels tied to resources,
        /// so they follow later resource changes.
        /// </summary>
        private void ShowDefaultModelPreview()
        {
            isDefaultModelInteractiveLoad = false;
            defaultModelLoadScheduled = false;
            Btn_LoadDefaultModel.IsEnabled = true;
            Btn_LoadDefaultModel.SetResourceReference(ContentProperty, "ThreeD_Trellis_ViewExample");
            TB_DefaultModelPreviewHint.SetResourceReference(TextBlock.TextProperty, "ThreeD_Trellis_ExampleHint");
            SetDefaultModelPreviewVisible(true);
            showModel(true);
        }

        /// <summary>
        /// While the preview is visible the reset button is hidden. The browser host is collapsed
        /// only when the preview is visible and no interactive load is running; in every other case
        /// it is shown.
        /// </summary>
        private void SetDefaultModelPreviewVisible(bool isVisible)
        {
            G_DefaultModelPreview.Visibility = isVisible
                ? Visibility.Visible
                : Visibility.Collapsed;

            // 轻量预览不创建浏览器，避免 ThreeDTrellis 一加载就驻留 CEF 渲染进程。
            Btn_ResetView.Visibility = isVisible
                ? Visibility.Collapsed
                : Visibility.Visible;
            LoaderBrowser.Visibility = isVisible && !isDefaultModelInteractiveLoad
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// True only when a live browser exists, the preview overlay is hidden and no example load
        /// is pending; saveModel uses it to decide whether OBJ export, which reads the browser
        /// scene, is offered.
        /// </summary>
        private bool CanUseInteractiveModelActions()
        {
            return browser != null
                && G_DefaultModelPreview.Visibility != Visibility.Visible
                && !isDefaultModelInteractiveLoad;
        }

        /// <summary>
        /// Opens the example model in the live browser. Re-entry is blocked while a load is
        /// scheduled or running. The work is queued at ContextIdle priority so the "starting"
        /// labels can render before the browser is created. The load finishes when the page posts
        /// model-ready or model-load-failed.
        /// </summary>
        private void Btn_LoadDefaultModel_Click(object sender, RoutedEventArgs e)
        {
            if (defaultModelLoadScheduled || isDefaultModelInteractiveLoad)
            {
                return;
            }

            if (string.IsNullOrEmpty(default_model_path) || !File.Exists(default_model_path))
            {
                Trace.WriteLine("无法打开默认交互预览: 示例模型不存在");
                return;
            }

            defaultModelLoadScheduled = true;
            isDefaultModelInteractiveLoad = true;
            Btn_LoadDefaultModel.IsEnabled = false;
            Btn_LoadDefaultModel.SetResourceReference(ContentProperty, "ThreeD_Trellis_StartingExample");
            TB_DefaultModelPreviewHint.SetResourceReference(TextBlock.TextProperty, "ThreeD_Trellis_StartingExampleHint");
            LoaderBrowser.Visibility = Visibility.Visible;

            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                defaultModelLoadScheduled = false;
                // If the control was hidden in the meantime, the preview is restored and no
                // browser is created.
                if (!IsVisible)
                {
                    ShowDefaultModelPreview();
                    return;
                }

                try
                {
                    loadModel();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("默认交互模型加载失败: " + ex.Message);
                    ShowDefaultModelPreview();
                }
            }));
        }

        /// <summary>
        /// Creates the browser once, hooks its three handlers and places it in LoaderBrowser. Every
        /// call then loads the viewer HTML again, and the resulting FrameLoadEnd loads the current
        /// model into the page.
        /// </summary>
        private void loadModel()
        {
            CefSharpUtils.Init(this);

            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }

            // 生成HTML内容
            var htmlContent = GetModelViewerHtml();
            browser.LoadHtml(htmlContent, "local://app/viewer/");
        }

        /// <summary>
        /// Builds a self-contained viewer page: inline Three.js, lights, orbit controls, a render
        /// loop gated by the page's render-control flags, and load_model and resetView functions
        /// called from C#. Localized strings are inserted into the markup and script text when the
        /// page is built.
        /// </summary>
        private string GetModelViewerHtml()
        {
            var html = new StringBuilder();
            html.Append(@"<!DOCTYPE html><html><head><meta charset='UTF-8'><style>");
            html.Append(@"*{margin:0;padding:0;box-sizing:border-box}");
            html.Append(@"body{width:100vw;height:100vh;overflow:hidden;background:#e8e8e8}");
            html.Append(@"#container{width:100%;height:100%}");
            html.Append(@"#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial;font-size:14px;text-align:center}");
            html.Append(@".spinner{width:40px;height:40px;margin:0 auto 10px;border:3px solid rgba(0,0,0,0.1);border-top-color:#4fc3f7;border-radius:50%;animation:spin 1s linear infinite}");
            html.Append(@"@keyframes spin{to{transform:rotate(360deg)}}");
            html.Append(@"</style></head><body>");
            html.Append(@"<div id='container'></div>");
            html.Append(@"<div id='loading'><div class='spinner'></div><div>" + LanguageManager.GetString("ThreeD_Trellis_HtmlWaiting") + "</div></div>");
            // Three.js 内联
            html.Append(ThreeJsHelper.GetInlineScripts(false, false));
            html.Append(@"<script>");
            html.Append(@"var scene,camera,renderer,controls,model;");
            html.Append(@"function init(){");
            html.Append(@"var container=document.getElementById('container');");
            html.Append(@"scene=new THREE.Scene();");
            html.Append(@"camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            html.Append(@"camera.position.set(2,2,5);");
            // 限制设备像素比为1.0以避免渲染时的巨大计算开销，解决窗口拉伸时的严重卡顿
            html.Append(@"renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            html.Append(@"renderer.setSize(window.innerWidth,window.innerHeight);");
            // Caps the pixel ratio at 1: a display reporting 2 still renders at 1.
            html.Append(@"renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));");
            html.Append(@"container.appendChild(renderer.domElement);");
            // 增强光照，确保白色模型在任何方向都明亮
            html.Append(@"scene.add(new THREE.AmbientLight(0xffffff,2.0));");
            html.Append(@"scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));");
            html.Append(@"var l1=new THREE.DirectionalLight(0xffffff,2.0);l1.position.set(5,10,7.5);scene.add(l1);");
            html.Append(@"var l2=new THREE.DirectionalLight(0xffffff,1.5);l2.position.set(-5,5,-5);scene.add(l2);");
            html.Append(@"var l3=new THREE.DirectionalLight(0xffffff,1.2);l3.position.set(0,-5,5);scene.add(l3);");
            html.Append(@"var l4=new THREE.DirectionalLight(0xffffff,1.0);l4.position.set(0,5,-10);scene.add(l4);");
            html.Append(@"var l5=new THREE.DirectionalLight(0xffffff,1.0);l5.position.set(10,0,0);scene.add(l5);");
            html.Append(@"var l6=new THREE.DirectionalLight(0xffffff,1.0);l6.position.set(-10,0,0);scene.add(l6);");
            html.Append(@"controls=new THREE.OrbitControls(camera,renderer.domElement);");
            html.Append(@"controls.enableDamping=true;controls.autoRotate=false;");
            html.Append(@"window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});");
            html.Append(ThreeJsHelper.GetRenderLoopControlScript());
            // animate stops scheduling frames once __dtRenderActive is false, and skips drawing on
            // frames that __dtShouldRender rejects.
            html.Append(@"function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Places the camera at (d, d, 2d) with d = 1.5 × the largest model dimension; a
            // normalized model of size 2 gives d = 3 and a camera at (3, 3, 6).
            html.Append(@"function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);var center=box.getCenter(new THREE.Vector3());var size=box.getSize(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z);var dist=maxDim*1.5;camera.position.set(dist,dist,dist*2);camera.lookAt(center);controls.target.copy(center);controls.update();}");
            // Accepts one address or a list, skips empty entries and the address just tried, and
            // returns the next one with the rest; for example ['a','b'] after 'a' gives {url:'b',
            // rest:[]}.
            html.Append(@"function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            // Replaces any shown model with the GLTF at url, shows download percent when the total
            // size is known, and on error tries the fallback addresses before showing the failure.
            // isExport is only passed on to retries.
            html.Append(@"function load_model(url,isExport,fallbackUrl){");
            html.Append(@"console.log('Loading:',url);");
            html.Append(@"document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + LanguageManager.GetString("ThreeD_Trellis_HtmlLoading") + "</div>';");
            html.Append(@"document.getElementById('loading').style.display='block';");
            html.Append(@"if(model){scene.remove(model);model=null;}");
            html.Append(@"var loader=new THREE.GLTFLoader();");
            html.Append(@"loader.load(url,function(gltf){");
            html.Append(@"model=gltf.scene;");
            html.Append(@"var box=new THREE.Box3().setFromObject(model);");
            html.Append(@"var center=box.getCenter(new THREE.Vector3());");
            html.Append(@"var size=box.getSize(new THREE.Vector3());");
            html.Append(@"var maxDim=Math.max(size.x,size.y,size.z);");
            // Scales the model so its largest dimension becomes 2 and moves it to the origin;
            // maxDim 4 and center (1,0,0) give scale 0.5 and position (-0.5,0,0).
            html.Append(@"model.scale.setScalar(2/maxDim);");
            html.Append(@"model.position.sub(center.multiplyScalar(2/maxDim));");
            html.Append(@"scene.add(model);");
            html.Append(@"document.getElementById('loading').style.display='none';");
            html.Append(@"console.log('Model loaded');");
            // model-ready and model-load-failed are posted to C#, where only an in-progress
            // example load reacts to them.
            html.Append(@"if(window.CefSharp&&CefSharp.PostMessage){CefSharp.PostMessage('model-ready');}");
            html.Append(@"},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>'+p+'%</div>';}");
            html.Append(@"},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed") + "</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';if(window.CefSharp&&CefSharp.PostMessage){CefSharp.PostMessage('model-load-failed');}});");
            html.Append(@"}");
            html.Append(@"init();");
            html.Append(@"</script></body></html>");

            return html.ToString();
        }

        /// <summary>
        /// Ignores every message except model-ready and model-load-failed during an example load.
        /// The flag is checked again on the dispatcher because reloadModel or stop may clear it
        /// first. model-ready hides the preview to reveal the live viewer, and a failure restores
        /// the preview.
        /// </summary>
        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            var message = Convert.ToString(e.Message);
            if (!isDefaultModelInteractiveLoad
                || (!string.Equals(message, "model-ready", StringComparison.Ordinal)
                    && !string.Equals(message, "model-load-failed", StringComparison.Ordinal)))
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!isDefaultModelInteractiveLoad)
                {
                    return;
                }

                if (string.Equals(message, "model-ready", StringComparison.Ordinal))
                {
                    isDefaultModelInteractiveLoad = false;
                    Btn_LoadDefaultModel.IsEnabled = true;
                    SetDefaultModelPreviewVisible(false);
                    return;
                }

                Trace.WriteLine("默认交互模型加载失败，恢复轻量预览");
                ShowDefaultModelPreview();
            }));
        }

        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // Forwards page console output, including the viewer's load and error logs, to Trace.
            Trace.WriteLine(e.Message);
        }

        /// <summary>
        /// Runs after every page load, whether first creation or LoadHtml, and asks the helper to
        /// load the current local file or remote address into the page.
        /// </summary>
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            isLoadHistory = false;
            if (!ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, true))
            {
                Trace.WriteLine("没有可加载的 Trellis 模型");
            }
        }

        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers the pressed image and starts the delayed drag.
            curImgThumb = (Image)sender;
            dragTimer.Start();
        }

        /// <summary>
        /// Needs a current file or address. GLB export is always offered; OBJ export is offered
        /// only while CanUseInteractiveModelActions holds when the picker opens. Index 0 saves GLB,
        /// index 1 saves OBJ only if it was offered, and any other index does nothing.
        /// </summary>
        public void saveModel()
        {
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
    
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirst"), this);
                return;
            }

            var allowObjExport = CanUseInteractiveModelActions();
            var options = new List<ModelPickOption>
            {
                new ModelPickOption
                {
                    Icon = "🌐",
                    Label = "GLB",
                    Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc")
                }
            };

            if (allowObjExport)
            {
                options.Add(new ModelPickOption
                {
                    Icon = "🦏",
                    Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"),
                    Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc")
                });
            }

            MessageBoxUtils.Pick(
                LanguageManager.GetString("ThreeD_Export_PickFormat"),
                options.ToArray(),
                idx =>
                {
                    if (idx == 0)
                    {
                        saveAsGlb();
                    }
                    else if (allowObjExport && idx == 1)
                    {
                        saveAsObj();
                    }
                }
            );
        }

        /// <summary>
        /// Copies the local file over the chosen path, or downloads the remote model there when no
        /// local file exists. After a successful download the saved file becomes the current model.
        /// The default name uses the current time in yyyyMMdd_HHmmss form.
        /// </summary>
        private void saveAsGlb()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var def_filename = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect((IsSelected, selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo(LanguageManager.GetString("ThreeD_Trellis_Downloading"), this);
                                // Exceptions raised while starting the download are caught below,
                                // and download errors arrive in the callback's response.
                                falTrellisAPI.downloadModel(cur_model_url, selected_file, resp =>
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        if (!resp.IsError())
                                        {
                                            cur_model_file = selected_file;
                                            MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + selected_file, this);
                                        }
                                        else
                                        {
                                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_DownloadFailed") + resp.GetErrorInfo(), this);
                                        }
                                    }));
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SaveFailed") + ex.Message, this);
                        }
                    }
                }, "*.glb|*.glb", def_filename);
            }));
        }

        // 另存为 .obj（含材质），由当前浏览器中的模型导出
        private void saveAsObj()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var def_filename = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                FileUtils.SaveFileSelect(async (IsSelected, selected_file) =>
                {
                    if (!IsSelected) return;
                    try
                    {
                        var ok = await ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (ok)
                            {
                                var dir = System.IO.Path.GetDirectoryName(selected_file);
                                MessageBoxUtils.UCSuccess(string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"), dir), this);
                            }
                            else
                            {
                                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed"), this);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message, this);
                        }));
                    }
                }, "*.obj|*.obj", def_filename);
            }));
        }


        // 拖入文件拷贝文件
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                var tar_path = files[0];
                try
                {
                    if (File.Exists(cur_model_file))
                    {
                        var dest_file = Path.Combine(tar_path, Path.GetFileName(cur_model_file));
                        File.Copy(cur_model_file, dest_file, true);
                        MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SavedTo") + dest_file, this);
                    }
                    else
                    {
                        MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_FileNotExist"), this);
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        // 更新 调种菜单IsRuning
        private void updateParentBtn(ThreeDRunState state)
        {
            isGening = false;
            Action updateState = () =>
            {
                runStateHost?.NotifyRunStateChanged("trellis_single", state);
            };
            if (Application.Current.Dispatcher.CheckAccess())
            {
                updateState();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(updateState);
            }
        }

        /// <summary>
        /// Showing the generating view hides the waiting text; hiding it stops a running progress
        /// timer but leaves the waiting text to showModel.
        /// </summary>
        private void toggleGeningView(bool isShowGeningView)
        {
            // 切换显示
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (isShowGeningView)
                {
                    // 显示 G_GeningModel
                    G_GeningModel.Visibility = Visibility.Visible;
                    G_Processing.Visibility = Visibility.Visible;

                    // 隐藏等待文本
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // 隐藏 G_GeningModel
                    G_GeningModel.Visibility = Visibility.Collapsed;
                    G_Processing.Visibility = Visibility.Collapsed;

                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                }
            }));
        }

        // 切换显示模型结果
        private void showModel(bool isShow)
        {
            // 切换显示
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (isShow)
                {
                    // 显示 G_ModelResult
                    G_ModelResult.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // 隐藏 G_ModelResult
                    G_ModelResult.Visibility = Visibility.Collapsed;
                    TB_GenWaiting.Visibility = Visibility.Visible;
                }

                if (!isGening)
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_WaitingGen");
                    PB_Status.Visibility = Visibility.Collapsed;
                    G_GenStatus_Panel.Margin = new Thickness(5);
                    G_Processing.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_Generating");
                    PB_Status.Visibility = Visibility.Visible;
                    G_GenStatus_Panel.Margin = new Thickness(5, 0, 5, 5);
                    G_Processing.Visibility = Visibility.Visible;
                }
            }));
        }

        // 页面激活
        public void active()
        {
            // Resumes the viewer's render loop when the page becomes active.
            resumeRendering();
        }
        // 页面禁用
        public void deactive()
        {
            // Cancels any pending drag before pausing rendering.
            dragTimer?.Stop();
            pauseRendering();
        }

        // 暂停模型渲染
        public void pauseRendering()
        {
            ThreeJsHelper.PauseBrowserRendering(browser);
        }

        // 恢复模型渲染
        public void resumeRendering()
        {
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        // 停止并释放资源
        public void stop()
        {
            defaultModelLoadScheduled = false;
            isDefaultModelInteractiveLoad = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            if (taskCoordinator != null)
            {
                taskCoordinator.JobChanged -= TaskCoordinator_JobChanged;
            }
            ThreeDTaskServices.HistoryNotifier.ResultAvailable -= HistoryNotifier_ResultAvailable;
            if (browser != null)
            {
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        /// <summary>
        /// Creates the one-second timer on first use, then restarts the count from 0 on every call.
        /// </summary>
        private void startProgressTimer()
        {
            if (progressTimer == null)
            {
                // 计时器
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    progress += 1;
                    // Rounds to a whole percent through the "F0" string: tick 1 gives 0.56, which
                    // becomes 1; values of 95 and above are never shown, so the bar waits for
                    // Finalizing to set 100.
                    var pro = double.Parse((progress / (double)simPercentBase * 100).ToString("F0"));
                    if (pro < 95)
                    {
                        SysUtils.RunOnMain(() => PB_Status.Progress = pro);
                    }
                };
            }
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }
    }
}
