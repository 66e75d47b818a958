/*
 * Runs the background-removal panel: it shows a before/after compare slider, sends the chosen
 * image to RemoveBgAPI, polls for the result, binds the result into the host's shared output
 * window, and records local, cloud and edit history. Every callback carries the run id it started
 * with and is dropped once currentRunId has moved on, and currentRunId moves on with each new
 * upload, submit, cancel or unload. Loaded, visibility changes and upload previews call
 * ResumePendingQuery, so a task still held by RemoveBgAPI can be picked up again without sending
 * the image twice. Refreshes of the compare slider are versioned and held back until the control
 * is loaded and visible. doInit must run before the drag, regenerate and full-screen handlers are
 * used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using Trace = System.Diagnostics.Trace;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_RemoveBg : UserControl, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Host given to doInit. It supplies the run-button state, the shared output window, the
        /// top component and full screen. Most uses go through ?., but the regenerate and
        /// full-screen handlers dereference it directly.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Created lazily by doGen or ResumePendingQuery and then reused. Through CurrentTaskId,
        /// HasPendingTask, IsPolling and CurrentTaskImagePath it tracks the task for the current
        /// input, which is what lets a run resume.
        /// </summary>
        private RemoveBgAPI removeBgAPI;
        private ServerAPI serverAPI;
        /// <summary>
        /// Created once in doInit. It delays the start of a file drag by 300 ms after a mouse press
        /// on the result image.
        /// </summary>
        private DispatcherTimer dragTimer;
        /// <summary>
        /// Created on the first startProgressTimer call and kept afterwards. It ticks once a second
        /// to advance the fake progress bar.
        /// </summary>
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Number of elapsed progress ticks, reset to 0 at each start. The bar only shows values
        /// below 95.
        /// </summary>
        private int progress;
        private bool isFirstInit = true;
        private bool isMsgSubscribed;
        /// <summary>
        /// Generation token. Callbacks capture it and give up when it no longer matches. Example: a
        /// submit made at run 4 has its response arrive after an upload bumped the id to 5, so that
        /// response goes to HandleLateSubmissionResponse and not to the normal path.
        /// </summary>
        private int currentRunId;
        /// <summary>
        /// Run id of the most recent doGen call only. It is written and read with Volatile so a
        /// late submission response can tell whether it belongs to the newest real submission.
        /// </summary>
        private int latestGenerationRunId;
        /// <summary>
        /// Bumped on every scheduled refresh. Queued dispatcher callbacks that carry an older
        /// number return without doing anything, so only the last of a burst of requests refreshes
        /// the slider.
        /// </summary>
        private int resultPresentationRefreshVersion;
        /// <summary>
        /// Set when a refresh could not run because the control was unloaded, hidden or not yet
        /// measured. The next visibility change picks it up.
        /// </summary>
        private bool resultPresentationRefreshPendingOnLoad;
        /// <summary>
        /// Sent only as the prompt field of the cloud history record.
        /// </summary>
        private const string DEFAULT_PROMPT = "Remove the background from the image and keep the main subject intact. Return a clean transparent PNG result.";
        
        /// <summary>
        /// Path of the current source image. An empty string means none is selected.
        /// </summary>
        private string img_file = "";
        /// <summary>
        /// Local path of the downloaded result. It is cleared whenever the source image changes or
        /// fails to load.
        /// </summary>
        private string gened_img_file = "";

        private System.Windows.Media.ImageSource _sourceImage;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for XAML bindings. Because the constructor sets DataContext to
        /// this control, SourceImage and TargetImage feed the compare slider directly.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises a change notification on every set, even when the same image is assigned again.
        /// </summary>
        public System.Windows.Media.ImageSource SourceImage
        {
            get => _sourceImage;
            set
            {
                _sourceImage = value;
                OnPropertyChanged(nameof(SourceImage));
            }
        }

        private System.Windows.Media.ImageSource _targetImage;
        public System.Windows.Media.ImageSource TargetImage
        {
            get => _targetImage;
            set
            {
                _targetImage = value;
                OnPropertyChanged(nameof(TargetImage));
            }
        }

        /// <summary>
        /// Shows the theme placeholder pair until a real image is chosen. The visibility hook lets
        /// deferred refreshes and pending queries continue when the panel is shown.
        /// </summary>
        public MD_RemoveBg()
        {
            InitializeComponent();
            this.DataContext = this;
            
            // 初始化图片
            SourceImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_before");
            TargetImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_after");
            
            // 添加可见性变更事件
            this.IsVisibleChanged += MD_RemoveBg_IsVisibleChanged;
        }

        /// <summary>
        /// Can be called many times. Each call reapplies the hosted chrome and reloads the static
        /// MoreDetail.from_selected_upfile when it is set. Only the first call creates dragTimer
        /// and serverAPI. Later calls also redraw the preview from the stored paths.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            ApplyHostedChrome(moreDetail?.IsHostedInSkills == true);

            // 载入上传的图片
            if (!string.IsNullOrEmpty(MoreDetail.from_selected_upfile))
            {
                handleUploadPreview(MoreDetail.from_selected_upfile);
            }
            
            // The very first call skips RefreshPreviewState, because the constructor or
            // handleUploadPreview has already set the view.
            if (!isFirstInit) { RefreshPreviewState(); return; }
            
            dragTimer = new DispatcherTimer();
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            serverAPI = serverAPI ?? new ServerAPI();
            isFirstInit = false;
        }

        /// <summary>
        /// When hosted in skills, the result action buttons and the full-screen icon are hidden,
        /// because the host supplies its own output window.
        /// </summary>
        public void ApplyHostedChrome(bool isHosted)
        {
            SP_ResultActions.Visibility = isHosted ? Visibility.Collapsed : Visibility.Visible;
            Img_FullScreen.Visibility = isHosted ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The broadcaster subscription is added once, on the first Loaded, independent of the
        /// order in which Loaded and doInit run.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isMsgSubscribed)
            {
                MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            }
            // RefreshPreviewState runs before ResumePendingQuery, so a finished result is drawn
            // first and only then is an unfinished task re-polled.
            isMsgSubscribed = true;
            RefreshPreviewState();
            ResumePendingQuery();
        }

        /// <summary>
        /// Only status updates tagged RemoveBgAPI are applied. RunOnMain moves the text change onto
        /// the UI thread, so the broadcast can be raised from any thread.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateGeningStatus))
            {
                GeningStatusData data = (GeningStatusData)e.Data.ObjectData;
                if (data.api_name.Equals("RemoveBgAPI"))
                {
                    string status = data.status;
                    SysUtils.RunOnMain(() =>
                    {
                        TB_DescResult.Text = status;
                    });
                }
            }
        }

        /// <summary>
        /// Bumping currentRunId makes every in-flight submit or query callback a no-op. The task
        /// stays in removeBgAPI, so the next Loaded or visibility change can resume it through
        /// ResumePendingQuery.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Interlocked.Increment(ref currentRunId);
            removeBgAPI?.StopPolling();
            progressTimer?.Stop();
            moreDetail?.Update_Btn_Run_Status(false);
        }

        /// <summary>
        /// Either value gives the same layout: the compare slider visible, the generated image and
        /// status text hidden, and the status text reset to the localized initializing string.
        /// Progress display is handled separately by the progress timer.
        /// </summary>
        private void updateGenStatus(bool isGening)
        {
            if (isGening)
            {
                CS_Compare.Visibility = Visibility.Visible;
                Img_GenImg.Visibility = Visibility.Hidden;
                TBL_GenStatus.Visibility = Visibility.Hidden;
                TB_DescResult.Visibility = Visibility.Hidden;
                TB_DescResult.Text = LanguageManager.GetString("Common_Initializing");
            }
            else
            {
                CS_Compare.Visibility = Visibility.Visible;
                Img_GenImg.Visibility = Visibility.Hidden;
                TBL_GenStatus.Visibility = Visibility.Hidden;
                TB_DescResult.Visibility = Visibility.Hidden;
                TB_DescResult.Text = LanguageManager.GetString("Common_Initializing");
            }
        }

        /// <summary>
        /// Puts back the theme placeholders and hides the download button. It does not clear
        /// gened_img_file; callers clear that when the result no longer applies.
        /// </summary>
        private void showDefaultCompare()
        {
            // 显示任务默认状态
            SourceImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_before");
            TargetImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_after");
            CS_Compare.Visibility = Visibility.Visible;
            TBL_GenStatus.Visibility = Visibility.Hidden;
            TB_DescResult.Visibility = Visibility.Hidden;
            Img_GenImg.Visibility = Visibility.Hidden;
            B_DownloadImg.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the real comparison when possible. It falls back to placeholders only when no
        /// result file exists. If a result exists but the source is missing or fails to load, the
        /// current view is left unchanged.
        /// </summary>
        private void RefreshPreviewState()
        {
            if (TryShowGeneratedCompareFromCurrentState())
            {
                return;
            }

            if (!HasGeneratedResultFile())
            {
                showDefaultCompare();
            }
        }

        private bool HasGeneratedResultFile()
        {
            return !string.IsNullOrEmpty(gened_img_file) && System.IO.File.Exists(gened_img_file);
        }

        /// <summary>
        /// Both the result and the source file must still exist on disk. A missing source is only
        /// traced, and false lets the caller decide the fallback.
        /// </summary>
        private bool TryShowGeneratedCompareFromCurrentState()
        {
            if (!HasGeneratedResultFile())
            {
                return false;
            }

            if (string.IsNullOrEmpty(img_file) || !System.IO.File.Exists(img_file))
            {
                Trace.WriteLine("[RemoveBg] 跳过恢复真实对比图：原图路径无效 -> " + img_file);
                return false;
            }

            return ShowGeneratedCompare(img_file, gened_img_file);
        }

        /// <summary>
        /// Both images are loaded before any property is assigned, so a failure returns false and
        /// leaves the previous images on screen. On success, Img_GenImg gets the result even though
        /// it stays hidden, because createFileDrag requires its Source to be set. The download
        /// button is shown and a slider refresh is scheduled.
        /// </summary>
        private bool ShowGeneratedCompare(string sourcePath, string resultPath)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(resultPath))
            {
                Trace.WriteLine("[RemoveBg] 显示真实对比图失败：路径为空");
                return false;
            }

            if (!System.IO.File.Exists(sourcePath) || !System.IO.File.Exists(resultPath))
            {
                Trace.WriteLine($"[RemoveBg] 显示真实对比图失败：文件不存在 source={sourcePath}, sourceExists={System.IO.File.Exists(sourcePath)}, result={resultPath}, resultExists={System.IO.File.Exists(resultPath)}");
                return false;
            }

            var sourceImage = ImageUtils.getImageSource(sourcePath);
            var resultImage = ImageUtils.getImageSource(resultPath);
            if (sourceImage == null || resultImage == null)
            {
                Trace.WriteLine($"[RemoveBg] 显示真实对比图失败：图片加载失败 sourceNull={sourceImage == null}, targetNull={resultImage == null}");
                return false;
            }

            SourceImage = sourceImage;
            TargetImage = resultImage;
            Img_GenImg.Source = resultImage;
            CS_Compare.Visibility = Visibility.Visible;
            Img_GenImg.Visibility = Visibility.Hidden;
            TBL_GenStatus.Visibility = Visibility.Hidden;
            TB_DescResult.Visibility = Visibility.Hidden;
            B_DownloadImg.Visibility = Visibility.Visible;
            ScheduleResultPresentationRefresh();
            return true;
        }

        /// <summary>
        /// Public entry that can be called from any thread: off the UI thread it re-posts itself
        /// through BeginInvoke and returns at once.
        /// </summary>
        public void RefreshResultPresentation()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshResultPresentation));
                return;
            }

            ScheduleResultPresentationRefresh();
        }

        /// <summary>
        /// Two-stage refresh. The first pass runs at Loaded priority after pending layout, and a
        /// second pass runs at ContextIdle once rendering settles. Example: call A takes version 7,
        /// then call B takes 8 before A's callback runs; A sees 7 ≠ 8 and exits, and B refreshes
        /// twice.
        /// </summary>
        private void ScheduleResultPresentationRefresh()
        {
            // The version is bumped before the visibility check, so even a deferred call cancels
            // earlier queued callbacks.
            var refreshVersion = ++resultPresentationRefreshVersion;
            if (!IsLoaded || !IsVisible)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            resultPresentationRefreshPendingOnLoad = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (refreshVersion != resultPresentationRefreshVersion)
                {
                    return;
                }

                // The control can be hidden between scheduling and execution. The flag is then set
                // again so the next visibility change retries.
                if (!IsLoaded || !IsVisible)
                {
                    resultPresentationRefreshPendingOnLoad = true;
                    return;
                }

                RefreshResultPresentationCore();
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (refreshVersion == resultPresentationRefreshVersion && IsLoaded && IsVisible)
                        {
                            RefreshResultPresentationCore();
                        }
                        else if (refreshVersion == resultPresentationRefreshVersion)
                        {
                            resultPresentationRefreshPendingOnLoad = true;
                        }
                    }),
                    DispatcherPriority.ContextIdle);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Forces the bound image sources into the compare images, reapplies the slider template,
        /// and forces measure, arrange, layout and render before re-syncing the slider track.
        /// </summary>
        private void RefreshResultPresentationCore()
        {
            Img_CompareSource?.GetBindingExpression(Image.SourceProperty)?.UpdateTarget();
            Img_CompareTarget?.GetBindingExpression(Image.SourceProperty)?.UpdateTarget();
            CS_Compare?.ApplyTemplate();
            CS_Compare?.InvalidateMeasure();
            CS_Compare?.InvalidateArrange();
            CS_Compare?.UpdateLayout();
            CS_Compare?.InvalidateVisual();
            RefreshCompareSliderTrack();
        }

        /// <summary>
        /// Repaints the slider track in place. If the slider or its PART_Track has zero size, it
        /// marks the refresh pending and returns. Otherwise it nudges Value and sets it back, so
        /// value-dependent layout recomputes at the same position.
        /// </summary>
        private void RefreshCompareSliderTrack()
        {
            if (CS_Compare == null || !CS_Compare.IsVisible)
            {
                return;
            }

            if (CS_Compare.ActualWidth <= 0 || CS_Compare.ActualHeight <= 0)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            var track = CS_Compare.Template?.FindName("PART_Track", CS_Compare) as FrameworkElement;
            if (track == null || track.ActualWidth <= 0 || track.ActualHeight <= 0)
            {
                resultPresentationRefreshPendingOnLoad = true;
                CS_Compare.InvalidateMeasure();
                CS_Compare.InvalidateArrange();
                return;
            }

            track.InvalidateMeasure();
            track.InvalidateArrange();
            track.UpdateLayout();
            track.InvalidateVisual();

            var value = CS_Compare.Value;
            var range = CS_Compare.Maximum - CS_Compare.Minimum;
            if (range > 0)
            {
                // Example: Minimum 0, Maximum 100, Value 50 gives a step of 0.1, so the value goes
                // to 50.1 and back to 50. At Value 100 it goes down to 99.9 instead. A range of
                // 0.5 still uses the 0.001 floor.
                var step = Math.Max(range / 1000.0, 0.001);
                var nudgedValue = value < CS_Compare.Maximum
                    ? Math.Min(CS_Compare.Maximum, value + step)
                    : Math.Max(CS_Compare.Minimum, value - step);

                if (Math.Abs(nudgedValue - value) > double.Epsilon)
                {
                    CS_Compare.Value = nudgedValue;
                    CS_Compare.Value = value;
                }
            }

            // The pending flag is cleared only after a complete pass.
            resultPresentationRefreshPendingOnLoad = false;
        }

        /// <summary>
        /// On show, a refresh is scheduled if one is pending or any target image is set, which
        /// includes the placeholder. It then tries to resume an unfinished task for the current
        /// source.
        /// </summary>
        private void MD_RemoveBg_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && (resultPresentationRefreshPendingOnLoad || TargetImage != null))
            {
                ScheduleResultPresentationRefresh();
            }

            if (IsVisible)
            {
                ResumePendingQuery();
            }
        }

        /// <summary>
        /// RawDataObj carries the remote result URL when it is a string. An empty return makes
        /// SaveCloudHistory skip the cloud record.
        /// </summary>
        private string GetRemoteResultUrl(ResponseData resp)
        {
            try
            {
                if (resp?.RawDataObj is string remoteImageUrl)
                {
                    return remoteImageUrl;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Stores the path before trying to display it, so a result on disk stays available to
        /// download, copy and drag even if the preview fails. Each failure shows its own message
        /// and returns false. Then HandleRemoveBgQueryResponse neither saves history nor calls
        /// AcknowledgeResult.
        /// </summary>
        private bool TryBindGenerationResult(string localResultPath)
        {
            Trace.WriteLine("[RemoveBg] 绑定生成结果：local=" + localResultPath);

            if (string.IsNullOrEmpty(localResultPath))
            {
                MessageBoxUtils.UCError("生成成功，但结果路径为空，无法显示预览");
                Trace.WriteLine("[RemoveBg] 生成成功但本地结果路径为空");
                return false;
            }

            this.gened_img_file = localResultPath;

            if (!ShowGeneratedCompare(img_file, localResultPath))
            {
                MessageBoxUtils.UCError(System.IO.File.Exists(localResultPath) ? "生成成功，但结果图片加载失败，请重试" : "生成成功，但结果文件不存在，无法显示预览");
                return false;
            }

            // A missing output window counts as a binding failure, the same as setCompareImages
            // returning false.
            var sharedOutputWindow = moreDetail?.C_MD_MoreDetail;
            if (sharedOutputWindow == null || !sharedOutputWindow.setCompareImages(img_file, localResultPath, this))
            {
                MessageBoxUtils.UCError("生成成功，但结果图片无法绑定到输出窗口，请重试");
                Trace.WriteLine("[RemoveBg] 共享输出窗口绑定失败");
                return false;
            }

            Trace.WriteLine("[RemoveBg] 结果已绑定到输出窗口：" + localResultPath);
            return true;
        }

        /// <summary>
        /// Writes three separate records in order: local image history, cloud history and the edit
        /// history store. The first two skip themselves on missing input; the edit history entry is
        /// always added.
        /// </summary>
        private void SaveGenerationHistory(string taskId, string localResultPath, string remoteResultUrl)
        {
            SaveLocalHistory(localResultPath);
            SaveCloudHistory(remoteResultUrl, taskId);
            EditHistoryStore.AddHistory(img_file, localResultPath, "", "RemoveBgAPI", "图片去背景");
        }

        /// <summary>
        /// Copies the source into the app cache and saves the result as an image item whose
        /// description points at that copy, not at the uploaded path. Missing files skip the save.
        /// Exceptions are only traced.
        /// </summary>
        private void SaveLocalHistory(string resultFilePath)
        {
            if (string.IsNullOrEmpty(resultFilePath) || !File.Exists(resultFilePath))
            {
                Trace.WriteLine("[RemoveBg] 跳过本地历史保存：结果文件不存在");
                return;
            }

            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                Trace.WriteLine("[RemoveBg] 跳过本地历史保存：原图文件不存在");
                return;
            }

            try
            {
                // The path is built by concatenation, so GetAppRootPath must return a path ending
                // in a separator.
                string cachesPath = SysUtils.GetAppRootPath() + @"cache\RemoveBg";
                FileUtils.CreateDirectory(cachesPath, false);

                string srcExt = System.IO.Path.GetExtension(img_file);
                // A source without an extension is stored as .jpg.
                if (string.IsNullOrEmpty(srcExt)) srcExt = ".jpg";

                string tmpCopyFile = System.IO.Path.Combine(cachesPath, ComUtils.GenRandNumString(16) + srcExt);
                System.IO.File.Copy(img_file, tmpCopyFile, true);

                JObject extraInfo = new JObject();
                extraInfo["gen_type"] = "RemoveBgAPI";
                extraInfo["desc"] = "图片去背景效果图\n\n去背景前:\n\n" + tmpCopyFile;

                SaveImages.AddAndSaveImageItem(resultFilePath, extraInfo.ToString());
                Trace.WriteLine("[RemoveBg] 本地历史保存成功: " + resultFilePath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RemoveBg] 保存本地历史记录失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget post to save_webai that needs a remote URL and a logged-in token. Only
        /// code 1 counts as success. A missing or unparsable code stays 0 and is logged as a
        /// failure. Exceptions thrown synchronously or in the callback are only traced.
        /// </summary>
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[RemoveBg] 云端历史保存跳过：imgUrl为空");
                return;
            }

            if (Config.get().UserBaseInfo == null || string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[RemoveBg] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                serverAPI = serverAPI ?? new ServerAPI();
                var postData = new Dictionary<string, string>
                {
                    ["img_url"] = imgUrl,
                    ["task_id"] = string.IsNullOrEmpty(taskId) ? "" : taskId,
                    ["gen_type"] = "RemoveBgAPI",
                    ["prompt"] = DEFAULT_PROMPT
                };

                serverAPI.save_webai(postData, (ResponseData resp) =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            Trace.WriteLine("[RemoveBg] 云端历史保存失败: " + resp.GetErrorInfo());
                            return;
                        }

                        int errcode = 0;
                        try { errcode = resp.GetInt("code"); } catch { }

                        if (errcode != 1)
                        {
                            Trace.WriteLine($"[RemoveBg] 云端历史保存失败: code={errcode}, msg={resp.GetString("msg")}");
                            return;
                        }

                        Trace.WriteLine("[RemoveBg] 云端历史保存成功: task_id=" + taskId);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[RemoveBg] 云端保存回调异常: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RemoveBg] 云端历史保存异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Entry point for a new or repeated source image. The comparison ignores case, and only a
        /// real change stops polling of the old task. Every call bumps currentRunId and stops a
        /// running progress timer, so in-flight callbacks are dropped even for the same image. The
        /// method ends with ResumePendingQuery, which continues any task stored for this image.
        /// </summary>
        public void handleUploadPreview(String img_file)
        {
            var sourceImageChanged = !string.Equals(this.img_file, img_file, StringComparison.OrdinalIgnoreCase);
            if (sourceImageChanged)
            {
                removeBgAPI?.StopPolling();
            }

            this.img_file = img_file;
            Interlocked.Increment(ref currentRunId);
            if (progressTimer?.IsEnabled == true)
            {
                stopProgressTimer();
                moreDetail?.Update_Btn_Run_Status(false);
            }

            // A missing or unreadable source clears the result and goes back to placeholders
            // without touching the task state.
            if (string.IsNullOrEmpty(img_file) || !System.IO.File.Exists(img_file))
            {
                Trace.WriteLine("[RemoveBg] 上传预览失败：图片不存在 -> " + img_file);
                this.gened_img_file = "";
                showDefaultCompare();
                return;
            }

            var sourceImage = ImageUtils.getImageSource(img_file);
            if (sourceImage == null)
            {
                Trace.WriteLine("[RemoveBg] 上传预览失败：无法加载图片 -> " + img_file);
                this.gened_img_file = "";
                showDefaultCompare();
                return;
            }

            // When the same image is re-selected and its result still exists, the real comparison
            // is shown instead of placeholders.
            if (!sourceImageChanged && HasGeneratedResultFile() && ShowGeneratedCompare(img_file, gened_img_file))
            {
                return;
            }

            // A different image invalidates the old result. For the same image whose result failed
            // to show, the path is kept.
            if (sourceImageChanged)
            {
                this.gened_img_file = "";
            }

            SourceImage = sourceImage;
            TargetImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_after");
            CS_Compare.Visibility = Visibility.Visible;
            Img_GenImg.Visibility = Visibility.Hidden;
            TBL_GenStatus.Visibility = Visibility.Hidden;
            TB_DescResult.Visibility = Visibility.Hidden;
            B_DownloadImg.Visibility = Visibility.Hidden;
            ResumePendingQuery();
        }

        /// <summary>
        /// Uses only the first path that exists on disk and ignores the rest. Writing the static
        /// from_selected_upfile lets a later doInit reload the same input. With no usable path, the
        /// panel is cleared and the host is told there are no inputs.
        /// </summary>
        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            string imagePath = imagePaths?.FirstOrDefault(path => !string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) ?? "";
            MoreDetail.from_selected_upfile = imagePath;

            if (string.IsNullOrEmpty(imagePath))
            {
                img_file = "";
                this.gened_img_file = "";
                showDefaultCompare();
                moreDetail?.NotifyHostedInputImagesChanged(Array.Empty<string>());
                return;
            }

            handleUploadPreview(imagePath);
            moreDetail?.NotifyHostedInputImagesChanged(new[] { imagePath });
        }

        /// <summary>
        /// Returns null when there is no result file, including when the path is empty.
        /// </summary>
        public BitmapSource getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        /// <summary>
        /// Offers Copy only when bitmap data is dragged over; anything else is refused. The event
        /// is marked handled either way.
        /// </summary>
        private void Img_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.Bitmap))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Starts a drag of the result as a FileDrop path list, so drop targets receive the file
        /// itself. It needs Img_GenImg.Source, which ShowGeneratedCompare sets.
        /// </summary>
        private void createFileDrag()
        {
            var image = Img_GenImg;
            if (image != null && image.Source != null && File.Exists(gened_img_file))
            {
                var data = new DataObject(DataFormats.FileDrop, new string[] { gened_img_file });
                DragDrop.DoDragDrop(image, data, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// A press starts the 300 ms timer, and its tick starts the drag. Presses while the timer
        /// is running do not restart it. dragTimer only exists after doInit.
        /// </summary>
        private void Img_GenImg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!dragTimer.IsEnabled)
            {
                dragTimer.Start();
            }
        }

        /// <summary>
        /// Starts or resumes a run for img_file. After validation, it takes a new run id, records
        /// it as the latest generation and shows progress. If RemoveBgAPI restores a task for this
        /// image, a finished result is handled at once, or a pending task is polled. Only otherwise
        /// is the image submitted again.
        /// </summary>
        public void doGen(string img_file)
        {
            if (string.IsNullOrEmpty(img_file) || !System.IO.File.Exists(img_file))
            {
                MessageBoxUtils.UCError("原图文件不存在，请重新上传后再试");
                moreDetail?.Update_Btn_Run_Status(false);
                return;
            }

            this.img_file = img_file;
            // Interlocked.Increment returns the new value, and that value becomes this run's token
            // for every callback below.
            var submitRunId = Interlocked.Increment(ref currentRunId);
            Volatile.Write(ref latestGenerationRunId, submitRunId);
            updateGenStatus(true);
            startProgressTimer();

            removeBgAPI = removeBgAPI ?? new RemoveBgAPI();
            if (removeBgAPI.RestoreTaskForInput(img_file))
            {
                if (removeBgAPI.TryGetCompletedResult(out var completedResponse))
                {
                    HandleRemoveBgQueryResponse(removeBgAPI.CurrentTaskId, submitRunId, completedResponse);
                    return;
                }

                if (removeBgAPI.HasPendingTask && !string.IsNullOrEmpty(removeBgAPI.CurrentTaskId))
                {
                    BeginRemoveBgQuery(removeBgAPI.CurrentTaskId, submitRunId);
                    return;
                }
            }

            removeBgAPI.predictions(img_file, (ResponseData resp) =>
            {
                // The run was superseded while the submit was in flight. Instead of dropping the
                // response, the late handler decides whether the accepted task should be resumed.
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    HandleLateSubmissionResponse(resp, submitRunId);
                    return;
                }

                // The predicate marks code 0 or a missing msg.id as an error, so polling only
                // starts when a prediction id came back.
                bool isError = resp.IsError((resp2) =>
                {
                    return resp2.GetInt("code") == 0 || string.IsNullOrEmpty(resp2.GetString("msg.id"));
                });

                if (!isError)
                {
                    // A successful submit refreshes the score display, and the returned id is
                    // polled under the same run id.
                    MsgBroadcaster.UpdateScoreEvent();

                    string predicton_id = resp.GetString("msg.id");
                    BeginRemoveBgQuery(predicton_id, submitRunId);
                }
                else
                {
                    stopProgressTimer();
                    updateGenStatus(false);
                    moreDetail?.Update_Btn_Run_Status(false);
                    MessageBoxUtils.UCError(resp.GetErrorInfo());
                }
            });
        }

        /// <summary>
        /// Handles a submit response that came back after currentRunId moved on. It resumes only
        /// when ShouldResumeLateSubmission approves. ResumePendingQuery then applies its own
        /// loaded, visible and not-polling checks.
        /// </summary>
        private void HandleLateSubmissionResponse(ResponseData response, int submitRunId)
        {
            if (removeBgAPI == null)
            {
                return;
            }

            if (!ShouldResumeLateSubmission(
                    submitRunId,
                    Volatile.Read(ref latestGenerationRunId),
                    response,
                    removeBgAPI.HasPendingTask,
                    removeBgAPI.CurrentTaskId,
                    removeBgAPI.CurrentTaskImagePath,
                    img_file))
            {
                return;
            }

            ResumePendingQuery();
        }

        /// <summary>
        /// Approves resuming only when the response is for the newest doGen and is successful, and
        /// RemoveBgAPI holds a pending task with an id for the same image. An empty task image path
        /// counts as a match. Example: a submit at run 4 while hidden, unloaded to 5, still passes
        /// because latest is 4; after another click makes latest 6, it fails.
        /// </summary>
        internal static bool ShouldResumeLateSubmission(
            int submitRunId,
            int latestGenerationRunId,
            ResponseData response,
            bool hasPendingTask,
            string taskId,
            string taskImagePath,
            string currentImagePath)
        {
            return submitRunId == latestGenerationRunId
                && response != null
                && !response.isError
                && hasPendingTask
                && !string.IsNullOrEmpty(taskId)
                && (string.IsNullOrEmpty(taskImagePath) || AreSameImagePath(taskImagePath, currentImagePath));
        }

        /// <summary>
        /// Takes over a task for the current image when the control is loaded, visible and has a
        /// source. A completed result is handled under the current run id. Otherwise it needs a
        /// pending, not-yet-polling task with an id and a matching image before it shows progress
        /// and polls. It returns true only when it took over.
        /// </summary>
        private bool ResumePendingQuery()
        {
            if (!IsLoaded || !IsVisible || string.IsNullOrEmpty(img_file))
            {
                return false;
            }

            removeBgAPI = removeBgAPI ?? new RemoveBgAPI();
            // The return value is ignored because the completed and pending checks below decide
            // what happens.
            removeBgAPI.RestoreTaskForInput(img_file);
            if (removeBgAPI.TryGetCompletedResult(out var completedResponse))
            {
                var completedRunId = Volatile.Read(ref currentRunId);
                HandleRemoveBgQueryResponse(removeBgAPI.CurrentTaskId, completedRunId, completedResponse);
                return true;
            }

            if (!removeBgAPI.HasPendingTask
                || removeBgAPI.IsPolling
                || string.IsNullOrEmpty(removeBgAPI.CurrentTaskId)
                || (!string.IsNullOrEmpty(removeBgAPI.CurrentTaskImagePath)
                    && !AreSameImagePath(removeBgAPI.CurrentTaskImagePath, img_file)))
            {
                return false;
            }

            updateGenStatus(true);
            startProgressTimer();
            moreDetail?.Update_Btn_Run_Status(true);
            var resumeRunId = Volatile.Read(ref currentRunId);
            BeginRemoveBgQuery(removeBgAPI.CurrentTaskId, resumeRunId);
            return true;
        }

        /// <summary>
        /// Compares full paths case-insensitively, so "C:\x\..\a.png" matches "c:\A.PNG". If
        /// GetFullPath throws on a malformed path, it falls back to a plain case-insensitive string
        /// comparison.
        /// </summary>
        private static bool AreSameImagePath(string left, string right)
        {
            try
            {
                return !string.IsNullOrEmpty(left)
                    && !string.IsNullOrEmpty(right)
                    && string.Equals(
                        Path.GetFullPath(left),
                        Path.GetFullPath(right),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Requires removeBgAPI to exist. The query callback keeps the run id captured here, so
        /// results for a superseded run are dropped.
        /// </summary>
        private void BeginRemoveBgQuery(string taskId, int submitRunId)
        {
            removeBgAPI.query(taskId, (ResponseData resp2) =>
            {
                HandleRemoveBgQueryResponse(taskId, submitRunId, resp2);
            });
        }

        /// <summary>
        /// Final step of a run. On success, RawData is the local result path and RawDataObj the
        /// remote URL. The UI resets whether or not binding worked, and history is saved and the
        /// result acknowledged only when it is bound. On error, the message says when the task is
        /// kept for another try.
        /// </summary>
        private void HandleRemoveBgQueryResponse(string taskId, int submitRunId, ResponseData resp2)
        {
            if (submitRunId != Volatile.Read(ref currentRunId))
            {
                return;
            }

            try
            {
                if (resp2.IsError() == false)
                {
                    var localResultPath = resp2.RawData?.ToString() ?? "";
                    var remoteResultUrl = GetRemoteResultUrl(resp2);
                    Trace.WriteLine($"[RemoveBg] 结果下载完成：fileExists={File.Exists(localResultPath)}");

                    var bound = TryBindGenerationResult(localResultPath);
                    // Progress stops after binding, so the bar reaches 100 while the result is
                    // already on screen.
                    stopProgressTimer();
                    updateGenStatus(false);
                    moreDetail?.Update_Btn_Run_Status(false);
                    MsgBroadcaster.UpdateScoreEvent();

                    if (bound)
                    {
                        SaveGenerationHistory(taskId, localResultPath, remoteResultUrl);
                        removeBgAPI?.AcknowledgeResult(taskId);
                    }
                }
                else
                {
                    stopProgressTimer();
                    updateGenStatus(false);
                    moreDetail?.Update_Btn_Run_Status(false);
                    MsgBroadcaster.UpdateScoreEvent();

                    var errorInfo = resp2.GetString("msg.detail");
                    if (string.IsNullOrEmpty(errorInfo))
                    {
                        errorInfo = GetQueryErrorMessage(resp2);
                    }
                    if (removeBgAPI?.HasPendingTask == true)
                    {
                        errorInfo += "\n当前任务已保留，再次点击将继续查询，不会重复提交。";
                    }

                    Trace.WriteLine("[RemoveBg] 查询任务返回错误");
                    MessageBoxUtils.UCError(errorInfo);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RemoveBg] 结果处理异常: " + ex.GetType().Name);
                try
                {
                    stopProgressTimer();
                    updateGenStatus(false);
                    moreDetail?.Update_Btn_Run_Status(false);
                }
                catch (Exception cleanupEx)
                {
                    Trace.WriteLine("[RemoveBg] 异常后重置 UI 状态失败: " + cleanupEx.GetType().Name);
                }

                MessageBoxUtils.UCError("去背景结果处理失败，请重新打开任务后再试");
            }
        }

        /// <summary>
        /// Builds an error message, falling back in this order: msg.detail, ErrorInfo, msg.error,
        /// GetErrorInfo(), then a fixed unknown-error text. A null response goes straight to the
        /// fixed text.
        /// </summary>
        internal static string GetQueryErrorMessage(ResponseData response)
        {
            if (response == null)
            {
                return "未知错误";
            }

            var errorInfo = response.GetString("msg.detail");
            if (string.IsNullOrEmpty(errorInfo))
            {
                errorInfo = response.ErrorInfo;
            }
            if (string.IsNullOrEmpty(errorInfo))
            {
                errorInfo = response.GetString("msg.error");
            }
            if (string.IsNullOrEmpty(errorInfo))
            {
                errorInfo = response.GetErrorInfo();
            }

            return string.IsNullOrEmpty(errorInfo) ? "未知错误" : errorInfo;
        }

        /// <summary>
        /// Drops every in-flight callback by bumping the run id, and stops polling.
        /// </summary>
        public void CancelGen()
        {
            Interlocked.Increment(ref currentRunId);
            removeBgAPI?.StopPolling();
        }

        /// <summary>
        /// Builds the timer on first use and restarts it from 0 on every call. A tick adds 1 per
        /// second and shows the value only while it is below 95. A long task therefore stops at 94
        /// until stopProgressTimer sets 100.
        /// </summary>
        private void startProgressTimer()
        {
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = System.TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    progress++;
                    if (progress < 95)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Value = progress;
                        });
                    }
                };
            }

            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            G_Processing.Visibility = Visibility.Visible;
            TB_DescResult.Visibility = Visibility.Hidden;
            progress = 0;
            PB_Status.Value = 0;
            progressTimer.Start();
        }

        /// <summary>
        /// Sets the bar to 100 and stops the timer on the UI thread. The overlay is hidden two
        /// seconds later from a pool thread, so the wait does not block the UI.
        /// </summary>
        private void stopProgressTimer()
        {
            SysUtils.RunOnMain(() =>
            {
                PB_Status.Value = 100;
                progressTimer?.Stop();
            });

            Task.Run(() =>
            {
                Thread.Sleep(2000);
                SysUtils.RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Hidden;
                });
            });
        }

        /// <summary>
        /// Sends the result path to the top component only when that component is an
        /// MD_Top_Default. Requires doInit to have set moreDetail.
        /// </summary>
        private void B_RegenToTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (moreDetail.CurrentComponentTop is MD_Top_Default)
            {
                ((MD_Top_Default)moreDetail.CurrentComponentTop).renGenToTop(gened_img_file);
            }
        }

        /// <summary>
        /// Saves a copy of the result through a save dialog, with a generated .png name and a
        /// localized filter. An existing target file is overwritten, and copy failures are shown
        /// instead of thrown.
        /// </summary>
        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(this.gened_img_file) || !System.IO.File.Exists(this.gened_img_file))
            {
                MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before downloading" : "请先生成图片后再下载", "错误");
                return;
            }

            string saveName = FileUtils.genImageName(".png", "", "");
            string filter = LanguageManager.CurrentLanguage == "en-US" ? "PNG Image|*.png" : "PNG图片|*.png";

            FileUtils.SaveFileSelect((bool isOK, string savePath) =>
            {
                if (isOK)
                {
                    try
                    {
                        bool isEn = LanguageManager.CurrentLanguage == "en-US";
                        System.IO.File.Copy(this.gened_img_file, savePath, true);
                        MessageBoxUtils.UCSuccess(isEn ? "Image saved" : "图片已保存", this);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Save failed: " + ex.Message : "保存失败: " + ex.Message, "错误");
                    }
                }
            }, filter, saveName);
        }

        /// <summary>
        /// Loads the result file and puts it on the clipboard. A false return from
        /// TrySetImageToClipboard and a thrown exception each show their own localized error.
        /// </summary>
        private void B_CopyImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(this.gened_img_file) || !File.Exists(this.gened_img_file))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before copying" : "请先生成图片后再复制", this);
                return;
            }

            try
            {
                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                if (SysUtils.TrySetImageToClipboard(ImageUtils.getImageSource(this.gened_img_file)))
                {
                    MessageBoxUtils.UCSuccess(isEn ? "Image copied to clipboard" : "图像已复制到剪贴板", this);
                }
                else
                {
                    MessageBoxUtils.UCError(isEn ? "Failed to copy image, please retry" : "复制图片失败，请重试", this);
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError((LanguageManager.CurrentLanguage == "en-US" ? "Failed to copy image: " : "复制图片失败: ") + ex.Message, this);
            }
        }

        /// <summary>
        /// Full screen is handled entirely by the host, so this needs moreDetail from doInit.
        /// </summary>
        private void B_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.toggleFullScreen();
        }
    }
}
