/*
 * Lets the user pick one source image (by drag and drop, file picker, paste, or handed in by the
 * host detail page), enter a prompt, and send both to one of two generation services. The result
 * is downloaded, shown as a before/after comparison on the host, and recorded in the saved-image
 * list and edit history. doGen snapshots the image and prompt, stamps the request with a new run
 * id, and then either walks the ReplicateAIRedrawAPI chain of predictions, query and download
 * through nested callbacks, or hands off to doGenAIMultiAngle, which polls status, falls back to
 * an OSS status query, and downloads with retries. Each of those callbacks compares its captured
 * run id with currentRunId, so CancelGen or a newer doGen makes late responses do nothing. doInit
 * must run before most other members, because they dereference the host moreDetail; its first call
 * also creates the API clients and starts a background thread that services taskQueue.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_ReplicateAIRedraw.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_ReplicateAIRedraw : UserControl, INotifyPropertyChanged
    {
#pragma warning disable CS0067
        /// <summary>
        /// Event backing the INotifyPropertyChanged implementation; it is raised only through
        /// OnPropertyChanged below.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore CS0067


        /// <summary>
        /// With no argument, CallerMemberName fills propertyName with the name of the calling
        /// property, so a setter can simply call OnPropertyChanged().
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Host detail page, assigned in doInit; most members dereference it without a null check,
        /// so they must not run before doInit.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Path of the last successfully downloaded result, read by getGenImage; it stays empty
        /// until the first download succeeds.
        /// </summary>
        private String gened_img_file = "";

        /// <summary>
        /// Makes doInit create the API clients and start the queue thread only on its first call.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Mirrors selectedImageFiles[0], or is empty when nothing is selected; UpdateImageGrid and
        /// every method that replaces the selection keep the two in step.
        /// </summary>
        public String selected_upfile = "";
        /// <summary>
        /// Current source image paths; AddImages, showUploadPreview and SetSkillInputImages each
        /// keep the count at or below MAX_IMAGES.
        /// </summary>
        private readonly List<string> selectedImageFiles = new List<string>();
        /// <summary>
        /// With a cap of one, offering a new image while one is already selected shows a limit
        /// notice instead of replacing it, so a caller that wants to swap images has to clear the
        /// list first.
        /// </summary>
        private const int MAX_IMAGES = 1;
        private const int MAX_LONG_SIDE = 1204;

        /// <summary>
        /// Work items serviced by the thread started in initQueue; an item is dequeued, queried,
        /// and enqueued again while the server still reports it as running.
        /// </summary>
        private System.Collections.Generic.Queue<AIDesktopTools.DataItems.TaskQueueData> taskQueue = new System.Collections.Generic.Queue<AIDesktopTools.DataItems.TaskQueueData>();
        /// <summary>
        /// Loop condition of the queue thread; while it is true the thread keeps polling the queue.
        /// </summary>
        private bool taskQueueWorking = true;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        /// <summary>
        /// Retry limit shared by two counters: requeue_count for failed status queries in the queue
        /// thread and redown_count for failed downloads in doDownImage.
        /// </summary>
        private int redownCount = 3;
        /// <summary>
        /// Incremented once per submission and once per cancel; callbacks keep the value they
        /// started with and drop their work when IsCurrentRun finds a different value. Interlocked
        /// and Volatile are used because polling callbacks can run on thread-pool threads.
        /// </summary>
        private int currentRunId;

        /// <summary>
        /// Replaced with a fresh instance on every doGen after the previous one is cancelled, so a
        /// stale query cannot continue on the new client.
        /// </summary>
        private ReplicateAIRedrawAPI replicateAIRedrawAPI;
        /// <summary>
        /// Same replace-after-cancel pattern as the other client, but only for multi-angle runs.
        /// </summary>
        private AIMultiAngleGenAPI aiMultiAngleGenAPI;

        private System.Threading.Thread taskQueueThread;

        public MD_Top_ReplicateAIRedraw()
        {
            InitializeComponent();
            // Binding to itself lets the XAML resolve bindings against this control's own public
            // members.
            this.DataContext = this;
        }
        /// <summary>
        /// Called by the host each time this tool is shown; it syncs any preselected image,
        /// refreshes the comparison samples, and on the first call only sets up the clients and the
        /// queue thread.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            InfoElement.SetPlaceholder(TB_Prompt, Utils.LanguageManager.GetString("Edit_AIRedraw_PromptHint"));
            // Imports an image the host already selected; the Length check relies on the static
            // field being non-null.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(MoreDetail.from_selected_upfile);
                selected_upfile = MoreDetail.from_selected_upfile;
                UpdateImageGrid();
            }
            Extends.MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);
            // On later calls only the comparison images are refreshed; the clients and the
            // background thread already exist from the first call.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            else
            {
                replicateAIRedrawAPI = new ReplicateAIRedrawAPI();
                aiMultiAngleGenAPI = new AIMultiAngleGenAPI();
                isFirstInit = false;
            }
            resetCompareImage();
            // Reached only on the first call because of the early return above, so Thread.Start
            // inside initQueue runs once.
            initQueue();
        }
        /// <summary>
        /// Shows the copy cursor only for file drops, which are the only data Drop acts on.
        /// </summary>
        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // A drop can carry several paths; AddImages keeps at most MAX_IMAGES of them.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                AddImages(files);
            }
        }

        /// <summary>
        /// Adds existing, not-yet-selected files until the cap is hit. Example: with an empty
        /// selection and a drop of [a.png, b.png], a.png is added, then b.png meets the cap, the
        /// limit notice is shown, and the loop stops. Missing files and duplicates are skipped
        /// silently, and the grid is refreshed even when nothing was added.
        /// </summary>
        private void AddImages(string[] files)
        {
            foreach (var file in files)
            {
                if (selectedImageFiles.Count >= MAX_IMAGES)
                {
                    MessageBoxUtils.Info($"最多只能选择{MAX_IMAGES}张图片");
                    break;
                }
                if (File.Exists(file) && !selectedImageFiles.Contains(file))
                {
                    selectedImageFiles.Add(file);
                }
            }
            UpdateImageGrid();
        }

        /// <summary>
        /// Switches the upload area between its empty state and a single-image preview, and pushes
        /// the change to the host: an empty selection clears the host's static path and reports an
        /// empty image list, while a non-empty one sends the first path to the host preview.
        /// </summary>
        private void UpdateImageGrid()
        {
            if (selectedImageFiles.Count == 0)
            {
                G_SingleImagePreview.Visibility = Visibility.Hidden;
                Img_UploadPreview.Visibility = Visibility.Hidden;
                Btn_DeleteImage.Visibility = Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                selected_upfile = "";
                MoreDetail.from_selected_upfile = "";
                // Null-conditional here because this branch can be reached through
                // Btn_DeleteImage_Click before doInit; the non-empty branch below has no such
                // guard.
                moreDetail?.NotifyHostedInputImagesChanged(Array.Empty<string>());
                return;
            }

            G_SingleImagePreview.Visibility = Visibility.Visible;
            Img_UploadPreview.Visibility = Visibility.Visible;
            Btn_DeleteImage.Visibility = Visibility.Visible;
            TBL_Select_Image_Desc.Visibility = Visibility.Hidden;
            Btn_Select_Image.Visibility = Visibility.Hidden;
            Btn_Patse_Image.Visibility = Visibility.Hidden;
            // Only the first path is shown, which matches the cap of one.
            Img_UploadPreview.Source = Utils.ImageUtils.getImageSource(selectedImageFiles[0]);
            selected_upfile = selectedImageFiles[0];
            moreDetail.showUploadPreview(selected_upfile);
        }

        /// <summary>
        /// Clearing the list and calling UpdateImageGrid also resets the host's static path;
        /// Handled stops the click from bubbling to parent elements.
        /// </summary>
        private void Btn_DeleteImage_Click(object sender, MouseButtonEventArgs e)
        {
            selectedImageFiles.Clear();
            selected_upfile = "";
            UpdateImageGrid();
            e.Handled = true;
        }
        /// <summary>
        /// Adds a single existing file to the selection. Empty or missing paths are ignored, and
        /// when an image is already selected it shows the limit notice and returns without
        /// replacing it, which is why the regenerate message handler clears the list before calling
        /// this.
        /// </summary>
        public void showUploadPreview(string filePath = "")
        {
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                return;
            }

            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                MessageBoxUtils.Info($"最多只能选择{MAX_IMAGES}张图片");
                return;
            }

            if (!selectedImageFiles.Contains(filePath))
            {
                selectedImageFiles.Add(filePath);
            }

            UpdateImageGrid();
        }

        /// <summary>
        /// Replaces the whole selection. Null or empty entries and missing files are dropped,
        /// duplicates are removed ignoring case, and only the first MAX_IMAGES entries are kept; a
        /// null argument produces an empty selection and clears the preview. Example: with a.png
        /// and b.png on disk, ["", "a.png", "A.PNG", "b.png"] becomes ["a.png"].
        /// </summary>
        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            List<string> normalized = imagePaths?
                .Where(path => !string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MAX_IMAGES)
                .ToList() ?? new List<string>();

            selectedImageFiles.Clear();
            selectedImageFiles.AddRange(normalized);
            // FirstOrDefault returns null for an empty list, so the coalesce keeps selected_upfile
            // as an empty string rather than null.
            selected_upfile = selectedImageFiles.FirstOrDefault() ?? "";
            MoreDetail.from_selected_upfile = selected_upfile;
            UpdateImageGrid();
        }

        private void Img_ClearText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }
        /// <summary>
        /// Picks the before/after sample asset names from the host's api_name; any name that is not
        /// one of the two matched here falls back to the ai_redraw pair.
        /// </summary>
        public void resetCompareImage()
        {
            string api_name = moreDetail.moreDetailServerData.api_name;
            string before_name = "ai_redraw_before";
            string after_name = "ai_redraw_after";
            if (api_name.Equals("AIMultiAngleGenAPI"))
            {
                before_name = "ai_multi_angle_gen_before";
                after_name = "ai_multi_angle_gen_after";
            }
            else if (api_name.Equals("ReplicateAIRedrawAPI"))
            {
                before_name = "fluxpro_before";
                after_name = "fluxpro_after";
            }
            moreDetail.C_MD_MoreDetail.updateCompareImage(before_name, after_name);
        }
        /// <summary>
        /// Entry point for a generation run. api_model selects the flow: "AIMultiAngleGenAPI" goes
        /// through doGenAIMultiAngle, and any other value uses the ReplicateAIRedrawAPI chain
        /// inline below.
        /// </summary>
        public void doGen(String api_model)
        {
            Dictionary<string, object> form_data = new Dictionary<string, object>();
            Dictionary<string, object> _form_datas = new Dictionary<string, object>();

            // Each failed validation resets the host's run button before returning, so the UI does
            // not stay in the running state.
            if (selectedImageFiles.Count == 0)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            if (String.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请输入提示词");
                return;
            }

            // Incrementing before any request is sent invalidates every callback still pending
            // from earlier runs.
            int submitRunId = Interlocked.Increment(ref currentRunId);
            // The image path and trimmed prompt are snapshotted so that edits made while the run
            // is in progress do not change what is shown or recorded.
            String originalInput = selectedImageFiles[0];
            String promptSnapshot = TB_Prompt.Text.Trim();

            // The Redraw client is cancelled and replaced on every run, including multi-angle
            // runs.
            replicateAIRedrawAPI?.CancelQuery();
            replicateAIRedrawAPI = new ReplicateAIRedrawAPI();
            replicateAIRedrawAPI.resetQueryCount();

            AIMultiAngleGenAPI runAIMultiAngleApi = null;

            // Every run writes the resized upload to the same fixed cache file, overwriting the
            // previous one; the service receives this copy, while originalInput is what gets shown
            // and recorded.
            String temp_upfile_path = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache";
            AIDesktopTools.Utils.FileUtils.CreateDirectory(temp_upfile_path, false);
            String upFile = temp_upfile_path + "\\" + "temp_ai_redraw_gen_original_img.png";
            // Resized with a maximum length of 1024 into the cache file.
            AIDesktopTools.Utils.ImageUtils.ResizeImageByMaxLenAndSave(originalInput, 1024, upFile);


            // File fields go in a nested dictionary under "_FILE_", kept separate from plain
            // fields such as prompt and api_model.
            _form_datas["input_image"] = upFile;
            form_data["_FILE_"] = _form_datas;

            form_data["prompt"] = promptSnapshot;
            form_data["api_model"] = api_model;

            if (api_model.Equals("AIMultiAngleGenAPI"))
            {
                aiMultiAngleGenAPI?.CancelQuery();
                runAIMultiAngleApi = new AIMultiAngleGenAPI();
                aiMultiAngleGenAPI = runAIMultiAngleApi;
                // The original image size is read from the unresized input, not from the 1024 copy
                // that is uploaded.
                AIMultiAngleGenAPI.TryAddOriginalImageSize(form_data, originalInput);
            }

            // Started before the request branches, so every failure path below has to call stopGen
            // to end it.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            if (api_model.Equals("AIMultiAngleGenAPI"))
            {
                doGenAIMultiAngle(runAIMultiAngleApi, form_data, submitRunId, originalInput, promptSnapshot);
                return;
            }

            // Redraw chain: predictions returns a task id, query returns the output URL, and
            // downloadImg stores the image; each callback rechecks the run id before doing
            // anything.
            replicateAIRedrawAPI.predictions(form_data,
                (Utils.HttpUtils.ResponseEvent)(resp =>
                {
                    if (!IsCurrentRun(submitRunId))
                    {
                        return;
                    }

                    Trace.WriteLine(resp.RawData);
                    if (!resp.IsError())
                    {
                        // A success response without msg.id cannot be followed up, so the run ends
                        // with an error.
                        string task_id = resp.GetString("msg.id");
                        if (task_id.Length == 0)
                        {
                            stopGen();
                            Utils.MessageBoxUtils.HCError("生成失败", "错误");
                            return;
                        }

                        replicateAIRedrawAPI.query(task_id, resp2 =>
                        {
                            if (!IsCurrentRun(submitRunId))
                            {
                                return;
                            }

                            if (!resp2.IsError())
                            {
                                string img_url = resp2.GetString("msg.output");
                                if (string.IsNullOrEmpty(img_url))
                                {
                                    stopGen();
                                    Utils.MessageBoxUtils.HCError("生成失败：未获取到图片", "错误");
                                    return;
                                }

                                // A random 16-digit name inside cache\images keeps results from
                                // overwriting each other.
                                string file_name = Utils.ComUtils.GenRandNumString(16) + ".png";
                                String filePath = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache\\images";
                                AIDesktopTools.Utils.FileUtils.CreateDirectory(filePath, false);
                                filePath = filePath + "\\" + file_name;

                                replicateAIRedrawAPI.downloadImg(img_url, filePath, resp3 =>
                                {
                                    if (!IsCurrentRun(submitRunId))
                                    {
                                        return;
                                    }

                                    if (!resp3.IsError())
                                    {
                                        // Set before the UI step, so getGenImage returns the file
                                        // even if the comparison view later rejects it.
                                        gened_img_file = filePath;
                                        Utils.SysUtils.RunOnMain(() =>
                                        {
                                            // If the comparison cannot be shown, the run ends
                                            // without saving or recording history.
                                            if (moreDetail.C_MD_MoreDetail == null ||
                                                !moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, filePath, this))
                                            {
                                                stopGen();
                                                return;
                                            }

                                            stopGen();
                                            // After the comparison is shown the result is saved
                                            // through the host, added to the saved-image list with
                                            // a JSON description, and written to edit history with
                                            // the prompt snapshot.
                                            moreDetail.doSaveImage(false);

                                            var desc = new JObject();
                                            desc["gen_type"] = "RoomMultiAngleGenAPI";
                                            desc["desc"] = $"AI改图智能体\n\n原效果图:\n\n{originalInput}";
                                            SaveImages.AddAndSaveImageItem(filePath, desc.ToString());
                                            Utils.EditHistoryStore.AddHistory(originalInput, filePath, promptSnapshot, "AIMultiAngleGenAPI", "AI多角度生成");
                                        });
                                    }
                                    else
                                    {
                                        stopGen();
                                        Utils.MessageBoxUtils.HCError("下载图片失败：" + resp3.GetErrorInfo(), "错误");
                                    }
                                });
                            }
                            else
                            {
                                // Falls back to a generic retry message when the service gives no
                                // error text.
                                stopGen();
                                string errMsg = resp2.GetErrorInfo();
                                if (string.IsNullOrEmpty(errMsg))
                                {
                                    errMsg = "生成失败，请稍后重试";
                                }
                                Utils.MessageBoxUtils.HCError(errMsg, "错误");
                            }
                        });
                    }
                    else
                    {
                        stopGen();
                        string errMsg = resp.GetErrorInfo();
                        if (string.IsNullOrEmpty(errMsg))
                        {
                            errMsg = "提交任务失败，请检查网络或稍后重试";
                        }
                        Utils.MessageBoxUtils.HCError(errMsg, "错误");
                    }
                }));
        }

        /// <summary>
        /// Submits a multi-angle task and starts polling. Returns without a message if the run was
        /// superseded; otherwise errors end the run.
        /// </summary>
        private void doGenAIMultiAngle(AIMultiAngleGenAPI runApi, Dictionary<string, object> form_data, int submitRunId, string originalInput, string promptSnapshot)
        {
            if (runApi == null || !IsCurrentRun(submitRunId))
            {
                return;
            }

            runApi.predictions(form_data, resp =>
            {
                if (!IsCurrentRun(submitRunId))
                {
                    return;
                }

                if (resp.IsError())
                {
                    stopGen();
                    Utils.MessageBoxUtils.Error(resp.GetErrorInfo());
                    return;
                }

                Trace.WriteLine($"[AIMultiAngle] predictions response: {resp.RawData}");

                // Takes the first non-empty of four id fields. Example: a response with only
                // msg.id skips the empty msg.request_id and returns msg.id.
                string task_id = GetRespValue(resp, "msg.request_id", "msg.id", "data.request_id", "data.id");
                Trace.WriteLine($"[AIMultiAngle] parsed task_id: {task_id}");
                if (string.IsNullOrEmpty(task_id))
                {
                    stopGen();
                    // When there is no task id, the first non-empty of msg, data.msg or message is
                    // shown, otherwise a generic submit failure.
                    string msg = GetRespValue(resp, "msg", "data.msg", "message");
                    if (!string.IsNullOrEmpty(msg))
                    {
                        Utils.MessageBoxUtils.HCError(msg, "错误");
                    }
                    else
                    {
                        Utils.MessageBoxUtils.HCError("提交失败", "错误");
                    }
                    return;
                }

                Trace.WriteLine($"[AIMultiAngle] starting poll for task_id: {task_id}");
                PollAIMultiAngleTask(runApi, task_id, submitRunId, originalInput, promptSnapshot);
            });
        }

        /// <summary>
        /// Polls task status every 2 seconds until a result, failure, or 180 attempts. 180 attempts
        /// at 2 seconds each is about 360 seconds of waiting, the same figure passed to
        /// startProgressTimer.
        /// </summary>
        private void PollAIMultiAngleTask(AIMultiAngleGenAPI runApi, string taskId, int submitRunId, string originalInput, string promptSnapshot, int retry = 0)
        {
            Trace.WriteLine($"[AIMultiAngle] PollAIMultiAngleTask called, taskId={taskId}, retry={retry}");

            if (runApi == null || !IsCurrentRun(submitRunId))
            {
                return;
            }

            int maxRetry = 180;
            if (retry >= maxRetry)
            {
                stopGen();
                Utils.MessageBoxUtils.Error("生成超时，请稍后到历史记录中查看结果");
                return;
            }

            runApi.query(taskId, resp =>
            {
                if (!IsCurrentRun(submitRunId))
                {
                    return;
                }

                Trace.WriteLine($"[AIMultiAngle] query response: {resp.RawData}");

                if (resp.IsError())
                {
                    stopGen();
                    Utils.MessageBoxUtils.Error(resp.GetErrorInfo());
                    return;
                }

                string status = GetRespValue(resp, "msg.status", "data.status");
                Trace.WriteLine($"[AIMultiAngle] parsed status: {status}");

                // An empty status counts as processing, so a response without a status field keeps
                // the poll going.
                if (string.IsNullOrEmpty(status))
                {
                    status = "processing";
                }

                // Lowercasing lets upper-case states such as COMPLETED match the lower-case checks
                // below.
                status = status.ToLower();

                if (status.Equals("processing") || status.Equals("starting") || status.Equals("pending") || status.Equals("in_queue") || status.Equals("in_progress"))
                {
                    // The 2-second wait runs on the thread pool, so the next attempt and its
                    // callbacks run off the UI thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        PollAIMultiAngleTask(runApi, taskId, submitRunId, originalInput, promptSnapshot, retry + 1);
                    });
                    return;
                }

                // Result URL priority is oss_url, then output; if both are empty, a separate OSS
                // status query is used.
                if (status.Equals("succeeded") || status.Equals("completed"))
                {
                    string ossUrl = GetRespValue(resp, "msg.oss_url", "data.oss_url");
                    Trace.WriteLine($"[AIMultiAngle] oss_url: {ossUrl}");

                    if (string.IsNullOrEmpty(ossUrl))
                    {
                        ossUrl = GetRespValue(resp, "msg.output", "data.output");
                        Trace.WriteLine($"[AIMultiAngle] output: {ossUrl}");
                    }

                    if (string.IsNullOrEmpty(ossUrl))
                    {
                        Trace.WriteLine($"[AIMultiAngle] no output found, calling QueryAIMultiAngleOss");
                        QueryAIMultiAngleOss(runApi, taskId, submitRunId, originalInput, promptSnapshot);
                        return;
                    }

                    downloadAIMultiAngleResult(runApi, ossUrl, submitRunId, originalInput, promptSnapshot);
                    return;
                }

                // Terminal failures end the run and show msg.error, data.error, or a generic
                // message.
                if (status.Equals("failed") || status.Equals("canceled") || status.Equals("cancelled"))
                {
                    stopGen();
                    string errMsg = GetRespValue(resp, "msg.error", "data.error");
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = "生成失败，请稍后重试";
                    }
                    Utils.MessageBoxUtils.Error(errMsg);
                    return;
                }

                // Unrecognised states keep polling and count toward the 180-attempt limit like
                // processing states.
                Trace.WriteLine($"[AIMultiAngle] unknown status '{status}', continue polling");
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    PollAIMultiAngleTask(runApi, taskId, submitRunId, originalInput, promptSnapshot, retry + 1);
                });
            });
        }

        /// <summary>
        /// Fallback when a completed task has no URL. It queries OSS status up to six times, retry
        /// 0 through 5, 2 seconds apart, and downloads only when oss_url is non-empty and status
        /// equals "completed" ignoring case. Error responses and other states each use up one
        /// retry.
        /// </summary>
        private void QueryAIMultiAngleOss(AIMultiAngleGenAPI runApi, string taskId, int submitRunId, string originalInput, string promptSnapshot, int retry = 0)
        {
            if (runApi == null || !IsCurrentRun(submitRunId))
            {
                return;
            }

            runApi.query_oss_status(taskId, resp =>
            {
                if (!IsCurrentRun(submitRunId))
                {
                    return;
                }

                if (!resp.IsError())
                {
                    string status = GetRespValue(resp, "msg.status", "data.status");
                    string ossUrl = GetRespValue(resp, "msg.oss_url", "data.oss_url");
                    // GetRespValue returns an empty string rather than null, so calling Equals on
                    // status is fine even when the field is missing.
                    if (!string.IsNullOrEmpty(ossUrl) && status.Equals("completed", StringComparison.OrdinalIgnoreCase))
                    {
                        downloadAIMultiAngleResult(runApi, ossUrl, submitRunId, originalInput, promptSnapshot);
                        return;
                    }
                }

                if (retry >= 5)
                {
                    stopGen();
                    Utils.MessageBoxUtils.Error("获取生成结果失败，请稍后重试");
                    return;
                }

                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    QueryAIMultiAngleOss(runApi, taskId, submitRunId, originalInput, promptSnapshot, retry + 1);
                });
            });
        }

        /// <summary>
        /// Downloads the result into a new random file in cache\images. A failed download is
        /// retried immediately, without delay and with a fresh file name, up to three more times,
        /// so four attempts in total, before the run ends with the last error.
        /// </summary>
        private void downloadAIMultiAngleResult(AIMultiAngleGenAPI runApi, string imageUrl, int submitRunId, string originalInput, string promptSnapshot, int retry = 0)
        {
            Trace.WriteLine($"[AIMultiAngle] downloadAIMultiAngleResult called, imageUrl={imageUrl}, retry={retry}");

            if (runApi == null || !IsCurrentRun(submitRunId))
            {
                return;
            }

            if (string.IsNullOrEmpty(imageUrl))
            {
                Trace.WriteLine($"[AIMultiAngle] imageUrl is empty, stopping");
                stopGen();
                Utils.MessageBoxUtils.Error("生成失败，未获取到图片链接");
                return;
            }

            string file_name = Utils.ComUtils.GenRandNumString(16) + ".png";
            string filePath = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache\\images";
            AIDesktopTools.Utils.FileUtils.CreateDirectory(filePath, false);
            filePath = filePath + "\\" + file_name;

            Trace.WriteLine($"[AIMultiAngle] downloading to: {filePath}");

            runApi.downloadImg(imageUrl, filePath, resp =>
            {
                if (!IsCurrentRun(submitRunId))
                {
                    return;
                }

                Trace.WriteLine($"[AIMultiAngle] download response: isError={resp.IsError()}, RawData={resp.RawData}");

                if (!resp.IsError())
                {
                    Trace.WriteLine($"[AIMultiAngle] download success!");
                    // Recorded before the UI step, as in the Redraw path, so getGenImage can
                    // return it even if the comparison is rejected.
                    gened_img_file = filePath;
                    Utils.SysUtils.RunOnMain(() =>
                    {
                        if (moreDetail.C_MD_MoreDetail == null ||
                            !moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, filePath, this))
                        {
                            stopGen();
                            return;
                        }

                        stopGen();
                        moreDetail.doSaveImage(false);

                        // History is written only after the comparison accepted the images and the
                        // host saved the result.
                        SaveGeneratedHistory(filePath, "AIMultiAngleGenAPI", "AI多角度生成", originalInput, promptSnapshot);
                    });
                    return;
                }

                if (retry < 3)
                {
                    Trace.WriteLine($"[AIMultiAngle] download failed, retrying... ({retry + 1}/3)");
                    downloadAIMultiAngleResult(runApi, imageUrl, submitRunId, originalInput, promptSnapshot, retry + 1);
                    return;
                }

                Trace.WriteLine($"[AIMultiAngle] download failed after 3 retries");
                stopGen();
                Utils.MessageBoxUtils.Error(resp.GetErrorInfo());
            });
        }

        /// <summary>
        /// Copies the source image into cache\&lt;genType&gt; under a random name, keeping its
        /// extension or using .jpg when it has none, so the history entry refers to that copy. It
        /// then adds the saved-image item and the edit-history entry. Nothing is recorded when the
        /// source file is missing, and any exception is swallowed so a history failure does not
        /// affect a finished run.
        /// </summary>
        private void SaveGeneratedHistory(string filePath, string genType, string descTitle, string originalInput, string promptSnapshot)
        {
            try
            {
                if (!string.IsNullOrEmpty(originalInput) && File.Exists(originalInput))
                {
                    string saveTempPath = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache\\" + genType;
                    AIDesktopTools.Utils.FileUtils.CreateDirectory(saveTempPath, false);
                    string ext = System.IO.Path.GetExtension(originalInput);
                    string targetFilename = saveTempPath + "\\" + Utils.ComUtils.GenRandNumString(16) + (ext.Length == 0 ? ".jpg" : ext);
                    File.Copy(originalInput, targetFilename, true);

                    var desc = new JObject();
                    desc["gen_type"] = genType;
                    desc["desc"] = $"{descTitle}\n\n原效果图:\n\n{targetFilename}";
                    SaveImages.AddAndSaveImageItem(filePath, desc.ToString());

                    Utils.EditHistoryStore.AddHistory(originalInput, filePath, promptSnapshot, genType, descTitle);
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Bumping the run id first makes every pending callback of the current run ignore its
        /// result; both clients are then cancelled. The run button and progress bar are not reset
        /// here, because stopGen is not called.
        /// </summary>
        public void CancelGen()
        {
            Interlocked.Increment(ref currentRunId);
            replicateAIRedrawAPI?.CancelQuery();
            aiMultiAngleGenAPI?.CancelQuery();
        }

        /// <summary>
        /// True only while no newer doGen or CancelGen has incremented the counter since
        /// submitRunId was taken.
        /// </summary>
        private bool IsCurrentRun(int submitRunId)
        {
            return Volatile.Read(ref currentRunId) == submitRunId;
        }

        /// <summary>
        /// Returns the first non-empty value among the given JSON paths, skipping null or empty
        /// paths; it returns an empty string for null input or when nothing matches, so callers
        /// test with IsNullOrEmpty.
        /// </summary>
        private string GetRespValue(ResponseData resp, params string[] paths)
        {
            if (resp == null || paths == null)
            {
                return "";
            }

            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }
                string val = resp.GetString(path);
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
            }
            return "";
        }

        /// <summary>
        /// Ends the running state on the host by resetting the run button and stopping the progress
        /// bar; it dereferences C_MD_MoreDetail without a null check.
        /// </summary>
        private void stopGen()
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        /// <summary>
        /// Starts a background thread that drains taskQueue: each item is queried, items still
        /// IN_PROGRESS or IN_QUEUE go straight back into the queue, FAILED or TIMED_OUT ends the
        /// run with the service message, and COMPLETED downloads the first output image. When the
        /// queue is empty the thread sleeps 500 ms between checks.
        /// </summary>
        private void initQueue()
        {
            if (taskQueueThread is null)
            {
                taskQueueThread = new System.Threading.Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        if (taskQueue.Count > 0)
                        {
                            TaskQueueData taskQueueData = taskQueue.Dequeue();
                            replicateAIRedrawAPI.query(taskQueueData.task_id, resp2 =>
                            {
                                if (!resp2.IsError())
                                {
                                    string status = resp2.GetString("status");
                                    if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))
                                    {
                                        taskQueue.Enqueue(taskQueueData);
                                        return;
                                    }
                                    else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))
                                    {
                                        moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();
                                        string err_msge = resp2.GetString("output.message");
                                        // Uses output.message when present, otherwise the
                                        // top-level error field.
                                        err_msge = err_msge.Length == 0 ? resp2.GetString("error") : err_msge;
                                        Utils.MessageBoxUtils.Error(err_msge);
                                    }
                                    else if (status.Equals("COMPLETED"))
                                    {
                                        // A completed task with no images shows the refund notice
                                        // and leaves the item out of the queue.
                                        JArray images = resp2.GetArray("output.images");
                                        if (images == null || images.Count == 0)
                                        {
                                            Utils.MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                            return;
                                        }

                                        JObject jObject = (JObject)images[0];
                                        string img_url = jObject["image"].ToString();
                                        string filename = jObject["filename"].ToString();

                                        string file_name = Utils.ComUtils.GenRandNumString(16) + ".png";
                                        String filePath = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache\\images";
                                        AIDesktopTools.Utils.FileUtils.CreateDirectory(filePath, false);
                                        filePath = filePath + "\\" + file_name;

                                        doDownImage(taskQueueData, img_url, filePath);
                                    }
                                }
                                else
                                {
                                    // A failed status query puts the item back with a fresh start
                                    // time up to redownCount times, then ends the run.
                                    if (taskQueueData.requeue_count < redownCount)
                                    {
                                        taskQueueData.requeue_count++;
                                        taskQueueData.taskStartTime = DateTime.Now;
                                        taskQueue.Enqueue(taskQueueData);
                                        Utils.MessageBoxUtils.Error("出错，已重新加入队列...");
                                    }
                                    else
                                    {
                                        moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();
                                    }
                                }
                            });
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                });
            }
            // As a background thread it does not keep the process alive when the application
            // exits.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        /// <summary>
        /// Subscribed on Loaded and removed on Unloaded, so broadcast messages are handled only
        /// while the control is in the visual tree.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AIDesktopTools.Extends.MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }
        /// <summary>
        /// Makes an existing generated file the new source image on the UI thread; empty or missing
        /// paths are ignored.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                return;
            }
            AIDesktopTools.Utils.SysUtils.RunOnMain(() =>
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(img_file);
                selected_upfile = img_file;
                MoreDetail.from_selected_upfile = img_file;
                UpdateImageGrid();
            });
        }
        /// <summary>
        /// Returns null until a result exists on disk, otherwise a fresh image source loaded from
        /// gened_img_file.
        /// </summary>
        public BitmapImage getGenImage()
        {
            if (string.IsNullOrEmpty(gened_img_file) || !File.Exists(gened_img_file))
            {
                return null;
            }
            return Utils.ImageUtils.getImageSource(gened_img_file);
        }
        /// <summary>
        /// Handles two broadcast actions; for MD_RegenToTop_AIRedraw the file carried in StringData
        /// becomes the new source image, or "请先生成" is shown if it does not exist.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, Extends.MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(Extends.MsgBroadcastAction.UpdateGeningStatus))
            {
                var data = (AIDesktopTools.DataItems.GeningStatusData)e.Data.ObjectData;
                if (data.api_name.Equals("RemoveBgAPI"))
                {
                    var status = data.status;
                    Utils.SysUtils.RunOnMain(() =>
                    {
                        return;
                    });
                }
            }
            else if (e.Data.Action.Equals(Extends.MsgBroadcastAction.MD_RegenToTop_AIRedraw))
            {
                if (!File.Exists(e.Data.StringData))
                {
                    Utils.MessageBoxUtils.Error("请先生成");
                    return;
                }
                // The selected path and the host's static path are set immediately;
                // UpdateImageGrid sets them again once the UI-thread block runs.
                selected_upfile = e.Data.StringData;
                MoreDetail.from_selected_upfile = selected_upfile;
                string regenFile = e.Data.StringData;
                Utils.SysUtils.RunOnMain(() =>
                {
                    // The current selection is replaced with the requested file and the preview
                    // is refreshed.
                    selectedImageFiles.Clear();
                    // The list is cleared first because showUploadPreview refuses new files when
                    // the one-image cap is already reached.
                    showUploadPreview(regenFile);
                });
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            AIDesktopTools.Extends.MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// Downloads a result found by the queue thread. On success the comparison uses the current
        /// selected_upfile, not a snapshot, and the source is copied into cache\ReplicateAIRedraw
        /// as a .jpg for the history entry, which has an empty prompt. A failed download is retried
        /// immediately, up to redownCount times, before the run ends.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            replicateAIRedrawAPI.downloadImg(img_url, file_path, resp2 =>
            {
                if (!resp2.IsError())
                {
                    if (moreDetail.C_MD_MoreDetail == null ||
                        !moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                        return;
                    }

                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    try
                    {
                        string saveTempPath = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache\\ReplicateAIRedraw";
                        AIDesktopTools.Utils.FileUtils.CreateDirectory(saveTempPath, false);
                        saveTempPath = saveTempPath + "\\" + Utils.ComUtils.GenRandNumString(16) + ".jpg";
                        // Copies without overwrite; the random 16-digit name keeps the target new
                        // on each call.
                        File.Copy(selected_upfile, saveTempPath);

                        var desc = new JObject();
                        desc["gen_type"] = "ReplicateAIRedrawAPI";
                        desc["desc"] = $"AI改图智能体\n\n原效果图:\n\n{saveTempPath}";
                        SaveImages.AddAndSaveImageItem(file_path, desc.ToString());
                        Utils.EditHistoryStore.AddHistory(selected_upfile, file_path, "", "ReplicateAIRedrawAPI", "AI改图智能体");
                    }
                    catch (Exception)
                    {
                        // history storage failures are ignored
                    }
                }
                else
                {
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        Utils.MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        Utils.MessageBoxUtils.Error("下载失败");
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                    }
                }
            });
        }

        /// <summary>
        /// Opens the input picker next to the clicked element, limited to PNG, JPG and GIF, and
        /// adds the chosen file through AddImages so the cap and duplicate checks still apply.
        /// </summary>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Utils.ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    AddImages(new string[] { filename });
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// PasteImage yields a file path or null; only an existing file is passed on to AddImages.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string pasteResult_imageFilename = Utils.SysUtils.PasteImage();
            if (pasteResult_imageFilename != null && File.Exists(pasteResult_imageFilename))
            {
                AddImages(new string[] { pasteResult_imageFilename });
            }
        }

        /// <summary>
        /// A right-click on the paste border is turned into a click on Btn_Patse_Image, and Handled
        /// stops the default right-click handling.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Utils.ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }
    }
}
