/*
 * Drives an image-to-video panel: it validates the chosen image, prompt, duration and resolution,
 * submits them through ReplicateImg2VideoAPI, polls for the result, downloads the returned MP4
 * into a local cache and loops it in ME_Video. A shared run counter, currentRunId, is bumped by
 * every submission, image change, cancel and resume, and asynchronous callbacks compare their
 * captured id against it so results from superseded runs are dropped. While no generated video
 * exists a bundled demo clip plays instead; once cachedVideoPath names an existing file,
 * visibility changes and refresh requests replay it through a versioned, dispatcher-deferred
 * refresh. A DispatcherTimer shows estimated progress until stopProgress forces the bar to 100,
 * and on load the control tries once to resume the latest pending task.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Img2Video.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Img2Video : UserControl, INotifyPropertyChanged
    {
        private Thread taskQueueThread;
        private bool taskQueueWorking = true;
        private Queue<TaskQueueData> taskQueue = new();
        private ServerAPI serverAPI = new();
        private ReplicateImg2VideoAPI replicateImg2VideoAPI;
        private MoreDetail moreDetail;
        public string selected_upfile = "";
        private bool isVideoPlaying = false;
        private bool isDemoVideo = false;
        private bool isHostedInSkills = false;
        private string cachedVideoPath;   // 缓存真实生成视频的本地路径
        /// <summary>
        /// Set by init_player so the three media events are subscribed once; init runs on every
        /// Loaded, so without this flag each reload would attach another set of handlers.
        /// </summary>
        private bool playerInitialized;
        /// <summary>
        /// True between queuing the demo-source assignment in loadDemoVideo and that queued
        /// callback running, so repeated load or visibility events do not queue a second
        /// assignment.
        /// </summary>
        private bool demoVideoLoadScheduled;
        /// <summary>
        /// Incremented by every ScheduleResultPresentationRefresh call; queued refresh callbacks
        /// capture the value and bail out if a newer call has happened since, so only the latest
        /// request does the work.
        /// </summary>
        private int resultPresentationRefreshVersion;
        /// <summary>
        /// Records that a refresh was requested while the control was unloaded or hidden; the next
        /// IsVisibleChanged to visible replays it.
        /// </summary>
        private bool resultPresentationRefreshPendingOnLoad;

        /// <summary>
        /// Absolute path of the bundled demo clip under the application's base directory, built
        /// once; it is a local file, turned into an absolute Uri at playback.
        /// </summary>
        private static readonly string DEMO_VIDEO_URL =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "img-to-video.mp4");

        //质地指定
        DurationItem curDurationItem = null;
        ResolutionItem curResolutionItem = null;
        /// <summary>
        /// Run token: each submit, image change, skill input change, cancel or resume increments it
        /// atomically, and IsCurrentRun compares a captured copy so callbacks belonging to an older
        /// run do nothing.
        /// </summary>
        private int currentRunId;
        /// <summary>
        /// Ensures TryResumePendingTask runs at most once per load; Unloaded clears it so a later
        /// load may try again.
        /// </summary>
        private bool pendingResumeAttempted;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MD_Img2Video()
        {
            this.InitializeComponent();
            // Binds the XAML to this control itself; PropertyChanged below serves those bindings.
            DataContext = this;
            // 监听控件可见性，进入画板时回填视频
            IsVisibleChanged += MD_Img2Video_IsVisibleChanged;
        }

        private bool isFirstInit = true;
        /// <summary>
        /// Runs once per control instance: later calls return before touching anything, so the
        /// first MoreDetail passed in stays. It picks up an image already chosen on the shared
        /// MoreDetail.from_selected_upfile and creates the API object that doGen and
        /// TryResumePendingTask depend on.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!this.isFirstInit)
            {
                return;
            }

            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(false);
            this.replicateImg2VideoAPI = new();
            this.isFirstInit = false;
        }

        /// <summary>
        /// Called when a new image is chosen: polling stops and the run token is bumped, so a query
        /// or download callback from the previous image finds IsCurrentRun false and leaves the new
        /// state alone; the progress UI is reset only if the timer is running.
        /// </summary>
        public void handleUploadPreview(string img_file)
        {
            replicateImg2VideoAPI?.StopPolling();
            this.selected_upfile = img_file;
            Interlocked.Increment(ref currentRunId);
            if (_progressTimer?.IsEnabled == true) stopProgress();
        }

        /// <summary>
        /// Takes the first non-empty path that exists on disk, or an empty string when the sequence
        /// is null or none qualifies, stores it both locally and on the shared MoreDetail field,
        /// invalidates any running job, then tells the host either that single path or an empty
        /// array.
        /// </summary>
        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            replicateImg2VideoAPI?.StopPolling();
            var resolvedPath = imagePaths?.FirstOrDefault(path =>
                !string.IsNullOrEmpty(path) && File.Exists(path)) ?? "";
            selected_upfile = resolvedPath;
            MoreDetail.from_selected_upfile = resolvedPath;
            Interlocked.Increment(ref currentRunId);
            if (_progressTimer?.IsEnabled == true) stopProgress();
            if (string.IsNullOrEmpty(resolvedPath))
            {
                moreDetail?.NotifyHostedInputImagesChanged(Array.Empty<string>());
            }
            else
            {
                moreDetail?.NotifyHostedInputImagesChanged(new[] { resolvedPath });
            }
        }

        #region 初始化预览播放器（仅首次调用时订阅事件）
        private void init_player()
        {
            if (playerInitialized) return;
            ME_Video.MediaEnded += ME_Video_MediaEnded;
            ME_Video.MediaOpened += ME_Video_MediaOpened;
            ME_Video.MediaFailed += ME_Video_MediaFailed;
            playerInitialized = true;
        }
        #endregion

        /// <summary>
        /// Public entry that may be called from any thread; it re-posts itself to the dispatcher
        /// when off the UI thread so all refresh bookkeeping happens on one thread.
        /// </summary>
        public void RefreshResultPresentation()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(RefreshResultPresentation);
                return;
            }

            ScheduleResultPresentationRefresh();
        }

        private void ScheduleResultPresentationRefresh()
        {
            // Example: two calls in a row take versions 1 and 2; when the callback queued by the
            // first runs it sees 1 != 2 and returns, leaving only the second to refresh.
            var refreshVersion = ++resultPresentationRefreshVersion;
            // A hidden or unloaded control cannot lay out the player, so the request is parked and
            // replayed from IsVisibleChanged.
            if (!IsLoaded || !IsVisible)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            resultPresentationRefreshPendingOnLoad = false;
            Dispatcher.BeginInvoke(() =>
            {
                if (refreshVersion != resultPresentationRefreshVersion)
                {
                    return;
                }
                if (!IsLoaded || !IsVisible)
                {
                    resultPresentationRefreshPendingOnLoad = true;
                    return;
                }

                RefreshResultPresentationCore();
                // A second pass at ContextIdle priority repeats the work after layout and input
                // have settled; if the control became hidden meanwhile the request is parked
                // again, but only when no newer request has superseded it.
                Dispatcher.BeginInvoke(() =>
                {
                    if (refreshVersion == resultPresentationRefreshVersion && IsLoaded && IsVisible)
                    {
                        RefreshResultPresentationCore();
                    }
                    else if (refreshVersion == resultPresentationRefreshVersion)
                    {
                        resultPresentationRefreshPendingOnLoad = true;
                    }
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Templates are applied first so the named parts exist; with no cached path, or a cached
        /// path whose file is gone, it returns without touching the layout.
        /// </summary>
        private void RefreshResultPresentationCore()
        {
            ApplyTemplate();
            G_VideoPlayer?.ApplyTemplate();
            ME_Video?.ApplyTemplate();

            if (string.IsNullOrEmpty(cachedVideoPath) || !File.Exists(cachedVideoPath))
            {
                return;
            }

            // 无条件恢复结果视频层（可能被 doGen 清空成演示视频）
            TBL_Status.Visibility = Visibility.Collapsed;
            G_Browser.Visibility = Visibility.Collapsed;
            G_VideoPlayer.Visibility = Visibility.Visible;
            SP_VideoActions.Visibility = isHostedInSkills ? Visibility.Collapsed : Visibility.Visible;

            var resultVideoUri = new Uri(cachedVideoPath, UriKind.Absolute);
            // Source is assigned only when it differs from the cached file's Uri, so repeated
            // refreshes keep the current media instead of reopening it; Play is still called every
            // time.
            if (ME_Video.Source == null || !ME_Video.Source.Equals(resultVideoUri))
            {
                ME_Video.Source = resultVideoUri;
            }
            // Measure, arrange and an immediate UpdateLayout force the grid and the element to
            // size themselves now, before Play and the visual invalidation below.
            G_VideoPlayer.InvalidateMeasure();
            G_VideoPlayer.InvalidateArrange();
            ME_Video.InvalidateMeasure();
            ME_Video.InvalidateArrange();
            G_VideoPlayer.UpdateLayout();
            ME_Video.Play();
            isVideoPlaying = true;
            Img_PlayPause.Visibility = Visibility.Collapsed;
            ME_Video.InvalidateVisual();
            G_VideoPlayer.InvalidateVisual();
        }

        #region 画板进入/离开监听
        private void MD_Img2Video_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Three cases on becoming visible: a parked refresh or an existing generated video
                // goes through the versioned refresh; an already loaded demo clip just resumes;
                // otherwise the demo is loaded. Hiding pauses whatever source is set.
                if (resultPresentationRefreshPendingOnLoad || (!string.IsNullOrEmpty(cachedVideoPath) && File.Exists(cachedVideoPath)))
                {
                    ScheduleResultPresentationRefresh();
                }
                else if (isDemoVideo && ME_Video.Source != null)
                {
                    // 演示视频已加载，继续播放
                    ME_Video.Play();
                }
                else
                {
                    loadDemoVideo();
                }
            }
            else
            {
                // 暂停播放
                if (ME_Video.Source != null)
                {
                    ME_Video.Pause();
                    isVideoPlaying = false;
                }
            }
        }
        #endregion

        #region 视频播放事件
        private void ME_Video_MediaOpened(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("✓ 视频已加载，开始播放");
            isVideoPlaying = true;
            Img_PlayPause.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rewinding to zero and playing again makes every clip, demo or generated, loop.
        /// </summary>
        private void ME_Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            // 循环播放
            isVideoPlaying = false;
            ME_Video.Position = TimeSpan.Zero;
            ME_Video.Play();
        }

        /// <summary>
        /// The failure is reported as a finished status, so update_status hides the text again
        /// after its delay.
        /// </summary>
        private void ME_Video_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("❌ 视频播放失败: " + e.ErrorException?.Message);
            update_status(LanguageManager.GetString("Video_PlayFailed"), true);
        }
        #endregion

        #region 视频控制
        private void VideoOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleVideoPlayPause();
        }

        private void Img_PlayPause_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleVideoPlayPause();
            e.Handled = true;
        }

        /// <summary>
        /// Decides from isVideoPlaying rather than querying the player; the overlay icon is shown
        /// only while paused.
        /// </summary>
        private void toggleVideoPlayPause()
        {
            if (isVideoPlaying)
            {
                ME_Video.Pause();
                isVideoPlaying = false;
                Img_PlayPause.Visibility = Visibility.Visible;
            }
            else
            {
                ME_Video.Play();
                isVideoPlaying = true;
                Img_PlayPause.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #region 视频生成
        /// <summary>
        /// Checks run in a fixed order (image file exists, non-empty prompt, duration chosen,
        /// resolution chosen) and each failure re-enables the run button and shows an error before
        /// any request is built. The prompt is read through moreDetail without a null check, so
        /// doInit must have been called first.
        /// </summary>
        public void doGen(string selected_file)
        {
            this.selected_upfile = selected_file;
            if (!File.Exists(selected_file))
            {
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择图片", null);
                return;
            }

            string prompt = this.moreDetail.C_MD_Top_Default_Prompt.TB_Prompt.Text;
            if (prompt.Length == 0)
            {
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请输入提示词", null);
                return;
            }
            if(curDurationItem == null)
            {
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择视频生成时长", null);
                return;
            }
            if (curResolutionItem == null)
            {
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择分辨率", null);
                return;
            }

            // The new run id is captured before any asynchronous work; input and prompt are copied
            // so the history entry written later reflects this submission even if the fields
            // change meanwhile.
            var submitRunId = Interlocked.Increment(ref currentRunId);
            var originalInput = selected_file;
            var originalPrompt = prompt;
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["prompt"] = prompt;
            data["duration"] = curDurationItem.Duration;
            data["resolution"] = curResolutionItem.Resolution;
            // 300 * 1000 = 300000 milliseconds, a five-minute timeout carried in the payload;
            // _FILE_ nests the image path under input_image.
            data["_TIMEOUT_"] = 300 * 1000;  //毫秒
            Dictionary<string, object> file = new Dictionary<string, object>();
            file["input_image"] = this.selected_upfile;
            data["_FILE_"] = file;

            // The demo clip is stopped and hidden so the progress overlay is not drawn over the
            // looping demo.
            if (isDemoVideo)
            {
                isDemoVideo = false;
                ME_Video.Stop();
                G_VideoPlayer.Visibility = Visibility.Collapsed;
            }

            startProgressTimer();
            update_status(LanguageManager.GetString("Cloud_Generating"), false);
            this.replicateImg2VideoAPI.img2video(data, resp =>
            {
                // When IsError with the code-0 predicate reports false, the response is inspected
                // further: only a msg.status of -999999 leads on to polling with msg.id, and any
                // other status is shown as an error; when IsError reports true, msg is shown as an
                // error. Errors are displayed only while this run is still current.
                if (!resp.IsError(_resp => _resp.GetInt("code") == 0))
                {
                    if (resp.GetInt("msg.status") != -999999)
                    {
                        if (IsCurrentRun(submitRunId))
                        {
                            stopProgress();
                            MessageBoxUtils.HCError(resp.GetString("msg"), "错误");
                        }
                        return;
                    }
                    string task_id = resp.GetString("msg.id");

                    if (string.IsNullOrWhiteSpace(task_id) || task_id.Equals(""))
                    {
                        if (IsCurrentRun(submitRunId))
                        {
                            stopProgress();
                            MessageBoxUtils.HCError("服务器未返回任务 ID", "错误");
                        }
                        return;
                    }

                    // A run cancelled or replaced while submitting stops here, before polling
                    // starts.
                    if (!IsCurrentRun(submitRunId)) return;

                    // The query result's msg.output is the video URL handed to load_mp4, which
                    // re-checks the run itself around the download.
                    this.replicateImg2VideoAPI.query(task_id, resp =>
                    {
                        if (!resp.IsError() && IsCurrentRun(submitRunId))
                        {
                            string output = resp.GetString("msg.output");

                            this.load_mp4(output, task_id, submitRunId, originalInput, originalPrompt);
                        }
                        else
                        {
                            if (IsCurrentRun(submitRunId))
                            {
                                stopProgress();
                                update_status(LanguageManager.GetString("Common_GenFailed", resp.GetErrorInfo()), true);
                            }
                        }
                    });
                }
                else
                {
                    if (IsCurrentRun(submitRunId))
                    {
                        stopProgress();
                        MessageBoxUtils.HCError(resp.GetString("msg"), "错误");
                    }
                }
            });
        }

        /// <summary>
        /// The stored item is read by doGen and by the progress text; TryResumePendingTask may
        /// replace it with one built from the pending task.
        /// </summary>
        public void setDuration(DurationItem durationItem)
        {
            this.curDurationItem = durationItem;
        }

        public void setResolution(ResolutionItem resolutionItem)
        {
            this.curResolutionItem = resolutionItem;
        }

        //加载视频播放、完成进度条
        private void load_mp4(string mp4_url, string taskId, int submitRunId, string originalInput,
            string originalPrompt)
        {
            // Checked before and again after the download, since the user can cancel or start
            // another run while the file transfers.
            if (!IsCurrentRun(submitRunId)) return;

            //下载到本地缓存文件 再用本地文件播放 避免流式源导致的黑屏与状态栏进度条残留
            var cacheDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "video");
            FileUtils.CreateDirectory(cacheDir, false);
            // Each result gets its own file named by a 16-character string from
            // ComUtils.GenRandNumString under cache/video in the app root, and playback uses this
            // local copy.
            var localPath = Path.Combine(cacheDir, ComUtils.GenRandNumString(16) + ".mp4");

            new HttpUtils("").DownloadFile(mp4_url, localPath, download =>
            {
                // A null result, an error flag or a missing file all count as failure; the error
                // text falls back to 未知错误 when there is no result object.
                if (download == null || download.isError || !File.Exists(localPath))
                {
                    //下载失败：进度条若仍在跑则停掉
                    if (IsCurrentRun(submitRunId))
                    {
                        stopProgress();
                        update_status(LanguageManager.GetString("Video_DownloadFailed", download?.ErrorInfo ?? "未知错误"), true);
                    }
                    return;
                }

                // A download finishing for a superseded run deletes its file, ignoring delete
                // errors, so stale clips do not pile up in the cache.
                if (!IsCurrentRun(submitRunId))
                {
                    try { File.Delete(localPath); } catch { }
                    return;
                }

                System.Diagnostics.Trace.WriteLine("✓ 视频已下载: " + localPath);

                // Local history pairs the input and prompt captured at submit time with the
                // downloaded file.
                EditHistoryStore.AddHistory(originalInput, localPath, originalPrompt,
                    "ReplicateImg2VideoAPI", "图生视频");

                // Cloud history sync is wrapped on its own so its failure is only traced and never
                // blocks showing the video.
                try
                {
                    var historyParams = new Dictionary<string, string>
                    {
                        ["img_url"] = mp4_url,
                        ["task_id"] = taskId ?? "",
                        ["gen_type"] = "ReplicateImg2VideoAPI",
                        ["prompt"] = originalPrompt
                    };
                    serverAPI.save_webai(historyParams, null);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("⚠ 云端历史同步失败: " + ex.Message);
                }

                try
                {
                    // 切换到真实视频播放模式
                    isDemoVideo = false;
                    // cachedVideoPath must be set before the refresh is scheduled, because
                    // RefreshResultPresentationCore returns early without it.
                    cachedVideoPath = localPath;
                    TBL_Status.Visibility = Visibility.Collapsed;
                    G_Browser.Visibility = Visibility.Collapsed;
                    G_VideoPlayer.Visibility = Visibility.Visible;
                    SP_VideoActions.Visibility = isHostedInSkills ? Visibility.Collapsed : Visibility.Visible;

                    // 生成完成 -> 停止进度条；状态文字完成后 500ms 隐藏
                    stopProgress();
                    update_status(LanguageManager.GetString("Common_GenSuccess"), true);

                    ScheduleResultPresentationRefresh();
                }
                catch (Exception e)
                {
                    stopProgress();
                    System.Diagnostics.Trace.WriteLine("❌ 视频播放失败: " + e.Message);
                    update_status(LanguageManager.GetString("Video_PlayFailedDetail", e.Message), true);
                    return;
                }

                // The task is acknowledged only after the result was presented; the catch above
                // returns first, so a failed presentation leaves the task unacknowledged.
                this.replicateImg2VideoAPI.AcknowledgeTask(taskId);
            });
        }
        /// <summary>
        /// Bumps the run token first so any callback already in flight is ignored, then stops
        /// polling and resets the progress UI.
        /// </summary>
        public void CancelGen()
        {
            Interlocked.Increment(ref currentRunId);
            replicateImg2VideoAPI?.StopPolling();
            stopProgress();
        }

        /// <summary>
        /// Volatile.Read pairs with the Interlocked increments, since API and download callbacks
        /// may run on other threads.
        /// </summary>
        private bool IsCurrentRun(int submitRunId)
        {
            return Volatile.Read(ref currentRunId) == submitRunId;
        }

        /// <summary>
        /// Marshals to the UI thread. A finished message stays readable for 500 ms before
        /// toggleLayout(false) hides the status text; an in-progress message shows it at once.
        /// </summary>
        private void update_status(String msg, bool isFinished = false)
        {
            SysUtils.RunOnMain(() =>
            {
                TBL_Status.Text = msg;
                //完成状态变化多次不用临时隐藏 最后发送完成隐藏
                if (isFinished)
                {
                    SysUtils.delayRun(500, () =>
                    {
                        toggleLayout(false);
                    });
                }
                else
                {
                    toggleLayout();
                }
            });
        }

        private void toggleLayout(bool isGening = true)
        {
            //生成中 关闭显示结果
            TBL_Status.Visibility = isGening ? Visibility.Visible : Visibility.Collapsed;
            G_Browser.Visibility = Visibility.Collapsed; //关闭浏览器显示
        }
        #endregion

        #region 初始化方法
        private void init()
        {
            init_player();
            loadDemoVideo();
        }

        /// <summary>
        /// An existing generated video always takes precedence over the demo. Otherwise the demo is
        /// queued only when the control is loaded and visible, no load is already queued, and the
        /// demo is not already the source.
        /// </summary>
        private void loadDemoVideo()
        {
            if (!string.IsNullOrEmpty(cachedVideoPath) && File.Exists(cachedVideoPath))
            {
                ScheduleResultPresentationRefresh();
                return;
            }
            if (!IsLoaded || !IsVisible || demoVideoLoadScheduled ||
                (isDemoVideo && ME_Video.Source != null)) return;
            //加载演示视频（本地资源文件）
            try
            {
                isDemoVideo = true;
                demoVideoLoadScheduled = true;
                TBL_Status.Visibility = Visibility.Collapsed;
                G_Browser.Visibility = Visibility.Collapsed;
                G_VideoPlayer.Visibility = Visibility.Visible;
                //展示态
                SP_VideoActions.Visibility = Visibility.Collapsed;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
                {
                    demoVideoLoadScheduled = false;
                    // Re-checked on the dispatcher because doGen, a resume or a finished download
                    // may have cleared isDemoVideo or set cachedVideoPath, or the control may have
                    // been hidden, before this runs.
                    if (!isDemoVideo || !IsLoaded || !IsVisible ||
                        (!string.IsNullOrEmpty(cachedVideoPath) && File.Exists(cachedVideoPath))) return;
                    try
                    {
                        ME_Video.Source = new Uri(DEMO_VIDEO_URL, UriKind.Absolute);
                        ME_Video.Play();
                        System.Diagnostics.Trace.WriteLine("✓ 安利视频开始在线播放: " + DEMO_VIDEO_URL);
                    }
                    catch (Exception e) { System.Diagnostics.Trace.WriteLine("❌ 安利视频加载失败: " + e.Message); }
                }));
            }
            catch (Exception ex)
            {
                // Clearing the flag on failure lets a later visibility change try again.
                demoVideoLoadScheduled = false;
                System.Diagnostics.Trace.WriteLine("❌ 安利视频加载失败: " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Player events are subscribed and the demo started before the resume attempt; a found
        /// pending task stops the demo again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            init();
            TryResumePendingTask();
        }

        /// <summary>
        /// Only polling stops on unload; the run token and progress timer are left as they are, and
        /// clearing pendingResumeAttempted lets the next Loaded resume again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            replicateImg2VideoAPI?.StopPolling();
            pendingResumeAttempted = false;
        }

        /// <summary>
        /// A pending record is used when it has a task id, an existing input file or an input URL.
        /// The input image and prompt are restored where available, and duration and resolution
        /// default to 5 and 720 when missing.
        /// </summary>
        private void TryResumePendingTask()
        {
            if (pendingResumeAttempted || replicateImg2VideoAPI == null) return;
            pendingResumeAttempted = true;

            var pending = replicateImg2VideoAPI.GetLatestPendingTask();
            if (pending == null) return;

            var hasInput = !string.IsNullOrWhiteSpace(pending.InputPath) && File.Exists(pending.InputPath);
            var hasInputUrl = !string.IsNullOrWhiteSpace(pending.InputUrl);
            if (string.IsNullOrWhiteSpace(pending.TaskId) && !hasInput && !hasInputUrl)
            {
                return;
            }

            if (hasInput)
            {
                selected_upfile = pending.InputPath;
                MoreDetail.from_selected_upfile = pending.InputPath;
                moreDetail?.NotifyHostedInputImagesChanged(new[] { pending.InputPath });
            }

            if (moreDetail?.C_MD_Top_Default_Prompt?.TB_Prompt != null && !string.IsNullOrWhiteSpace(pending.Prompt))
            {
                moreDetail.C_MD_Top_Default_Prompt.TB_Prompt.Text = pending.Prompt;
            }

            // Example: a pending Duration of null gives Duration "5" and Title "5s"; a Resolution
            // of "1080" gives Title "1080P".
            curDurationItem = new DurationItem
            {
                Duration = string.IsNullOrWhiteSpace(pending.Duration) ? "5" : pending.Duration,
                Title = (string.IsNullOrWhiteSpace(pending.Duration) ? "5" : pending.Duration) + "s"
            };
            curResolutionItem = new ResolutionItem
            {
                Resolution = string.IsNullOrWhiteSpace(pending.Resolution) ? "720" : pending.Resolution,
                Title = (string.IsNullOrWhiteSpace(pending.Resolution) ? "720" : pending.Resolution) + "P"
            };

            isDemoVideo = false;
            demoVideoLoadScheduled = false;
            ME_Video.Stop();
            G_VideoPlayer.Visibility = Visibility.Collapsed;
            var resumeRunId = Interlocked.Increment(ref currentRunId);
            startProgressTimer();
            update_status(LanguageManager.GetString("Cloud_Generating"), false);
            // ResumeLatestPending returning false means no resume was started, so the token is
            // bumped again to orphan resumeRunId and the progress UI is reset.
            if (!replicateImg2VideoAPI.ResumeLatestPending(response =>
            {
                if (!IsCurrentRun(resumeRunId)) return;
                if (response == null || response.IsError())
                {
                    stopProgress();
                    update_status(LanguageManager.GetString("Common_GenFailed",
                        response?.GetErrorInfo() ?? "视频任务查询失败"), true);
                    return;
                }

                var output = response.GetString("msg.output");
                var taskId = response.GetString("msg.id");
                // The response's id wins; when it is blank the stored pending task id is used for
                // history and acknowledgement.
                if (string.IsNullOrWhiteSpace(taskId) || taskId == "")
                {
                    taskId = pending.TaskId;
                }
                load_mp4(output, taskId, resumeRunId, pending.InputPath, pending.Prompt);
            }))
            {
                Interlocked.Increment(ref currentRunId);
                stopProgress();
            }
        }

        /// <summary>
        /// Timer stop and bar reset run on the UI thread while the run button is re-enabled
        /// directly; three seconds later G_Processing is hidden once more on the UI thread.
        /// </summary>
        public void stopProgress()
        {
            SysUtils.RunOnMain(() =>
            {
                if (_progressTimer?.IsEnabled == true) _progressTimer.Stop();
                PB_Status.Value = 100;
                G_Processing.Visibility = Visibility.Collapsed;
                G_ProcessingOverlay.Visibility = Visibility.Collapsed;
            });
            moreDetail?.Update_Btn_Run_Status(false);

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                Thread.Sleep(3000);
                SysUtils.RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Collapsed;
                });
            });
        }

        /// <summary>
        /// The timer is created on first use with Background priority and a 250 ms interval, and a
        /// running timer is stopped before restarting so _startAt and the bar begin from zero.
        /// </summary>
        public void startProgressTimer()
        {
            moreDetail?.Update_Btn_Run_Status(true);
            if (_progressTimer == null)
            {
                _progressTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(250) };
                _progressTimer.Tick += ProgressTimer_Tick;
            }
            if (_progressTimer.IsEnabled) _progressTimer.Stop();

            _startAt = DateTime.UtcNow;
            G_Processing.Visibility = Visibility.Visible;
            G_ProcessingOverlay.Visibility = Visibility.Visible;
            TBL_ProcessingHint.Text = LanguageManager.GetString("Video_Submitting");
            PB_Status.Minimum = 0;
            PB_Status.Maximum = 100;
            PB_Status.Value = 0;

            _progressTimer.Start();
        }

        private System.Windows.Threading.DispatcherTimer _progressTimer;
        private DateTime _startAt;
        /// <summary>
        /// Nominal three-minute span the estimated progress is scaled to; PreCompleteMax keeps the
        /// bar at or below 95 until stopProgress sets 100.
        /// </summary>
        private readonly TimeSpan _duration = TimeSpan.FromMinutes(3);
        private const double PreCompleteMax = 95;
        private int progress_max = 100;
        private int progress = 0;

        /// <summary>
        /// Progress rises linearly to 80 over the first 80% of _duration (144 s), then approaches
        /// 95 exponentially with a 60 s time constant. Example: at 72 s the value is 72 / 144 * 80
        /// = 40; at 204 s it is 80 + 15 * (1 - e^-1) ≈ 89.48, rounded to 89.
        /// </summary>
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            var elapsed = DateTime.UtcNow - _startAt;

            // 生成事件完成后，由 stopProgress() 将 PB_Status.Value 直接设为 100 覆盖进度条
            var elapsedSec = (int)elapsed.TotalSeconds;

            var total = _duration.TotalSeconds;
            var phase1 = total * 0.8;
            double value;
            if (elapsed.TotalSeconds < phase1)
            {
                value = (elapsed.TotalSeconds / phase1) * 80;
            }
            else
            {
                var extra = elapsed.TotalSeconds - phase1;
                value = 80 + 15 * (1 - Math.Exp(-extra / 60));
            }

            PB_Status.Value = Math.Min(Math.Round(value), PreCompleteMax);

            // The text switches at 5 s and 15 s of elapsed time; the later format also receives
            // the chosen duration, or "5s" when none is selected.
            var durationText = curDurationItem != null ? curDurationItem.Duration : "5s";
            string statusText;
            if (elapsedSec < 5)
            {
                statusText = LanguageManager.GetString("Video_Submitting");
            }
            else if (elapsedSec < 15)
            {
                statusText = string.Format(LanguageManager.GetString("Video_Generating"), elapsedSec);
            }
            else
            {
                statusText = string.Format(LanguageManager.GetString("Video_GeneratingDetail"),
                    durationText, elapsedSec);
            }

            TBL_Status.Text = statusText;
            TBL_ProcessingHint.Text = statusText;
        }

        /// <summary>
        /// Hosted mode always hides the copy and download actions; otherwise they appear only for a
        /// generated video whose cached file still exists.
        /// </summary>
        public void ApplyHostedChrome(bool isHosted)
        {
            isHostedInSkills = isHosted;
            SP_VideoActions.Visibility = isHosted
                ? Visibility.Collapsed
                : (!isDemoVideo && !string.IsNullOrEmpty(cachedVideoPath) && File.Exists(cachedVideoPath)
                    ? Visibility.Visible
                    : Visibility.Collapsed);
        }

        /// <summary>
        /// Puts the cached file on the clipboard as a file drop list; clipboard failures are only
        /// traced. Messages use English when the current language is en-US.
        /// </summary>
        public void CopyGeneratedVideoToClipboard()
        {
            if (string.IsNullOrEmpty(cachedVideoPath) || !File.Exists(cachedVideoPath))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US"
                    ? "Please generate a video first" : "请先生成视频", this);
                return;
            }
            try
            {
                var lang = LanguageManager.CurrentLanguage == "en-US";
                var files = new System.Collections.Specialized.StringCollection { cachedVideoPath };
                Clipboard.SetFileDropList(files);
                MessageBoxUtils.UCSuccess(lang ? "Video file copied to clipboard"
                    : "视频文件已复制到剪贴板", this);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("复制视频失败: " + ex.Message);
            }
        }

        private void B_CopyVideo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CopyGeneratedVideoToClipboard();
            e.Handled = true;
        }

        /// <summary>
        /// Copies the cached file to the chosen path, overwriting an existing file there; the
        /// suggested name is video_ plus the local time in yyyyMMdd_HHmmss form.
        /// </summary>
        public void DownloadGeneratedVideoAs()
        {
            if (string.IsNullOrEmpty(cachedVideoPath) || !File.Exists(cachedVideoPath))
            {
                MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US"
                    ? "Please generate a video first" : "请先生成视频", "错误");
                return;
            }

            var defaultFileName = "video_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
            var filter = LanguageManager.CurrentLanguage == "en-US" ? "MP4 Video|*.mp4" : "MP4视频|*.mp4";
            FileUtils.SaveFileSelect(
                (isOK, savePath) =>
                {
                    if (!isOK) return;
                    try
                    {
                        var lang = LanguageManager.CurrentLanguage == "en-US";
                        File.Copy(cachedVideoPath, savePath, true);
                        MessageBoxUtils.UCSuccess(lang ? "Video saved" : "视频已保存", this);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US"
                            ? "Save failed: " + ex.Message : "保存失败: " + ex.Message, "错误");
                    }
                }, filter, defaultFileName);
        }

        private void B_DownloadVideo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DownloadGeneratedVideoAs();
            e.Handled = true;
        }

        /// <summary>
        /// Full screen is delegated to the owning MoreDetail, which doInit must have set.
        /// </summary>
        private void B_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.toggleFullScreen();
            e.Handled = true;
        }
    }
}
