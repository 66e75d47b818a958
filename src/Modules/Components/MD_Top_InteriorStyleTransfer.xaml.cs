/*
 * Lets the user pick a room image and a reference image, sends both to a remote style-transfer
 * service, polls for the result and shows it in the host's before/after comparison view. doRun
 * checks the inputs, resizes both images into the cache folder and posts an asynchronous request,
 * then queues the returned task id. A background thread started by doInit drains that queue
 * through Query and handleQuery. handleQuery re-queues unfinished tasks and hands finished ones to
 * doDownImage. A generation counter, bumped by each run and by CancelGen, decides whether a
 * callback may still change the host's UI state, and every access to the shared queue locks on it.
 * doInit must run before doRun, since it supplies the host and the API client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Controls;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_InteriorStyleTransfer : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The prompt is sent unchanged with every request and is not editable from this control.
        /// </summary>
        const string DefaultPrompt = "图片2根据图片1的室内设计风格，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";

        /// <summary>
        /// Host panel stored by the first doInit; it owns the busy flag, the run button state and
        /// the comparison view that results update.
        /// </summary>
        MoreDetail moreDetail;
        ArchFacadeTransferAPI archFacadeTransferAPI;
        /// <summary>
        /// Polling worker, created once by initQueue, that reads taskQueue until taskQueueWorking
        /// becomes false.
        /// </summary>
        private Thread taskQueueThread;
        /// <summary>
        /// Incremented by doRun and CancelGen; a callback touches the UI only if the id it captured
        /// still equals this value. Example: a run gets 1 and a cancel makes it 2, so the late
        /// result of run 1 no longer changes the busy state.
        /// </summary>
        private int generationVersion = 0;
        /// <summary>
        /// Paths of the room image and the reference image; an empty string means nothing is
        /// chosen, which doRun rejects.
        /// </summary>
        string source_image = "";
        string ref_image = "";
        /// <summary>
        /// Ensures doInit builds the API client and starts the worker only on its first call.
        /// </summary>
        bool isFirstInit = true;

        /// <summary>
        /// Pending remote task ids, shared by request callbacks and the worker thread; every access
        /// locks on this queue.
        /// </summary>
        Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private bool taskQueueWorking = true;
        /// <summary>
        /// Limit for the per-task download retry counter checked in doDownImage.
        /// </summary>
        private int redownCount = 3;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged; the constructor makes this control its own DataContext, so XAML
        /// bindings resolve against it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MD_Top_InteriorStyleTransfer()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// The first call stores the host, creates the API client before the worker that uses it,
        /// and starts polling. Later calls only refresh the comparison images.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!this.isFirstInit)
            {
                this.resetCompareImage();
                return;
            }

            this.isFirstInit = false;
            this.moreDetail = moreDetail;

            archFacadeTransferAPI = new ArchFacadeTransferAPI();
            this.resetCompareImage();
            initQueue();
        }

        public void resetCompareImage()
        {
            // Before doInit there is no host, so there is nothing to reset.
            if (moreDetail?.C_MD_MoreDetail == null)
            {
                return;
            }

            moreDetail.C_MD_MoreDetail.updateCompareImage("int-restyle_before", "int-restyle_after");
        }

        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                // Each pass takes at most one task under the lock and queries it outside the lock,
                // so callbacks can enqueue without waiting. The loop sleeps half a second only
                // when the queue was empty.
                taskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        TaskQueueData taskQueueData = null;
                        lock (taskQueue)
                        {
                            if (taskQueue.Count > 0)
                            {
                                taskQueueData = taskQueue.Dequeue();
                            }
                        }
                        if (taskQueueData != null)
                        {
                            archFacadeTransferAPI.Query(taskQueueData.task_id, (resp) =>
                            {
                                handleQuery(taskQueueData, resp);
                            });
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }

            // A background thread does not keep the process alive at exit.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        /// <summary>
        /// Classifies one poll response. Succeeded with an output URL goes to download. Succeeded
        /// without a URL, failed or error ends the run with a message. Any other status, an absent
        /// status or an error response puts the task back for another poll.
        /// </summary>
        void handleQuery(TaskQueueData taskQueueData, ResponseData resp)
        {
            int generationId = GetGenerationId(taskQueueData);

            if (!resp.IsError())
            {
                string status = "";
                // The status may sit under msg or at the top level; if neither exists, status
                // stays empty and the task is re-queued.
                if (resp.IsPathExists("msg.status"))
                {
                    status = resp.GetString("msg.status");
                }
                else if (resp.IsPathExists("status"))
                {
                    status = resp.GetString("status");
                }

                if (status.Equals("succeeded"))
                {
                    string img_url = resp.GetString("msg.output");
                    if (!string.IsNullOrEmpty(img_url))
                    {
                        // The result file goes under cache\images, which is created first, named
                        // by ComUtils.GenRandNumString(16) with a .png extension.
                        string app_path = SysUtils.GetAppRootPath() + @"cache\images";
                        FileUtils.CreateDirectory(app_path);

                        string file_path = app_path + @"\" + ComUtils.GenRandNumString(16) + ".png";
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        // UI teardown is skipped when this run was cancelled or superseded, so a
                        // stale task cannot clear a newer run's busy state.
                        if (IsCurrentGeneration(generationId))
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                moreDetail.isAPIWorking = false;
                                moreDetail.Update_Btn_Run_Status(false);
                                moreDetail.C_MD_MoreDetail?.stopProgress();
                                MessageBoxUtils.Error("生成失败：未获取到图片");
                            });
                        }
                    }
                }
                else if (status.Equals("failed") || status.Equals("error"))
                {
                    if (IsCurrentGeneration(generationId))
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            moreDetail.isAPIWorking = false;
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail.stopProgress();
                            MessageBoxUtils.Error(resp.GetString("msg.error"));
                        });
                    }
                }
                else
                {
                    // Still running: requeue it for the next poll cycle.
                    lock (taskQueue)
                    {
                        taskQueue.Enqueue(taskQueueData);
                    }
                }
            }
            else
            {
                // A failed query is retried by requeueing the same task.
                lock (taskQueue)
                {
                    taskQueue.Enqueue(taskQueueData);
                }
            }
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            resetCompareImage();
        }

        /// <summary>
        /// Takes only the first path of a file drop as the room image; extra files are ignored.
        /// </summary>
        private void G_UploadSourceImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] filenames = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                this.source_image = filenames[0];
                showSourcePreview();
            }
        }

        private void G_UploadSourceImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }

        /// <summary>
        /// A right-click also pastes: the event is marked handled and the left-click paste handler
        /// is reused.
        /// </summary>
        private void B_PasteSourceImage_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void G_UploadRefImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] filenames = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                this.ref_image = filenames[0];
                showRefPreview();
            }
        }

        private void G_UploadRefImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }

        private void B_PasteRefImage_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Btn_Select_Source_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as System.Windows.FrameworkElement, (IsOK, img_path) =>
            {
                if (IsOK)
                {
                    this.source_image = img_path;
                    showSourcePreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a path that exists on disk replaces the current image; otherwise the previous
            // selection is kept.
            string path = SysUtils.PasteImage();
            if (path != null && File.Exists(path))
            {
                this.source_image = path;
                showSourcePreview();
            }
        }

        private void Img_ClearSourcePreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            showSourcePreview(false);
        }

        private void Btn_Select_Ref_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as System.Windows.FrameworkElement, (IsOK, img_path) =>
            {
                if (IsOK)
                {
                    this.ref_image = img_path;
                    showRefPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string path = SysUtils.PasteImage();
            if (path != null && File.Exists(path))
            {
                this.ref_image = path;
                showRefPreview();
            }
        }

        private void Img_ClearRefPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            showRefPreview(false);
        }

        /// <summary>
        /// With isShow false, the path is cleared and the picker is restored. With true, the
        /// preview appears only if the file exists; otherwise visibility and the path are left as
        /// they were. Both branches report the current inputs to the host.
        /// </summary>
        private void showSourcePreview(bool isShow = true)
        {
            if (!isShow)
            {
                this.G_Select_Source_Image.Visibility = System.Windows.Visibility.Visible;
                this.Img_SourcePreview.Visibility = System.Windows.Visibility.Hidden;
                this.Img_ClearSourcePreview.Visibility = System.Windows.Visibility.Hidden;
                source_image = "";
                NotifyInputImagesChanged();
                return;
            }

            if (File.Exists(this.source_image))
            {
                this.G_Select_Source_Image.Visibility = System.Windows.Visibility.Hidden;
                this.Img_SourcePreview.Visibility = System.Windows.Visibility.Visible;
                this.Img_ClearSourcePreview.Visibility = System.Windows.Visibility.Visible;
                this.Img_SourcePreview.Source = ImageUtils.getImageSource(this.source_image);
            }

            NotifyInputImagesChanged();
        }

        /// <summary>
        /// Same behavior as showSourcePreview, applied to the reference slot and ref_image.
        /// </summary>
        private void showRefPreview(bool isShow = true)
        {
            if (!isShow)
            {
                this.G_Select_Ref_Image.Visibility = System.Windows.Visibility.Visible;
                this.Img_RefPreview.Visibility = System.Windows.Visibility.Hidden;
                this.Img_ClearRefPreview.Visibility = System.Windows.Visibility.Hidden;
                ref_image = "";
                NotifyInputImagesChanged();
                return;
            }

            if (File.Exists(this.ref_image))
            {
                this.G_Select_Ref_Image.Visibility = System.Windows.Visibility.Hidden;
                this.Img_RefPreview.Visibility = System.Windows.Visibility.Visible;
                this.Img_ClearRefPreview.Visibility = System.Windows.Visibility.Visible;
                this.Img_RefPreview.Source = ImageUtils.getImageSource(this.ref_image);
            }

            NotifyInputImagesChanged();
        }

        /// <summary>
        /// Fills both slots from an external list. It drops empty or nonexistent paths and
        /// case-insensitive duplicates, then keeps the first two. Example: a.png, A.PNG, b.png
        /// gives source a.png and reference b.png; a single path clears the reference.
        /// </summary>
        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            List<string> normalized = imagePaths?
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToList();

            // A null argument leaves normalized null, so this falls back to an empty list and both
            // slots are cleared.
            normalized = normalized ?? new List<string>();
            source_image = normalized.Count > 0 ? normalized[0] : "";
            ref_image = normalized.Count > 1 ? normalized[1] : "";

            // Preview updates go through SysUtils.RunOnMain because they modify controls.
            SysUtils.RunOnMain(() =>
            {
                if (!string.IsNullOrEmpty(source_image))
                {
                    showSourcePreview(true);
                }
                else
                {
                    showSourcePreview(false);
                }

                if (!string.IsNullOrEmpty(ref_image))
                {
                    showRefPreview(true);
                }
                else
                {
                    showRefPreview(false);
                }
            });
        }

        /// <summary>
        /// Reports only files that exist, source first; if the source is empty, the reference
        /// becomes the only entry.
        /// </summary>
        private void NotifyInputImagesChanged()
        {
            List<string> paths = new List<string>();

            if (!string.IsNullOrEmpty(source_image) && File.Exists(source_image))
            {
                paths.Add(source_image);
            }

            if (!string.IsNullOrEmpty(ref_image) && File.Exists(ref_image))
            {
                paths.Add(ref_image);
            }

            moreDetail?.NotifyHostedInputImagesChanged(paths);
        }

        /// <summary>
        /// Stops the worker loop after its current pass; tasks still queued are no longer polled.
        /// </summary>
        public void Dispose()
        {
            this.taskQueueWorking = false;
        }

        public void OnCloudExampleItem_MouseDownEvent()
        {
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
        }

        /// <summary>
        /// Downloads the result. If the run is still current, it shows the result beside the
        /// original and ends the busy state. The saved-image list and edit history are updated even
        /// for superseded runs.
        /// </summary>
        void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            int generationId = GetGenerationId(taskQueueData);
            // Uses the original path recorded at submit time, so later changes to source_image do
            // not affect the comparison or the history.
            string originalInput = taskQueueData.GetExtraDataString("source_image");

            archFacadeTransferAPI.downloadImg(img_url, file_path, (resp2) =>
            {
                if (!resp2.IsError())
                {
                    if (IsCurrentGeneration(generationId))
                    {
                        // If the detail view is gone or rejects the pair, only the busy state is
                        // reset, and the return also skips history saving.
                        if (moreDetail.C_MD_MoreDetail == null
                            || !moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this))
                        {
                            moreDetail.isAPIWorking = false;
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail?.C_MD_MoreDetail?.stopProgress();
                            return;
                        }

                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                    }

                    // Errors while saving history are only traced, so they cannot undo a result
                    // already shown.
                    try
                    {
                        Newtonsoft.Json.Linq.JObject ex_info = new Newtonsoft.Json.Linq.JObject();
                        ex_info["gen_type"] = "ArchFacadeTransferAPI";
                        ex_info["desc"] = "室内风格转换\n\n原效果图:\n\n" + originalInput;
                        SaveImages.AddAndSaveImageItem(file_path, ex_info.ToString());
                        EditHistoryStore.AddHistory(originalInput, file_path, "", "ArchFacadeTransferAPI", "室内风格转换");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("保存历史记录失败: " + ex.Message);
                    }
                }
                else
                {
                    // On download failure, retries with the same URL and file until the task's
                    // counter reaches redownCount. It then stops and resets the busy state if the
                    // run is current.
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        if (IsCurrentGeneration(generationId))
                        {
                            MessageBoxUtils.Error("下载失败，正在重试...");
                        }
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        //图片无法下载？
                        if (IsCurrentGeneration(generationId))
                        {
                            moreDetail.isAPIWorking = false;
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail?.C_MD_MoreDetail?.stopProgress();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Entry point for the run button. It requires doInit, no run in progress and both images.
        /// It then marks the host busy, starts a progress timer with 360 and submits the request.
        /// </summary>
        public void doRun()
        {
            if (moreDetail == null || moreDetail.C_MD_MoreDetail == null)
            {
                MessageBoxUtils.Error("初始化失败，请稍后重试");
                return;
            }

            if (moreDetail.isAPIWorking)
            {
                return;
            }

            // Default mode used when the right-hand options panel is absent.
            string constraintMode = "accurate";
            if (moreDetail.C_MD_MidRight_ArchFacadeTransfer != null)
            {
                constraintMode = moreDetail.C_MD_MidRight_ArchFacadeTransfer.GetSelectedConstraintMode();
            }

            if (this.source_image.Length == 0)
            {
                MessageBoxUtils.Error("请选择室内图片");
                return;
            }

            if (this.ref_image.Length == 0)
            {
                MessageBoxUtils.Error("请选择参考图");
                return;
            }

            // New generation id; the inputs are copied so callbacks stay tied to what was
            // submitted even if the user changes the selection.
            int generationId = Interlocked.Increment(ref generationVersion);
            string originalInput = this.source_image;
            string referenceInput = this.ref_image;

            moreDetail.isAPIWorking = true;
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail.SetSingleResultMode(true, this.source_image);
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            Dictionary<string, Object> send_data = new Dictionary<string, Object>();
            Dictionary<string, Object> files = new Dictionary<string, Object>();

            string suffix = ".jpg";
            string app_path = SysUtils.GetAppRootPath() + @"cache";
            FileUtils.CreateDirectory(app_path);

            // Temp names include the generation id, e.g. temp_interior_style_source_img_3.jpg for
            // run 3, so separate runs use separate files. Both images are resized to a maximum
            // length of 1024.
            string temp_file_path = app_path + @"\temp_interior_style_source_img_" + generationId + suffix;
            ImageUtils.ResizeImageByMaxLenAndSave(originalInput, 1024, temp_file_path);
            files["input_image"] = temp_file_path;

            string temp_ref_file_path = app_path + @"\temp_interior_style_ref_img_" + generationId + suffix;
            ImageUtils.ResizeImageByMaxLenAndSave(referenceInput, 1024, temp_ref_file_path);
            files["reference_image"] = temp_ref_file_path;

            send_data["mode"] = constraintMode;

            // The token is sent only when a user token is configured.
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                send_data["token"] = token;

            send_data["prompt"] = DefaultPrompt;
            // Asynchronous mode: the response carries a task id under msg.id, which is then
            // polled, rather than the image.
            send_data["async"] = "true";
            send_data["_FILE_"] = files;

            archFacadeTransferAPI.facadeTransfer(send_data, (resp) =>
            {
                try
                {
                    if (resp.IsError())
                    {
                        if (IsCurrentGeneration(generationId))
                        {
                            moreDetail.isAPIWorking = false;
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail.stopProgress();
                            MessageBoxUtils.Error(resp.GetErrorInfo());
                        }
                        return;
                    }

                    string task_id = resp.GetString("msg.id");
                    // Without an id, the msg field is shown as the error.
                    if (task_id.Length == 0)
                    {
                        if (IsCurrentGeneration(generationId))
                        {
                            moreDetail.isAPIWorking = false;
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail.stopProgress();
                            MessageBoxUtils.Error(resp.GetString("msg"));
                        }
                        return;
                    }

                    // The generation id and original input travel with the task as extra data for
                    // handleQuery and doDownImage.
                    TaskQueueData task = new TaskQueueData();
                    task.task_id = task_id;
                    task.taskStartTime = DateTime.Now;
                    task.AddExtraData("generation_id", generationId.ToString());
                    task.AddExtraData("source_image", originalInput);
                    lock (taskQueue)
                    {
                        taskQueue.Enqueue(task);
                    }
                }
                catch (Exception e)
                {
                    // Any exception while reading the response ends the run with its message, if
                    // the run is still current.
                    if (IsCurrentGeneration(generationId))
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error(e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Invalidates the current run so its later callbacks leave the UI alone; the remote task
        /// is still polled and downloaded.
        /// </summary>
        public void CancelGen()
        {
            Interlocked.Increment(ref generationVersion);
        }

        private bool IsCurrentGeneration(int generationId)
        {
            // Volatile read, so the worker and callback threads see the latest increment.
            return Volatile.Read(ref generationVersion) == generationId;
        }

        private static int GetGenerationId(TaskQueueData taskQueueData)
        {
            // An absent or unparsable id returns 0, which no run receives because doRun's first
            // increment yields 1.
            if (taskQueueData == null || !int.TryParse(taskQueueData.GetExtraDataString("generation_id"), out int generationId))
            {
                return 0;
            }

            return generationId;
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            doRun();
        }

        /// <summary>
        /// Unloading stops the polling loop, as Dispose does.
        /// </summary>
        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.taskQueueWorking = false;
        }
    }
}
