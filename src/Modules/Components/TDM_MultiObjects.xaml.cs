/*
 * Turns one picture and a set of normalized selection boxes into a multi-part 3D model and shows
 * it in an embedded CefSharp browser. doGenModel shrinks or converts the image and scales the
 * boxes to its pixels. It submits the job through MultiObjectsAPI and queues the returned task id.
 * A background loop polls that id until the task succeeds, fails or times out. On success the loop
 * downloads the combined GLB into the model cache and serializes per-part assembly data into
 * multiObjectsJson. Each page load runs Browser_FrameLoadEnd, which calls either the generated
 * three.js single-model loader or the multi-part layout loader. The assembled scene is then
 * exported back to GLB and written over cur_model_file. doInit must run before generation, because
 * it creates the drag timer, the polling thread and the cache folder.
 */
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Windows;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    public partial class TDM_MultiObjects : UserControl, INotifyPropertyChanged, IThreeDGenerationStatus
    {
        // 事件
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; the constructor makes this control its own
        /// DataContext, so XAML bindings listen to this event.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Looks up a localized string in the application resources by key and returns the literal
        /// fallback when the key is missing or does not resolve to a string.
        /// </summary>
        private string L(string key, string fallback)
        {
            return System.Windows.Application.Current.TryFindResource(key) as string ?? fallback;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, checked in argument
        /// order, or "" when none qualifies; for example ("", " ", "a.glb") gives "a.glb".
        /// </summary>
        private string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// Tries each path through ResponseData.GetString in order and returns the first non-blank
        /// value, so one call accepts both snake_case and camelCase field spellings from the
        /// service; all blank gives "".
        /// </summary>
        private string GetResponseString(ResponseData resp, params string[] paths)
        {
            foreach (string path in paths)
            {
                string value = resp.GetString(path);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// Same first-non-blank lookup over a raw JToken using SelectToken dotted paths; a null
        /// token or a path that selects nothing yields "".
        /// </summary>
        private string GetTokenString(JToken? token, params string[] paths)
        {
            if (token == null) return "";
            foreach (string path in paths)
            {
                string? value = token.SelectToken(path)?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// Builds the JSON passed to the page's load_multi_objects function and reports which
        /// combined GLB URL to prefer. It returns null when the response has no non-empty per-part
        /// GLB list; the caller then shows only the single combined model.
        /// </summary>
        private JObject? BuildMultiObjectsViewerData(ResponseData resp, out string preferredGlbUrl)
        {
            // Starts with the top-level combined URL; a non-blank URL found inside the assembly
            // object replaces it further down.
            preferredGlbUrl = GetResponseString(resp,
                "model_glb.url",
                "modelGlb.url",
                "combined_glb_url",
                "combined_model_url",
                "glb_url");

            JObject? assembly = resp.GetJObject("assembly") ?? resp.GetJObject("multi_objects");
            if (assembly == null)
            {
                JObject? modelGlb = resp.GetJObject("model_glb") ?? resp.GetJObject("modelGlb");
                JArray? individualGlbs = resp.GetArray("individual_glbs") ?? resp.GetArray("individualGlbs");
                JArray? metadata = resp.GetArray("metadata");

                if (modelGlb != null || individualGlbs != null || metadata != null)
                {
                    assembly = new JObject();
                    // Deep copies are stored so the new assembly object holds its own tokens
                    // rather than nodes that still belong to the response tree.
                    if (modelGlb != null) assembly["model_glb"] = modelGlb.DeepClone();
                    if (individualGlbs != null) assembly["individual_glbs"] = individualGlbs.DeepClone();
                    if (metadata != null) assembly["metadata"] = metadata.DeepClone();
                }
            }

            string assemblyGlb = GetTokenString(assembly,
                "model_glb.url",
                "modelGlb.url",
                "combined_glb_url",
                "combined_model_url",
                "glb_url");
            // An assembly-level URL outranks the top-level one, because it belongs to the same
            // data the parts come from.
            if (!string.IsNullOrWhiteSpace(assemblyGlb))
            {
                preferredGlbUrl = assemblyGlb;
            }

            JArray? assemblyGlbs = assembly?["individual_glbs"] as JArray ?? assembly?["individualGlbs"] as JArray;
            // A missing or empty part list ends the method here. Without parts the viewer has
            // nothing to lay out, so no viewer data is produced.
            if (assemblyGlbs == null || assemblyGlbs.Count == 0)
            {
                return null;
            }

            // img_w and img_h are the pixel size of the uploaded image saved at submission; the
            // page divides box coordinates by them. metadata_authoritative lets the page apply the
            // service's transforms directly when every part carries scale, rotation and
            // translation.
            JObject viewerData = new JObject
            {
                ["individual_glbs"] = assemblyGlbs.DeepClone(),
                ["img_w"] = savedInputWidth,
                ["img_h"] = savedInputHeight,
                ["metadata_authoritative"] = true
            };

            JArray? assemblyMetadata = assembly?["metadata"] as JArray;
            if (assemblyMetadata != null)
            {
                viewerData["metadata"] = assemblyMetadata.DeepClone();
            }

            try
            {
                // Box prompts come from the copy cached by doGenModel. If it does not parse,
                // box_prompts is left out; the page then sees no boxes and lays parts out from
                // metadata alone.
                viewerData["box_prompts"] = JArray.Parse(savedBoxPromptsJson);
            }
            catch
            {
                // Keep the viewer data usable even if the local prompt cache is stale.
            }

            return viewerData;
        }

        /// <summary>
        /// Guards the one-time setup in doInit; it is cleared at the end of the first call.
        /// </summary>
        private bool isFirstInit = true; // 第一次初始化
        /// <summary>
        /// Set by reloadModel and cleared on every Browser_FrameLoadEnd.
        /// </summary>
        private bool isLoadHistory = false;
        string thumb_file = "";
        /// <summary>
        /// Path of the image chosen for generation, or of a history item's preview; saveToHistory
        /// copies it as the preview image.
        /// </summary>
        string selected_upfile = "";
        /// <summary>
        /// Local GLB currently shown. It is the source for drag-out, drop-copy and GLB save, and
        /// the target when the assembled scene is exported.
        /// </summary>
        string cur_model_file = "";
        /// <summary>
        /// Cache folder under the process working directory. The trailing backslash lets file names
        /// be appended by plain concatenation.
        /// </summary>
        private string model_cache_path { get; } = System.Environment.CurrentDirectory + "\\modelcache\\multiobjects\\";
        /// <summary>
        /// True from submission until the run ends; updateParentBtn clears it, and showModel picks
        /// its texts from it.
        /// </summary>
        public bool isGening = false;
        /// <summary>
        /// Volatile because the export task writes it on a pool thread while the UI thread reads
        /// it; while true, save and drag-out are refused.
        /// </summary>
        private volatile bool _isExporting = false;
        public bool IsGenerating => isGening;

        // 图片尺寸主/备份值
        private int savedInputWidth = 0;
        private int savedInputHeight = 0;

        int progress = 0;
        int progress_max = 100;
        /// <summary>
        /// Created lazily by startProgressTimer and reused for later runs.
        /// </summary>
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Delays the drag-out by 300 ms after a mouse press; its tick stops the timer and starts
        /// the drag.
        /// </summary>
        private DispatcherTimer dragTimer; // 拖拽动作延时
        /// <summary>
        /// Reset each time the progress timer starts; both the simulated percentage and the
        /// progress timeout are measured from it.
        /// </summary>
        private DateTime genStartTime; // 开始生成时间
        private const int GEN_TIMEOUT_SECONDS = 1800; // 生成超时时间(30分钟)
        /// <summary>
        /// Seconds the simulated progress bar takes to reach 80 percent is 0.8 of this value, so
        /// 384 s.
        /// </summary>
        int simPercentBase = 480;

        System.Windows.Controls.Image curImgThumb;

        /// <summary>
        /// Parent view; supplies the panel width, the selected history item and the history list
        /// that is refreshed after a download.
        /// </summary>
        ThreeDModel threeDModel;
        /// <summary>
        /// Receives run-state changes under the "multi_objects" key; may be null, so every call
        /// goes through ?.
        /// </summary>
        private IThreeDShellHost? runStateHost;

        private MultiObjectsAPI multiObjectsAPI;
        private ChromiumWebBrowser browser;

        /// <summary>
        /// Background polling thread; ensureTaskQueryThread replaces it when it has ended or is
        /// stopping.
        /// </summary>
        private Thread taskQueryThread;
        /// <summary>
        /// The polling loop body, kept so a new thread can be started with the same code after
        /// stop.
        /// </summary>
        private ThreadStart? taskQueryLoop;
        /// <summary>
        /// Loop condition of the polling thread; cleared by stop and by the Unloaded handler, so
        /// the loop ends after its current sleep.
        /// </summary>
        private bool taskQueryThreadWorking = false;
        /// <summary>
        /// True while one status query is in flight. The loop starts no other query until a
        /// callback sets it back to false.
        /// </summary>
        private volatile bool isTaskWorking = false;
        /// <summary>
        /// Incremented on each new submission and on the poll timeout. A query callback compares
        /// the epoch it captured and ignores its response when they differ, so a late answer for an
        /// old task cannot change the current state.
        /// </summary>
        private volatile int pollEpoch = 0;
        /// <summary>
        /// Holds task ids to query; a still-running task re-enqueues its own id after every status
        /// check.
        /// </summary>
        ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>();
        private const int MAX_POLL_SECONDS = 1800;
        /// <summary>
        /// Start of the current polling window. It is reset for a new task id, on submission and
        /// after a success; the poll timeout and the displayed wait time both count from it.
        /// </summary>
        DateTime dateTimeStart;
        string default_model_path = "";

        /// <summary>
        /// Remote URL of the current model; used when there is no local file for full screen, GLB
        /// save and the viewer fallback.
        /// </summary>
        private string cur_model_url = "";
        /// <summary>
        /// Serialized viewer data for the multi-part layout. When it is non-empty,
        /// Browser_FrameLoadEnd uses load_multi_objects instead of loading a single model.
        /// </summary>
        private string multiObjectsJson = "";
        /// <summary>
        /// Box prompts of the last submission in pixel coordinates, reused as box_prompts in the
        /// viewer data.
        /// </summary>
        private string savedBoxPromptsJson = "";
        bool isFullScreenMode = false;

        /// <summary>
        /// The control binds to itself; the rest of the setup waits for doInit, because it needs
        /// the parent view.
        /// </summary>
        public TDM_MultiObjects()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Always records the run-state host. A later call only makes sure the polling thread runs.
        /// The first call stores the parent and creates the API client. It also prepares CefSharp
        /// and the cache folder, starts loading the sample model, and builds the drag timer and
        /// polling thread.
        /// </summary>
        public void doInit(ThreeDModel threeDModel)
        {
            AttachRunStateHost(threeDModel);
            // On later calls the threeDModel field keeps the instance from the first call, even if
            // a different one is passed.
            if (!isFirstInit) { ensureTaskQueryThread(); return; }
            this.threeDModel = threeDModel;

            multiObjectsAPI = new MultiObjectsAPI();

            // 初始化CefSharp
            CefSharpUtils.Init(this);

            // 初始化缓存目录
            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            TB_GenWaiting.Text = L("ThreeD_Multi_UploadHint", "上传图片并框选物体后点击生成");

            loadDefaultModel();
            dragTimer = new DispatcherTimer();
            // Stopping inside the tick makes one mouse press give at most one drag attempt.
            dragTimer.Tick += delegate (object? ss, EventArgs ee)
            {
                dragTimer.Stop();
                createFileDrag();
            };

            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // 创建任务查询线程
            taskQueryLoop = () =>
            {
                try
                {
                    taskQueryThreadWorking = true;
                    isTaskWorking = false;
                    dateTimeStart = DateTime.Now;
                    string lastTaskId = "";
                    while (taskQueryThreadWorking)
                    {
                        string queryId = "";
                        int queryEpoch = 0;
                        bool timedOut = false;

                        // The timeout is checked only while there is work. After 1800 s in one
                        // window, the run is abandoned. The epoch bump makes any in-flight
                        // callback ignore its answer, the queue is drained, and the UI reports a
                        // failure.
                        if (isTaskWorking || !task_query_queue.IsEmpty)
                        {
                            double totalPollSeconds = (DateTime.Now - dateTimeStart).TotalSeconds;
                            if (totalPollSeconds > MAX_POLL_SECONDS)
                            {
                                isTaskWorking = false;
                                pollEpoch++;
                                while (task_query_queue.TryDequeue(out _)) { }
                                lastTaskId = "";
                                SysUtils.RunOnMain(() =>
                                {
                                    toggleGeningView(false);
                                    updateParentBtn(ThreeDRunState.Failed);
                                    MessageBoxUtils.UCError(L("ThreeD_Multi_Timeout", "生成超时,请重试"), this);
                                });
                                timedOut = true;
                            }
                        }

                        // isTaskWorking is set before the dequeue, so the next pass cannot start a
                        // second query; an empty or missing id clears it again.
                        if (!timedOut && !isTaskWorking && !task_query_queue.IsEmpty)
                        {
                            isTaskWorking = true;
                            if (!task_query_queue.TryDequeue(out queryId) || string.IsNullOrEmpty(queryId))
                            {
                                isTaskWorking = false;
                            }
                            else
                            {
                                // The window restarts only when the id changes. Re-enqueued checks
                                // of the same task keep adding to its wait time and to the 1800 s
                                // limit.
                                if (!lastTaskId.Equals(queryId))
                                {
                                    dateTimeStart = DateTime.Now;
                                }
                                lastTaskId = queryId;
                                queryEpoch = pollEpoch;
                                multiObjectsAPI.query(queryId, (ResponseData resp) =>
                                {
                                    // A response captured under an older epoch belongs to a
                                    // superseded or timed-out task and is dropped.
                                    if (queryEpoch != pollEpoch) { return; }
                                    if (!resp.IsError())
                                    {
                                        string status = resp.GetString("status");
                                        Trace.WriteLine("MultiObjects 任务状态: " + status);

                                        // The task is still running. The UI shows the wait in
                                        // seconds and, when the queue position is above 0, that
                                        // position. The id goes back into the queue, and the flag
                                        // is cleared so the loop queries it again after the next
                                        // sleep.
                                        if ("pending".Equals(status) || "processing".Equals(status))
                                        {
                                            int waitSeconds = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                            int queuePos = resp.GetInt("queue_position");
                                            string queueInfo = queuePos > 0 ? string.Format(L("ThreeD_Multi_QueuePos", "，队列位置:{0}"), queuePos) : "";
                                            string statusText = "pending".Equals(status) ? L("ThreeD_Multi_StatusPending", "等待处理") : L("ThreeD_Multi_StatusProcessing", "云端生成");

                                            SysUtils.RunOnMain(() =>
                                            {
                                                updateLogs(string.Format(L("ThreeD_Multi_WaitingMsg", "{0}中，请耐心等待(已等待:{1}s{2})..."), statusText, waitSeconds, queueInfo) + "\n\n" + L("ThreeD_Multi_TimeEstimate", "(多物体建模通常需要5-10分钟)"));
                                            });
                                            task_query_queue.Enqueue(queryId);
                                            isTaskWorking = false;
                                        }
                                        else if ("succeeded".Equals(status))
                                        {
                                            // Top-level URL first; BuildMultiObjectsViewerData may
                                            // supply a preferred URL, and FirstNonEmpty lets that
                                            // override it.
                                            string modelPath = GetResponseString(resp,
                                                "model_glb.url",
                                                "modelGlb.url",
                                                "combined_glb_url",
                                                "combined_model_url",
                                                "glb_url");
                                            // Cleared before parsing, so assembly data from an
                                            // earlier task is never paired with this model, even
                                            // if parsing throws.
                                            multiObjectsJson = "";

                                            try
                                            {
                                                JObject? viewerData = BuildMultiObjectsViewerData(resp, out string preferredGlbUrl);
                                                modelPath = FirstNonEmpty(preferredGlbUrl, modelPath);

                                                if (viewerData != null)
                                                {
                                                    multiObjectsJson = viewerData.ToString(Formatting.None);
                                                    Trace.WriteLine("Multi-objects assembly data ready, "
                                                        + (viewerData["individual_glbs"] as JArray)?.Count.ToString()
                                                        + " parts");
                                                }
                                            }
                                            catch (Exception metaEx)
                                            {
                                                Trace.WriteLine("解析MultiObjects轻量结果失败: " + metaEx.Message);
                                                multiObjectsJson = "";
                                            }

                                            cur_model_url = modelPath;

                                            // A success without any downloadable URL is treated as
                                            // a failure. Both flags are cleared so the next
                                            // generation is not blocked.
                                            if (string.IsNullOrWhiteSpace(modelPath))
                                            {
                                                isTaskWorking = false;
                                                isGening = false;
                                                SysUtils.RunOnMain(() =>
                                                {
                                                    toggleGeningView(false);
                                                    updateParentBtn(ThreeDRunState.Failed);
                                                    MessageBoxUtils.UCError(L("ThreeD_Multi_GenFailed", "生成失败：") + L("ThreeD_Multi_NoModelUrl", "未返回可下载的模型地址"), this);
                                                });
                                                return;
                                            }

                                            // 生成进度100%
                                            string save_path = ComUtils.GenRandNumString(8);
                                            // Each result gets a new file name in the cache, so
                                            // earlier downloads are not overwritten.
                                            string save_file = model_cache_path + save_path + ".glb";

                                            SysUtils.RunOnMain(() =>
                                            {
                                                progressTimer?.Stop();
                                                PB_Status.Progress = 100;
                                                // The bar stays at 100 percent for half a second
                                                // before it is hidden.
                                                SysUtils.delayRun(500, () =>
                                                {
                                                    PB_Status.Visibility = Visibility.Collapsed;
                                                    isGening = false;
                                                });
                                                updateLogs(L("ThreeD_Multi_GenDone", "模型生成完成，正在下载..."));
                                            });
                                            // isTaskWorking stays true through the download, so
                                            // the loop's timeout check still applies. Restarting
                                            // the window gives the download its own 1800 s.
                                            dateTimeStart = DateTime.Now;

                                            // Runs on the download callback thread; the flags are
                                            // reset there and only the UI work is marshalled to
                                            // the main thread.
                                            multiObjectsAPI.downloadModel(modelPath, save_file, (ResponseData downloadResp) =>
                                            {
                                                // 先重置状态，保证下一次点击生成按钮时不会被阻塞
                                                isTaskWorking = false;
                                                isGening = false;
                                                SysUtils.RunOnMain(() =>
                                                {
                                                    // On a download error the state is reported as
                                                    // Failed, yet the viewer still reloads.
                                                    // cur_model_file is still empty from doGenModel, so
                                                    // the page can only use cur_model_url or the
                                                    // assembly data.
                                                    updateParentBtn(downloadResp.IsError() ? ThreeDRunState.Failed : ThreeDRunState.Succeeded);
                                                    G_Processing.Visibility = Visibility.Collapsed;
                                                    if (!downloadResp.IsError())
                                                    {
                                                        cur_model_file = save_file;
                                                        updateLogs(L("ThreeD_Multi_DownloadDone", "模型下载完成，正在加载..."));
                                                        saveToHistory(save_file);
                                                        reloadModel();
                                                    }
                                                    else
                                                    {
                                                        updateLogs(L("ThreeD_Multi_Loading", "模型加载中..."));
                                                        reloadModel();
                                                    }
                                                });
                                            });
                                        }
                                        else if ("failed".Equals(status))
                                        {
                                            // 任务失败
                                            isTaskWorking = false;
                                            // The service's error text is shown as is; an empty
                                            // one is replaced by the localized unknown-error
                                            // message. updateParentBtn also clears isGening.
                                            string error = resp.GetString("error");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                toggleGeningView(false);
                                                updateParentBtn(ThreeDRunState.Failed);
                                                MessageBoxUtils.UCError(
                                                    L("ThreeD_Multi_GenFailed", "生成失败：") + (string.IsNullOrEmpty(error) ? L("ThreeD_Multi_UnknownError", "未知错误") : error),
                                                    this);
                                            });
                                        }
                                        else
                                        {
                                            // Any other status is treated like a running task and
                                            // polled again, still bounded by the 1800 s window.
                                            Trace.WriteLine("MultiObjects 未知状态,重排队继续: " + status);
                                            task_query_queue.Enqueue(queryId);
                                            isTaskWorking = false;
                                        }
                                    }
                                    else
                                    {
                                        // 查询失败,重排队
                                        task_query_queue.Enqueue(queryId);
                                        isTaskWorking = false;
                                    }
                                });
                            }
                        }
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }
                    // Reached when the loop flag is cleared; an interrupt during Thread.Sleep
                    // instead throws and lands in the catch below.
                    taskQueryThreadWorking = false;
                    Trace.WriteLine("MultiObjects查询线程已结束...");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("MultiObjects查询线程异常：" + ex.Message);
                }
            };
            taskQueryThread = new Thread(taskQueryLoop);
            taskQueryThread.IsBackground = true;
            taskQueryThread.Start();

            // Unloading ends the polling loop and lets drag and save run again; queued ids stay in
            // the queue for a later restart.
            this.Unloaded += (s, ev) =>
            {
                taskQueryThreadWorking = false;
                _isExporting = false;
            };

            isFirstInit = false;
        }

        /// <summary>
        /// Replaces the host that receives run-state notifications; null silences them.
        /// </summary>
        internal void AttachRunStateHost(IThreeDShellHost? host)
        {
            runStateHost = host;
        }

        /// <summary>
        /// Returns when doInit has never built the loop, or when the thread is alive with its flag
        /// set. A thread that is alive but asked to stop is interrupted and joined first, so two
        /// loops never poll the same queue.
        /// </summary>
        private void ensureTaskQueryThread()
        {
            if (taskQueryLoop == null || (taskQueryThread != null && taskQueryThread.IsAlive && taskQueryThreadWorking)) return;
            if (taskQueryThread != null && taskQueryThread.IsAlive)
            {
                taskQueryThread.Interrupt();
                taskQueryThread.Join();
            }
            taskQueryThreadWorking = true;
            taskQueryThread = new Thread(taskQueryLoop);
            taskQueryThread.IsBackground = true;
            taskQueryThread.Start();
        }

        // 统一日志输出
        private void updateLogs(string logs)
        {
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs = logs += "\n";
            }
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        /// <summary>
        /// Needs threeDModel, so doInit must have run before the control loads.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SP_Panel.Width = threeDModel.ActualWidth;
        }

        /// <summary>
        /// Skipped while an export may be rewriting cur_model_file. Otherwise the existing local
        /// model is offered as a copy drag from the thumbnail pressed last.
        /// </summary>
        private void createFileDrag()
        {
            if (_isExporting) return;
            if (File.Exists(cur_model_file))
            {
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, data, System.Windows.DragDropEffects.Copy);
            }
        }

        // 3D模型拖动-放置判定
        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = System.Windows.DragDropEffects.Copy;
            else
                e.Effects = System.Windows.DragDropEffects.None;

            e.Handled = true;
        }

        // 重置视图
        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Calls the page's resetView to refit the camera to the current model; does nothing
            // before a browser exists.
            browser?.ExecuteScriptAsync("resetView()");
        }

        // 全屏预览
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
        /// Needs either a remote URL or an existing local file. A local file is passed in
        /// preference to the URL, and the URL only when no local file exists. The assembly JSON
        /// lets the full-screen window rebuild the multi-part layout.
        /// </summary>
        private void enterFullScreen()
        {
            if (string.IsNullOrEmpty(cur_model_url))
            {
                if (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file))
                {
                    MessageBoxUtils.UCError(L("ThreeD_Multi_NeedGenFirstFullscreen", "请先生成模型后再全屏查看"), this);
                    return;
                }
            }
            string? localPath = (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file)) ? cur_model_file : null;
            string? remoteUrl = (localPath == null && !string.IsNullOrEmpty(cur_model_url)) ? cur_model_url : null;
            string html = GetModelViewerHtml();
            string? assemblyJson = !string.IsNullOrEmpty(multiObjectsJson) ? multiObjectsJson : null;
            // The static window events are subscribed per opening; OnFullScreenClosed removes
            // them, so handlers do not pile up.
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;
            ThreeDModelFullWindow.ShowModel(Window.GetWindow(this)!, html, remoteUrl, localPath, assemblyJson);
        }

        /// <summary>
        /// Resets the toggle state, the icon and the subscriptions through the same handler the
        /// window's close event uses.
        /// </summary>
        private void exitFullScreen()
        {
            OnFullScreenClosed();
        }

        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (ImageSource)this.FindResource("full_screen2");
            });
        }

        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (ImageSource)this.FindResource("full_screen");
            });
            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        // 预处理图片:缩放大图.转换非JPG格式
        private string preprocessImage(string imagePath)
        {
            try
            {
                // 获取图片尺寸
                int width, height;
                using (var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream,
                        System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                        System.Windows.Media.Imaging.BitmapCacheOption.None);
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                }

                // 检查是否需要缩放
                bool needResize = width > 1024 || height > 1024;

                // 检查是否需要转换格式
                string ext = System.IO.Path.GetExtension(imagePath).ToLower();
                bool needConvert = ext != ".jpg" && ext != ".jpeg";

                if (!needResize && !needConvert)
                {
                    return imagePath; // 不需要处理
                }

                // 使用WPF图像处理
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;

                if (needResize)
                {
                    // 按比例缩放到最大1024
                    double scale = Math.Min(1024.0 / width, 1024.0 / height);
                    int newWidth = (int)(width * scale);
                    int newHeight = (int)(height * scale);

                    Trace.WriteLine($"图片缩放: {width}x{height} -> {newWidth}x{newHeight}");

                    // Only the longer side's decode size is set, so the decoder keeps the aspect
                    // ratio; the exact other side is set by the decoder, which is why doGenModel
                    // reads the size again.
                    if (width >= height)
                        bitmap.DecodePixelWidth = newWidth;
                    else
                        bitmap.DecodePixelHeight = newHeight;
                }

                bitmap.EndInit();
                // Frozen after EndInit; with OnLoad caching the pixels are already in memory, so
                // the source file is not held open.
                bitmap.Freeze();

                // 创建新的JPG文件
                string tempPath = System.IO.Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");

                // 保存为JPG
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                encoder.QualityLevel = 90;
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ImageUtils.FlattenOnWhite(bitmap)));

                using (var stream = new FileStream(tempPath, FileMode.Create))
                {
                    encoder.Save(stream);
                }

                if (!needResize)
                {
                    Trace.WriteLine($"图片格式转换: {ext} -> .jpg");
                }

                return tempPath;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"图片预处理失败: {ex.Message}");
                return imagePath; // 失败时返回原文件
            }
        }

        /// <summary>
        /// Starts one generation. It needs at least one box, and box coordinates are treated as
        /// fractions of the image size. The image is preprocessed, the boxes are converted to
        /// pixels of the file actually uploaded, and the job is submitted. On success the poll
        /// queue is reset to the new task id.
        /// </summary>
        public void doGenModel(string imagePath, List<BoundingBoxData> boxes)
        {
            if (boxes == null || boxes.Count < 1)
            {
                MessageBoxUtils.UCError(L("ThreeD_Multi_NeedSelectBox", "请至少框选1个物体"), this);
                return;
            }

            if (multiObjectsAPI == null)
            {
                multiObjectsAPI = new MultiObjectsAPI();
            }

            // The polling thread is restarted if stop or unloading ended it, so the task id queued
            // below is picked up.
            ensureTaskQueryThread();
            isGening = true;
            runStateHost?.NotifyRunStateChanged("multi_objects", ThreeDRunState.Running);

            // 先清除旧模型状态，防止删除后显示仍为旧模型
            showModel(false);
            selected_upfile = imagePath;
            cur_model_file = "";
            cur_model_url = "";
            multiObjectsJson = "";

            toggleGeningView(true);
            updateLogs(L("ThreeD_Multi_ProcessingImg", "正在处理图片..."));

            // 预处理图片：缩放大图、转换非JPG格式
            string processedPath = preprocessImage(imagePath);
            Trace.WriteLine("上传图片: " + processedPath);

            // 读取处理后图片的像素尺寸（box坐标必须对应上传图片的实际尺寸）
            int inputWidth = 0, inputHeight = 0;
            try
            {
                using (var stream = new FileStream(processedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream,
                        System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                        System.Windows.Media.Imaging.BitmapCacheOption.None);
                    inputWidth = frame.PixelWidth;
                    inputHeight = frame.PixelHeight;
                }
            }
            catch (Exception ex)
            {
                // Without the pixel size the boxes cannot be converted, so the run is ended and
                // reported as failed before anything is sent.
                Trace.WriteLine("读取图片尺寸失败: " + ex.Message);
                toggleGeningView(false);
                isGening = false;
                updateParentBtn(ThreeDRunState.Failed);
                MessageBoxUtils.UCError(L("ThreeD_Multi_ReadImgFailed", "读取图片失败: ") + ex.Message, this);
                return;
            }

            // 构建多物体box_prompts数组（坐标需转换为像素坐标）
            JArray boxPrompts = new JArray();
            foreach (var box in boxes)
            {
                JObject boxObj = new JObject();
                // Example: X1 = 0.25 on a 1024-pixel-wide upload gives x_min = 256.
                boxObj["x_min"] = (int)Math.Round(box.X1 * inputWidth);
                boxObj["y_min"] = (int)Math.Round(box.Y1 * inputHeight);
                boxObj["x_max"] = (int)Math.Round(box.X2 * inputWidth);
                boxObj["y_max"] = (int)Math.Round(box.Y2 * inputHeight);
                boxObj["object_id"] = box.ObjectId; // 传递object_id保持与SAM2点标注顺序一致
                boxPrompts.Add(boxObj);
            }

            string boxPromptsStr = boxPrompts.ToString(Formatting.None);
            Trace.WriteLine("box_prompts: " + boxPromptsStr);
            savedBoxPromptsJson = boxPromptsStr; // 保存原始prompt（含object_id），供Shell传递给orientation服务
            savedInputWidth = inputWidth;
            savedInputHeight = inputHeight;
            updateLogs(L("ThreeD_Multi_Submitting", "正在提交任务..."));

            // The callback may arrive on a worker thread. On success a new epoch invalidates any
            // query still in flight for the previous task, and the queue is emptied so it holds
            // only the new id. On error the abort is broadcast and the service's error info is
            // appended to the localized message.
            multiObjectsAPI.run(processedPath, boxPromptsStr, inputWidth, inputHeight, (resp) =>
            {
                if (!resp.IsError())
                {
                    string taskId = resp.GetString("id");
                    dateTimeStart = DateTime.Now;
                    pollEpoch++;
                    isTaskWorking = false; // 防止查询线程持锁时下次生成被阻塞
                    while (task_query_queue.TryDequeue(out _)) { }
                    task_query_queue.Enqueue(taskId);

                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.UpdateScoreEvent();
                        startProgressTimer();
                        updateLogs(L("ThreeD_Multi_Submitted", "任务已提交，等待生成中..."));
                    });
                }
                else
                {
                    isGening = false;
                    var errorInfo = resp.GetErrorInfo();
                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.GeningAbortEvent("MultiObjectsAPI");
                        toggleGeningView(false);
                        updateParentBtn(ThreeDRunState.Failed);
                        MessageBoxUtils.UCError(
                            L("ThreeD_Multi_SubmitFailed", "生成失败，积分已退还。") + "\n" + errorInfo, this);
                    });
                }
            });
        }

        /// <summary>
        /// isLoadHistory模式下先设置cur_model_file/cur_model_url，再加载3D模型（历史记录模式使用）
        /// </summary>
        public void reloadModel(bool isLoadHistory = false)
        {
            this.isLoadHistory = isLoadHistory;

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // In history mode the local file replaces any remote URL, and assembly data from
                // an earlier task is cleared.
                if (isLoadHistory && threeDModel.historyModelItem != null)
                {
                    cur_model_file = threeDModel.historyModelItem.FilePath;
                    cur_model_url = "";
                    multiObjectsJson = "";
                    // 设置输入图片路径用于预览
                    if (!string.IsNullOrEmpty(threeDModel.historyModelItem.PreviewImagePath) &&
                        File.Exists(threeDModel.historyModelItem.PreviewImagePath))
                    {
                        selected_upfile = threeDModel.historyModelItem.PreviewImagePath;
                    }
                    Trace.WriteLine("加载历史模型: " + cur_model_file);
                }

                CefSharpUtils.Init(this);

                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    string html = GetModelViewerHtml();
                    browser.LoadHtml(html, "local://app/viewer/");
                }
                showModel(true);
            });
        }

        /// <summary>
        /// 加载默认示例模型（应用启动时）
        /// </summary>
        private void loadDefaultModel()
        {
            // 检查默认模型文件是否存在
            var defaultPaths = new[]
            {
                System.Environment.CurrentDirectory + "\\web\\multi-objects.glb",
                System.Environment.CurrentDirectory + "\\Resource\\Assets\\multi-objects.glb",
                AppDomain.CurrentDomain.BaseDirectory + "web\\multi-objects.glb",
                AppDomain.CurrentDomain.BaseDirectory + "Resource\\Assets\\multi-objects.glb"
            };
            foreach (var path in defaultPaths)
            {
                if (File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                cur_model_file = default_model_path;
                cur_model_url = "";
                Trace.WriteLine("加载默认示例模型: " + default_model_path);

                // 在后台线程初始化模型,避免启动卡顿
                Task.Run(() =>
                {
                    // Loading is deferred about 800 ms and then posted back to the UI thread,
                    // where the browser must be created; failures are only logged.
                    Thread.Sleep(800); // 等待UI完全加载
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            loadModel();
                            showModel(true);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("默认模型加载失败: " + ex.Message);
                        }
                    }));
                });
            }
        }

        /// <summary>
        /// Creates the browser once, hooks its events and adds it to the host panel. Every call
        /// loads the generated viewer page under a fixed local base URL, and each load ends in
        /// Browser_FrameLoadEnd.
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
            string html = GetModelViewerHtml();
            browser.LoadHtml(html, "local://app/viewer/");
        }

        /// <summary>
        /// Builds the complete viewer page: styles, localized status texts (HTML-encoded), three.js
        /// from ThreeJsHelper and the scene script. The script defines the camera fit, URL
        /// fallbacks, the single and multi-part loaders, and GLB export functions that C# polls.
        /// init() runs as the page parses.
        /// </summary>
        private string GetModelViewerHtml()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='UTF-8'><style>");
            sb.Append("*{margin:0;padding:0;box-sizing:border-box}");
            sb.Append("body{width:100vw;height:100vh;overflow:hidden;background:#e8e8e8}");
            sb.Append("#container{width:100%;height:100%}");
            sb.Append("#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial;font-size:14px;text-align:center}");
            sb.Append(".spinner{width:40px;height:40px;margin:0 auto 10px;border:3px solid rgba(0,0,0,0.1);border-top-color:#4fc3f7;border-radius:50%;animation:spin 1s linear infinite}");
            sb.Append("@keyframes spin{to{transform:rotate(360deg)}}");
            sb.Append("</style></head><body>");
            sb.Append("<div id='container'></div>");
            sb.Append("<div id='loading'><div class='spinner'></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlWaiting") ?? "等待模型...") + "</div></div>");
            sb.Append(ThreeJsHelper.GetInlineScripts(true, false));
            sb.Append("<script>");
            sb.Append("var scene,camera,renderer,controls,model;");
            sb.Append("function init(){");
            sb.Append("var container=document.getElementById('container');");
            sb.Append("scene=new THREE.Scene();");
            sb.Append("camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            sb.Append("camera.position.set(2,2,5);");
            sb.Append("renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            sb.Append("renderer.setSize(window.innerWidth,window.innerHeight);");
            // Rendering is capped at a device pixel ratio of 1.0, whatever the display reports.
            sb.Append("renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));");
            sb.Append("container.appendChild(renderer.domElement);");
            sb.Append("scene.add(new THREE.AmbientLight(0xffffff,2.0));");
            sb.Append("scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));");
            sb.Append("var l1=new THREE.DirectionalLight(0xffffff,2.0);l1.position.set(5,10,7.5);scene.add(l1);");
            sb.Append("var l2=new THREE.DirectionalLight(0xffffff,1.5);l2.position.set(-5,5,-5);scene.add(l2);");
            sb.Append("var l3=new THREE.DirectionalLight(0xffffff,1.2);l3.position.set(0,-5,5);scene.add(l3);");
            sb.Append("var l4=new THREE.DirectionalLight(0xffffff,1.0);l4.position.set(0,5,-10);scene.add(l4);");
            sb.Append("var l5=new THREE.DirectionalLight(0xffffff,1.0);l5.position.set(10,0,0);scene.add(l5);");
            sb.Append("var l6=new THREE.DirectionalLight(0xffffff,1.0);l6.position.set(-10,0,0);scene.add(l6);");
            sb.Append("controls=new THREE.OrbitControls(camera,renderer.domElement);");
            sb.Append("controls.enableDamping=true;controls.autoRotate=false;");
            sb.Append("window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});");
            sb.Append(ThreeJsHelper.GetRenderLoopControlScript());
            // Frames stop once __dtRenderActive is false, and __dtShouldRender can skip individual
            // frames; both come from GetRenderLoopControlScript.
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Fits the camera to the model's bounding sphere. Distance = max(r/sin(vfov/2),
            // r/sin(hfov/2)) x 1.05 along direction (0.45, 0.35, 1). Example: r = 1, fov 45,
            // aspect 1.5 gives max(2.61, 1.90) x 1.05 = 2.74. Returns early when there is no model
            // or the box is empty.
            sb.Append("function resetView(){if(!model)return;model.updateMatrixWorld(true);var box=new THREE.Box3().setFromObject(model);if(!isFinite(box.min.x))return;var center=box.getCenter(new THREE.Vector3());var sph=box.getBoundingSphere(new THREE.Sphere());var radius=(sph&&sph.radius)?sph.radius:(Math.max(box.max.x-box.min.x,box.max.y-box.min.y,box.max.z-box.min.z)/2||1);var fov=camera.fov*Math.PI/180;var aspect=camera.aspect||1;var fovh=2*Math.atan(Math.tan(fov/2)*aspect);var dist=Math.max(radius/Math.sin(fov/2),radius/Math.sin(fovh/2))*1.05;var dir=new THREE.Vector3(0.45,0.35,1);dir.normalize();camera.position.set(center.x+dir.x*dist,center.y+dir.y*dist,center.z+dir.z*dist);camera.near=Math.max(dist/100,0.01);camera.far=Math.max(dist*100,1000);camera.updateProjectionMatrix();controls.target.copy(center);controls.update();}");
            // Accepts one URL or an array. It returns the first entry that differs from the
            // current URL, together with the remaining list, or null when none is left. Example:
            // (["a","b"], "a") gives {url: "b", rest: []}.
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            // Replaces the current model with one GLB, centered at the origin with its largest
            // side scaled to 2; a 4-unit-wide model gets scale 0.5. On error it retries the next
            // fallback URL before showing the failure text and error message.
            sb.Append("function load_model(url,isExport,fallbackUrl){");
            sb.Append("console.log('Loading:',url);");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoading") ?? "加载中...") + "</div>';");
            sb.Append("document.getElementById('loading').style.display='block';");
            sb.Append("if(model){scene.remove(model);model=null;}");
            sb.Append("var loader=new THREE.GLTFLoader();");
            sb.Append("loader.load(url,function(gltf){");
            sb.Append("model=gltf.scene;");
            sb.Append("var box=new THREE.Box3().setFromObject(model);");
            sb.Append("var center=box.getCenter(new THREE.Vector3());");
            sb.Append("var size=box.getSize(new THREE.Vector3());");
            sb.Append("var maxDim=Math.max(size.x,size.y,size.z);");
            sb.Append("model.scale.setScalar(2/maxDim);");
            sb.Append("model.position.sub(center.multiplyScalar(2/maxDim));");
            sb.Append("scene.add(model);");
            sb.Append("resetView();");
            sb.Append("document.getElementById('loading').style.display='none';");
            sb.Append("console.log('Model loaded');");
            sb.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>下载'+p+'%</div>';}");
            sb.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadFailed") ?? "加载失败") + "</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            sb.Append("}");
            // Loads every part one after another, centering each part on its own origin and
            // recording its metadata. If any part fails, or none loads, the whole assembly is
            // dropped in favor of the fallback single model. Otherwise the parts are placed into
            // one group and the export is queued.
            sb.Append("async function load_multi_objects(data,fallbackUrl){");
            sb.Append("var parts=data.individual_glbs||data.individualGlbs||[];");
            sb.Append("console.log('Loading multi-objects:',parts.length,'parts');");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadingMulti") ?? "加载多物体模型...") + "</div>';");
            sb.Append("document.getElementById('loading').style.display='block';");
            sb.Append("if(model){scene.remove(model);model=null;}");
            sb.Append("var loader=new THREE.GLTFLoader();");
            sb.Append("var boxPrompts=data.box_prompts||[];");
            sb.Append("var imgW=data.img_w||0;var imgH=data.img_h||0;");
            sb.Append("var hasBox=boxPrompts.length>0&&imgW>0&&imgH>0;");
            sb.Append("var metadataAuthoritative=data.metadata_authoritative===true||data.metadataAuthoritative===true;");
            // The layout plane is 8 units wide, and its depth follows the image aspect ratio; a
            // 1024x768 image gives SH = 6.
            sb.Append("var SW=8;var SH=hasBox?SW*(imgH/Math.max(1,imgW)):SW;");
            sb.Append("function loadGlb(url){return new Promise(function(ok,fail){loader.load(url,function(g){ok(g.scene);},null,function(e){fail(e);});});}");
            // Median of a copy, or the fallback for an empty list; [3, 1, 2, 10] gives (2 + 3) / 2
            // = 2.5.
            sb.Append("function getMedian(a,fb){if(!a.length)return fb;var s=a.slice().sort(function(x,y){return x-y;});var m=Math.floor(s.length/2);return s.length%2?s[m]:(s[m-1]+s[m])/2;}");
            sb.Append("function clamp(v,lo,hi){return Math.max(lo,Math.min(hi,v));}");
            // Reads n numbers from an array, also unwrapping a nested [[x, y, z]]. A non-array
            // takes the fallback, and a non-finite entry takes the fallback value at that index.
            sb.Append("function numArr(v,fb,n){var a=Array.isArray(v)&&Array.isArray(v[0])?v[0]:v;if(!Array.isArray(a))a=fb;var out=[];for(var k=0;k<n;k++){var x=Number(a[k]);out.push(isFinite(x)?x:fb[k]);}return out;}");
            sb.Append("function overlap1(a1,a2,b1,b2){return Math.max(0,Math.min(a2,b2)-Math.max(a1,b1));}");
            // Overlap on each axis relative to the smaller box, combined with min. Boxes 0-100 and
            // 50-150 on both axes give 50/100 = 0.5.
            sb.Append("function boxOverlapRatio(a,b){if(!a||!b)return 0;var ox=overlap1(a.x1,a.x2,b.x1,b.x2)/Math.max(1,Math.min(a.w,b.w));var oy=overlap1(a.y1,a.y2,b.y1,b.y2)/Math.max(1,Math.min(a.h,b.h));return Math.min(ox,oy);}");
            // The child rests on the parent when the parent is at least 1.15 times its area and
            // the child's center is higher (smaller image y). More than 25 percent of the child's
            // width must also overlap, and the child's bottom must reach within 18 percent of the
            // parent's height above the parent's top.
            sb.Append("function isSupportPair(child,parent){if(!child.box||!parent.box||child===parent)return false;if(parent.area<child.area*1.15)return false;if(child.area>parent.area*0.85)return false;var ox=overlap1(child.box.x1,child.box.x2,parent.box.x1,parent.box.x2)/Math.max(1,child.box.w);var verticalContact=child.box.y2>=parent.box.y1-parent.box.h*0.18&&child.box.y1<=parent.box.y2;return child.box.cy<parent.box.cy&&ox>0.25&&verticalContact;}");
            sb.Append("function hasSupportRelation(a,b){return (a.support===b)||(b.support===a);}");
            // Metadata is indexed by object_index when that is a number, and also by list position
            // when that slot is still free. Example: [{object_index:1}, {object_index:0}] ends as
            // metaList = [second, first].
            sb.Append("var rawMetaList=data.metadata||[];var metaList=[];rawMetaList.forEach(function(m,idx){if(!m)return;var oi=Number(m.object_index);if(isFinite(oi))metaList[oi]=m;if(!metaList[idx])metaList[idx]=m;});var recs=[];var mzVals=[];var failedParts=0;");
            sb.Append("for(var i=0;i<parts.length;i++){");
            sb.Append("var item=parts[i];if(!item||!item.url)continue;");
            sb.Append("try{");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadingObj") ?? "加载物体") + " '+(i+1)+'/'+parts.length+'</div>';");
            sb.Append("var ps=await loadGlb(item.url);");
            sb.Append("var box=new THREE.Box3().setFromObject(ps);");
            sb.Append("var sz=box.getSize(new THREE.Vector3());");
            sb.Append("var ct=box.getCenter(new THREE.Vector3());");
            sb.Append("ps.position.sub(ct);");
            sb.Append("var meta=metaList[i]||{};");
            sb.Append("var sc=numArr(meta.scale,[1,1,1],3);");
            sb.Append("var rot=numArr(meta.rotation,[0,0,0,1],4);");
            sb.Append("var tr=numArr(meta.translation,[0,0,0],3);");
            sb.Append("var hasMeta=!!(meta&&meta.scale&&meta.rotation&&meta.translation);");
            // Mean absolute metadata scale with a floor of 1e-4; [0.2, 0.4, 0.6] gives 0.4.
            sb.Append("var msu=Math.max(1e-4,(Math.abs(sc[0])+Math.abs(sc[1])+Math.abs(sc[2]))/3);");
            sb.Append("mzVals.push(tr[2]);");
            sb.Append("recs.push({scene:ps,si:i,maxDim:Math.max(sz.x,sz.y,sz.z,1e-5),baseH:Math.max(sz.y,1e-5),msu:msu,sc:sc,rot:rot,tr:tr,hasMeta:hasMeta,tX:0,tZ:0,fs:msu,bY:0,box:null,area:0,support:null});");
            sb.Append("}catch(e){failedParts++;console.warn('Part '+i+' failed:',e);}");
            sb.Append("}");
            sb.Append("if(failedParts>0){var fb=nextFallback(fallbackUrl,null);if(fb){_glbError='fallback';load_model(fb.url,false,fb.rest);}else{document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadFailed") ?? "加载失败") + "</div>';}return;}");
            sb.Append("if(recs.length===0){var fb=nextFallback(fallbackUrl,null);if(fb){_glbError='fallback';load_model(fb.url,false,fb.rest);}else{document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadFailed") ?? "加载失败") + "</div>';}return;}");
            // Metadata transforms are applied unchanged only when the data is marked authoritative
            // and every loaded part has scale, rotation and translation. Otherwise the heuristic
            // layout below is used.
            sb.Append("var useMetadataTransform=metadataAuthoritative&&recs.every(function(r){return r.hasMeta;});");
            sb.Append("var mergedRoot=new THREE.Group();");
            sb.Append("if(useMetadataTransform){");
            sb.Append("recs.forEach(function(r){var q=new THREE.Quaternion(r.rot[0],r.rot[1],r.rot[2],r.rot[3]).normalize();r.scene.quaternion.copy(q);r.scene.scale.set(Math.abs(r.sc[0]),Math.abs(r.sc[1]),Math.abs(r.sc[2]));r.scene.position.set(r.tr[0],r.tr[1],r.tr[2]);mergedRoot.add(r.scene);});");
            sb.Append("}else{");
            // Each part takes the box with the same index, or the first box. Its target span is
            // the larger of its box width and height on the plane, with a minimum of 0.08.
            // Example: image 1000 wide, box x 250-750 gives a span of 4 and tX = 0; tZ comes from
            // the inverted image y.
            sb.Append("if(hasBox){");
            sb.Append("var bsArr=[];");
            sb.Append("recs.forEach(function(r){");
            sb.Append("var bp=boxPrompts[r.si]||boxPrompts[0];");
            sb.Append("var bw=Math.max(1,Number(bp.x_max)-Number(bp.x_min));");
            sb.Append("var bh=Math.max(1,Number(bp.y_max)-Number(bp.y_min));");
            sb.Append("var cx=(Number(bp.x_min)+Number(bp.x_max))*0.5;");
            sb.Append("var cy=(Number(bp.y_min)+Number(bp.y_max))*0.5;");
            sb.Append("r.box={x1:Number(bp.x_min),y1:Number(bp.y_min),x2:Number(bp.x_max),y2:Number(bp.y_max),w:bw,h:bh,cx:cx,cy:cy};r.area=bw*bh;");
            sb.Append("var tSpan=Math.max((bw/imgW)*SW,(bh/imgH)*SH,0.08);");
            sb.Append("r.boxScale=tSpan/r.maxDim;");
            sb.Append("r.tX=((cx/imgW)-0.5)*SW;");
            sb.Append("r.tZ=(0.5-(cy/imgH))*SH;");
            sb.Append("bsArr.push(r.boxScale);");
            sb.Append("});");
            // Each part's size relative to the median is clamped to 0.65-1.45 for both metadata
            // and box. The two are blended 45/55 and applied to the box scale. Example: metadata
            // ratio 2 clamps to 1.45 and box ratio 1 gives blend 1.2025.
            sb.Append("var medMeta=getMedian(recs.map(function(r){return r.msu;}),1);");
            sb.Append("var medBox=getMedian(bsArr,1);");
            sb.Append("var minMZ=Math.min.apply(null,mzVals);var maxMZ=Math.max.apply(null,mzVals);");
            sb.Append("var mzSpan=Math.max(1e-6,maxMZ-minMZ);");
            sb.Append("recs.forEach(function(r){");
            sb.Append("var nmr=clamp(r.msu/medMeta,0.65,1.45);");
            sb.Append("var nbr=clamp(r.boxScale/Math.max(1e-6,medBox),0.65,1.45);");
            sb.Append("var blend=nmr*0.45+nbr*0.55;");
            sb.Append("r.fs=Math.max(1e-4,r.boxScale*blend);");
            // The metadata depth, normalized across all parts, nudges each part by at most 0.09
            // forward or back.
            sb.Append("var mzn=(r.tr[2]-minMZ)/mzSpan;");
            sb.Append("r.tZ+=(mzn-0.5)*0.18;");
            sb.Append("});");
            sb.Append("}else{");
            // Without usable boxes, the metadata scale and its x/z translation place the parts
            // directly.
            sb.Append("recs.forEach(function(r){r.fs=Math.max(1e-4,r.msu);r.tX=r.tr[0];r.tZ=r.tr[2];});");
            sb.Append("}");
            // Only the yaw of the metadata rotation is kept, taken from the rotated forward axis
            // projected onto the ground. Each part is then raised by half its scaled height so its
            // base sits at y = 0.
            sb.Append("recs.forEach(function(r){");
            sb.Append("var q=new THREE.Quaternion(r.rot[0],r.rot[1],r.rot[2],r.rot[3]).normalize();");
            sb.Append("var fw=new THREE.Vector3(0,0,1).applyQuaternion(q);fw.y=0;");
            // A forward axis that points almost straight up or down has no usable yaw, so the part
            // keeps its unrotated orientation.
            sb.Append("if(fw.lengthSq()>1e-8){fw.normalize();var yaw=Math.atan2(fw.x,fw.z);r.scene.quaternion.setFromAxisAngle(new THREE.Vector3(0,1,0),yaw);}");
            sb.Append("r.scene.scale.setScalar(r.fs);");
            sb.Append("var y=r.baseH*r.fs*0.5;r.bY=y;");
            sb.Append("r.scene.position.set(r.tX,y,r.tZ);");
            sb.Append("mergedRoot.add(r.scene);");
            sb.Append("});");
            sb.Append("if(hasBox&&recs.length>1){");
            sb.Append("var tmpA=new THREE.Box3();var tmpB=new THREE.Box3();");
            // Each part looks for its best-scoring support: 0.7 x horizontal overlap + 0.3 x
            // closeness of bottom to top. Above 0.34, it is lifted to rest 0.015 above the
            // supporter's top. Parts are processed in order, so a lift uses positions already
            // raised.
            sb.Append("recs.forEach(function(r){var best=null;var bestScore=0;recs.forEach(function(s){if(!isSupportPair(r,s))return;var ox=overlap1(r.box.x1,r.box.x2,s.box.x1,s.box.x2)/Math.max(1,r.box.w);var contact=1-clamp(Math.abs(r.box.y2-s.box.y1)/Math.max(1,s.box.h),0,1);var score=ox*0.7+contact*0.3;if(score>bestScore){best=s;bestScore=score;}});if(best&&bestScore>0.34){tmpA.setFromObject(r.scene);tmpB.setFromObject(best.scene);var lift=tmpB.max.y-tmpA.min.y+0.015;if(isFinite(lift)&&lift>0){r.scene.position.y+=lift;r.bY+=lift;r.support=best;}}});");
            sb.Append("}");
            sb.Append("if(hasBox&&recs.length>1){");
            sb.Append("var bA=new THREE.Box3();var bB=new THREE.Box3();");
            // Up to 8 passes push apart pairs whose world boxes overlap in x and z. Pairs in a
            // support relation are skipped, as are pairs where one box mostly contains another
            // over 1.35 times its area. Each side moves 0.42 x the smaller overlap, clamped to
            // 0.01-0.16. The loop stops on a pass with no push.
            sb.Append("for(var it=0;it<8;it++){");
            sb.Append("var moved=false;");
            sb.Append("for(var i=0;i<recs.length;i++){for(var j=i+1;j<recs.length;j++){");
            sb.Append("if(hasSupportRelation(recs[i],recs[j]))continue;");
            sb.Append("if(boxOverlapRatio(recs[i].box,recs[j].box)>0.55&&(recs[i].area>recs[j].area*1.35||recs[j].area>recs[i].area*1.35))continue;");
            sb.Append("var a=recs[i];var b=recs[j];bA.setFromObject(a.scene);bB.setFromObject(b.scene);");
            sb.Append("var oX=Math.min(bA.max.x,bB.max.x)-Math.max(bA.min.x,bB.min.x);");
            sb.Append("var oZ=Math.min(bA.max.z,bB.max.z)-Math.max(bA.min.z,bB.min.z);");
            sb.Append("if(oX<=0||oZ<=0)continue;");
            sb.Append("var dx=a.tX-b.tX;var dz=a.tZ-b.tZ;");
            // When two targets coincide, the current position difference or the index difference
            // supplies a push direction.
            sb.Append("if(Math.abs(dx)<1e-4&&Math.abs(dz)<1e-4){dx=(a.scene.position.x-b.scene.position.x)||(i-j);dz=(a.scene.position.z-b.scene.position.z)||(j-i);}");
            sb.Append("var len=Math.hypot(dx,dz)||1;var nx=dx/len;var nz=dz/len;");
            sb.Append("var push=Math.min(Math.max(Math.min(oX,oZ)*0.42,0.01),0.16);");
            sb.Append("a.scene.position.x+=nx*push;a.scene.position.z+=nz*push;");
            sb.Append("b.scene.position.x-=nx*push;b.scene.position.z-=nz*push;");
            sb.Append("moved=true;");
            sb.Append("}}");
            // After every pass, 68 percent of each offset from the target is kept, and the height
            // is restored to the resting value.
            sb.Append("recs.forEach(function(r){");
            sb.Append("r.scene.position.x=r.tX+(r.scene.position.x-r.tX)*0.68;");
            sb.Append("r.scene.position.z=r.tZ+(r.scene.position.z-r.tZ)*0.68;");
            sb.Append("r.scene.position.y=r.bY;");
            sb.Append("});");
            sb.Append("if(!moved)break;");
            sb.Append("}}");
            sb.Append("}");
            // The group is normalized to size 2 at the origin like a single model, and the export
            // is started on the next tick.
            sb.Append("model=mergedRoot;");
            sb.Append("var bbox=new THREE.Box3().setFromObject(model);");
            sb.Append("var bc=bbox.getCenter(new THREE.Vector3());");
            sb.Append("var bs=bbox.getSize(new THREE.Vector3());");
            sb.Append("var md=Math.max(bs.x,bs.y,bs.z);");
            sb.Append("model.scale.multiplyScalar(2/md);");
            sb.Append("model.position.sub(bc.multiplyScalar(2/md));");
            sb.Append("scene.add(model);");
            sb.Append("resetView();");
            sb.Append("document.getElementById('loading').style.display='none';");
            sb.Append("console.log('Multi-objects loaded:',recs.length,'parts');");
            sb.Append("setTimeout(exportSceneToGlb,0);");
            sb.Append("}");
            // GLB export with status flags (polled by C#)
            sb.Append("var _glbBase64='';var _glbReady=false;var _glbError='';");
            sb.Append("function exportSceneToGlb(){");
            sb.Append("if(!model){_glbError='no model';console.warn('Export: no model');return;}");
            sb.Append("if(typeof THREE.GLTFExporter==='undefined'){_glbError='no exporter';console.warn('GLTFExporter not available');return;}");
            sb.Append("console.log('Exporting scene to GLB...');");
            sb.Append("try{var exporter=new THREE.GLTFExporter();");
            sb.Append("exporter.parse(model,function(result){");
            sb.Append("try{var bytes=new Uint8Array(result);");
            // The binary string is built in 8192-byte slices rather than in one apply call over
            // the whole buffer before base64 encoding.
            sb.Append("var bin='';var BK=8192;for(var j=0;j<bytes.length;j+=BK)bin+=String.fromCharCode.apply(null,bytes.subarray(j,Math.min(j+BK,bytes.length)));");
            sb.Append("_glbBase64=btoa(bin);_glbReady=true;");
            sb.Append("console.log('GLB export ready:',_glbBase64.length,'chars');");
            sb.Append("}catch(e){_glbError='encode:'+e.message;console.error('GLB encode error:',e);}");
            sb.Append("},function(err){_glbError='parse:'+err;console.error('GLB parse error:',err);},{binary:true});");
            sb.Append("}catch(e){_glbError='init:'+e.message;console.error('GLB export init error:',e);}");
            sb.Append("}");
            // Returns the base64 length once ready, -1 after any error and 0 while the export is
            // still pending.
            sb.Append("function getGlbExportStatus(){return _glbReady?_glbBase64.length:(_glbError?-1:0);}");
            sb.Append("function getGlbExportError(){return _glbError;}");
            sb.Append("function getGlbChunk(s,l){return _glbBase64.substr(s,l);}");
            sb.Append("init();");
            sb.Append("</script></body></html>");
            return sb.ToString();
        }

        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            // 不再使用此路径，改为C#轮询方式
        }

        /// <summary>
        /// 启动C#轮询方式获取GLB导出数据
        /// </summary>
        private void StartGlbExportPolling()
        {
            _isExporting = true;
            Trace.WriteLine("GLB export: 开始轮询导出状态...");

            Task.Run(async () =>
            {
                try
                {
                    // 等待GLB导出完成（最多30秒）
                    int totalLen = 0;
                    for (int i = 0; i < 60; i++)  // 最多60次 * 500ms = 30秒
                    {
                        await Task.Delay(500);
                        // stop sets the browser to null, which ends the polling before the next
                        // script call.
                        if (browser == null) break;

                        var statusResult = await browser.EvaluateScriptAsync("getGlbExportStatus()");
                        if (statusResult.Success && statusResult.Result != null)
                        {
                            int len = Convert.ToInt32(statusResult.Result);
                            if (len > 0)
                            {
                                totalLen = len;
                                break;
                            }
                            if (len == -1)
                            {
                                // 导出出错，尝试获取错误信息
                                var errResult = await browser.EvaluateScriptAsync("getGlbExportError()");
                                string err = errResult.Success ? errResult.Result?.ToString() : "unknown";
                                Trace.WriteLine($"GLB export JS error: {err}");
                                _isExporting = false;
                                return;
                            }
                        }
                    }

                    if (totalLen <= 0)
                    {
                        Trace.WriteLine("GLB export: 超时或无数据");
                        _isExporting = false;
                        return;
                    }

                    Trace.WriteLine($"GLB export ready: {totalLen} chars base64, 开始拉取...");

                    // 分段读取base64数据（每段500KB chars）
                    int chunkSize = 500000;
                    var sb = new System.Text.StringBuilder(totalLen);
                    for (int offset = 0; offset < totalLen; offset += chunkSize)
                    {
                        int len = Math.Min(chunkSize, totalLen - offset);
                        var chunkResult = await browser.EvaluateScriptAsync($"getGlbChunk({offset},{len})");
                        if (chunkResult.Success && chunkResult.Result != null)
                        {
                            sb.Append(chunkResult.Result.ToString());
                        }
                        else
                        {
                            Trace.WriteLine($"GLB export: chunk read failed at offset {offset}");
                            _isExporting = false;
                            return;
                        }
                    }

                    // 解码并保存
                    byte[] glbBytes = Convert.FromBase64String(sb.ToString());
                    Trace.WriteLine($"GLB export decoded: {glbBytes.Length} bytes");

                    string? targetPath = null;
                    // The target is chosen on the UI thread, because cur_model_file is read and
                    // written there elsewhere.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                        {
                            targetPath = cur_model_file;
                        }
                        else
                        {
                            // 加载默认模型后首次导出，使用modelcache路径
                            targetPath = model_cache_path + ComUtils.GenRandNumString(8) + ".glb";
                            cur_model_file = targetPath;
                        }
                    });
                    File.WriteAllBytes(targetPath!, glbBytes);
                    Trace.WriteLine($"GLB export saved: {targetPath} ({glbBytes.Length} bytes)");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("GLB export polling error: " + ex.Message);
                }
                finally
                {
                    _isExporting = false;
                }
            });
        }

        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            Trace.WriteLine(e.Message);
        }

        /// <summary>
        /// Runs after each page load. Assembly data takes priority, loaded with a fallback argument
        /// built from the local file and URL, followed by export polling. Otherwise ThreeJsHelper
        /// loads the single model from the file or URL.
        /// </summary>
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            isLoadHistory = false;
            // 优先检查：如果有多物体assembly数据，使用专门加载器
            if (!string.IsNullOrEmpty(multiObjectsJson))
            {
                string fallback = ThreeJsHelper.GetModelFallbackArgument(cur_model_file, cur_model_url);
                Trace.WriteLine("加载多物体组装场景");
                browser.ExecuteScriptAsync("load_multi_objects(" + multiObjectsJson + "," + fallback + ")");
                // 启动GLB导出轮询（由JS异步执行，避免CefSharp回调问题）
                StartGlbExportPolling();
            }
            else if (!ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, true))
            {
                Trace.WriteLine("没有可加载的 MultiObjects 模型");
            }
        }

        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = System.Windows.DragDropEffects.Copy;
            else
                e.Effects = System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Remembers which thumbnail was pressed; the drag starts only when the 300 ms timer fires.
        /// </summary>
        private void Img_SaveModel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            curImgThumb = (System.Windows.Controls.Image)sender;
            dragTimer.Start();
        }

        // 保存文件
        public void saveModel()
        {
            if (_isExporting)
            {
                MessageBoxUtils.UCInfo(L("ThreeD_Multi_ExportingWait", "模型正在导出，请稍候..."), this);
                return;
            }
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError(L("ThreeD_Multi_NeedGenFirst", "请先生成模型"), this);
                return;
            }

            MessageBoxUtils.Pick(LanguageManager.GetString("ThreeD_Export_PickFormat"),
                new MessageBoxUtils.PickOption[]
                {
                    new MessageBoxUtils.PickOption { Icon = "🌐", Label = "GLB", Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc") },
                    new MessageBoxUtils.PickOption { Icon = "🦏", Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"), Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc") }
                },
                idx => { if (idx == 0) saveAsGlb(); else if (idx == 1) saveAsObj(); });
        }

        /// <summary>
        /// Copies the local file over the chosen path when one exists. Otherwise it downloads the
        /// remote model straight to that path, which then becomes cur_model_file. Copy exceptions
        /// are shown; download errors arrive through the callback.
        /// </summary>
        private void saveAsGlb()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                string saveFile = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect((IsSelected, selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            // 优先复制本地文件
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess(L("ThreeD_Multi_SaveSuccess", "保存成功: ") + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo(L("ThreeD_Multi_Downloading", "正在下载模型..."), this);
                                multiObjectsAPI.downloadModel(cur_model_url, selected_file, (ResponseData resp) =>
                                {
                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (!resp.IsError())
                                        {
                                            cur_model_file = selected_file;
                                            MessageBoxUtils.UCSuccess(L("ThreeD_Multi_SaveSuccess", "保存成功: ") + selected_file, this);
                                        }
                                        else
                                        {
                                            MessageBoxUtils.UCError(L("ThreeD_Multi_DownloadFailed", "下载失败: ") + resp.GetErrorInfo(), this);
                                        }
                                    });
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBoxUtils.UCError(L("ThreeD_Multi_SaveFailed", "保存失败: ") + ex.Message, this);
                        }
                    }
                }, "*.glb|*.glb", saveFile);
            });
        }

        /// <summary>
        /// The OBJ bundle is produced by ModelExportHelper from the scene loaded in the browser.
        /// Success reports the folder of the chosen file; a false result or an exception shows the
        /// failure message.
        /// </summary>
        private void saveAsObj()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                string saveFile = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                FileUtils.SaveFileSelect(async (IsSelected, selected_file) =>
                {
                    if (!IsSelected) return;
                    try
                    {
                        bool ok = await ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                var dir = System.IO.Path.GetDirectoryName(selected_file)!;
                                MessageBoxUtils.UCSuccess(string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"), dir), this);
                            }
                            else
                            {
                                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed"), this);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message, this);
                        });
                    }
                }, "*.obj|*.obj", saveFile);
            });
        }

        /// <summary>
        /// The first dropped path is used as a destination folder. The current model is copied
        /// there under its own file name, replacing any file of that name.
        /// </summary>
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (filenames?.Length > 0)
            {
                string dropPath = filenames[0];
                try
                {
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError(L("ThreeD_Multi_FileNotExist", "模型文件不存在"), this);
                        return;
                    }
                    string savePath = Path.Combine(dropPath, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, savePath, true);
                    MessageBoxUtils.UCSuccess(L("ThreeD_Multi_SavedTo", "已保存至：") + savePath, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        /// <summary>
        /// Saves the source image as a PNG preview named after the model; cache\12345678.glb gets
        /// cache\12345678.png. If re-encoding fails, the raw file is copied under the PNG name. The
        /// history list is then rebuilt, and all errors are only logged.
        /// </summary>
        private void saveToHistory(string modelPath)
        {
            try
            {
                // 生成模型的预览图(使用输入图片)
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    string previewImagePath = System.IO.Path.GetFileNameWithoutExtension(modelPath);
                    string previewPath = model_cache_path + previewImagePath + ".png";

                    // 保存输入图片作为预览
                    try
                    {
                        using (var img = System.Drawing.Image.FromFile(selected_upfile))
                        {
                            img.Save(previewPath, ImageFormat.Png);
                        }
                        Trace.WriteLine("输入图片已保存: " + previewPath);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("保存输入图片失败: " + ex.Message);
                        // 如果保存失败，尝试直接复制文件
                        try
                        {
                            File.Copy(selected_upfile, previewPath, true);
                        }
                        catch { }
                    }
                }

                // 刷新生成历史列表
                if (threeDModel.C_TDM_GenHistory != null)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        threeDModel.C_TDM_GenHistory.doInit(threeDModel);
                    });
                }

                Trace.WriteLine("模型已保存到生成历史: " + modelPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("保存到生成历史失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears isGening and notifies the host synchronously, directly when already on the UI
        /// thread and through Dispatcher.Invoke otherwise.
        /// </summary>
        private void updateParentBtn(ThreeDRunState state)
        {
            isGening = false;
            Action changeAction = () => runStateHost?.NotifyRunStateChanged("multi_objects", state);
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                changeAction();
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(changeAction);
            }
        }

        /// <summary>
        /// Shows or hides the generating overlays. Hiding also stops the progress timer but leaves
        /// the bar at its last value.
        /// </summary>
        private void toggleGeningView(bool isShowGeningView)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShowGeningView)
                {
                    G_GeningModel.Visibility = Visibility.Visible;
                    G_Processing.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    G_GeningModel.Visibility = Visibility.Collapsed;
                    G_Processing.Visibility = Visibility.Collapsed;

                    // 停止进度定时器
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }

                    // 不重置progress值，保留当前进度显示
                }
            });
        }

        /// <summary>
        /// Switches between the result panel and the waiting text. The texts and progress bar
        /// follow isGening at call time, so callers set that flag before calling.
        /// </summary>
        private void showModel(bool isShow)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    G_ModelResult.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    G_ModelResult.Visibility = Visibility.Collapsed;
                    TB_GenWaiting.Visibility = Visibility.Visible;
                }

                if (!isGening)
                {
                    TB_GenWaiting.Text = L("ThreeD_Multi_WaitGen", "等待生成");
                    PB_Status.Visibility = Visibility.Collapsed;
                    G_GenStatus_Panel.Margin = new Thickness(5);
                    G_Processing.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TB_GenWaiting.Text = L("ThreeD_Multi_Generating", "正在生成...");
                    PB_Status.Visibility = Visibility.Visible;
                    G_GenStatus_Panel.Margin = new Thickness(5, 0, 5, 5);
                    G_Processing.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Resumes the page's render loop when the tab becomes active; deactivation pauses it and
        /// cancels a pending drag.
        /// </summary>
        public void active()
        {
            resumeRendering();
        }

        public void deactive()
        {
            dragTimer?.Stop();
            pauseRendering();
        }

        public void pauseRendering()
        {
            ThreeJsHelper.PauseBrowserRendering(browser);
        }

        public void resumeRendering()
        {
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        /// <summary>
        /// Reports a running generation as Cancelled, ends polling, timers and export, and drains
        /// the queue. The interrupt wakes the thread from its sleep so it exits. The browser is
        /// disposed and set to null, so the next reloadModel or loadModel creates a new one.
        /// </summary>
        public void stop()
        {
            if (isGening)
            {
                updateParentBtn(ThreeDRunState.Cancelled);
            }

            taskQueryThreadWorking = false;
            _isExporting = false;
            progressTimer?.Stop();
            dragTimer?.Stop();

            // 清空任务队列
            while (task_query_queue.TryDequeue(out _)) { }

            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }

            if (browser != null)
            {
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null!;
            }
        }

        // 启动进度定时器（避免实例化点击的时候出问题启动进度条）
        private void startProgressTimer()
        {
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += delegate (object? ss, EventArgs ee)
                {
                    // 检查超时
                    double elapsedSeconds = (DateTime.Now - genStartTime).TotalSeconds;

                    // 超时检查
                    if (elapsedSeconds > GEN_TIMEOUT_SECONDS)
                    {
                        Trace.WriteLine("TDM_MultiObjects: 检测到超时");
                        ResetGenState(L("ThreeD_Multi_Timeout", "任务超时，已自动取消"));
                        return;
                    }

                    // 模拟进度计算
                    double pro = 0d;
                    double normalProgressEndTime = (double)simPercentBase * 0.8;

                    if (elapsedSeconds < normalProgressEndTime)
                    {
                        pro = (elapsedSeconds / (double)normalProgressEndTime) * 80d;
                    }
                    else
                    {
                        double decayFactor = elapsedSeconds - normalProgressEndTime;
                        pro = 80d + 15d * (1d - Math.Exp(-decayFactor / 120d));
                    }

                    pro = Math.Min(Math.Round(pro), 95d);

                    // 更新UI
                    SysUtils.RunOnMain(() =>
                    {
                        PB_Status.Progress = pro;
                    });
                };
            }

            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            genStartTime = DateTime.Now;
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }


        /// <summary>
        /// Empties the poll queue, then on the UI thread clears the generating flag, stops the
        /// timer, zeroes the bar and reports Failed. A non-empty message is shown in an info box.
        /// </summary>
        private void ResetGenState(string message = "")
        {
            // 清空任务队列
            while (task_query_queue.TryDequeue(out _)) { }

            SysUtils.RunOnMain(() =>
            {
                try
                {
                    isGening = false;

                    // 停止进度定时器
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }

                    // 重置进度
                    progress = 0;
                    PB_Status.Progress = 0;
                    G_Processing.Visibility = Visibility.Collapsed;
                    updateParentBtn(ThreeDRunState.Failed);

                    if (!string.IsNullOrEmpty(message))
                    {
                        MessageBoxUtils.Info(message);
                    }

                    Trace.WriteLine("TDM_MultiObjects: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("TDM_MultiObjects: 重置生成状态时出错: " + ex.Message);
                }
            });
        }
    }
}
