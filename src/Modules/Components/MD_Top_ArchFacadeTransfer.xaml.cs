/*
 * Collects a source facade image and a reference image, submits them to a facade style-transfer
 * service, polls the returned task until it finishes, then downloads the result and shows it
 * against the source in the host's comparison view. doRun checks the inputs, writes resized
 * temporary copies and sends an asynchronous request; its callback puts the task id on a queue. A
 * background thread started once by doInit takes tasks off that queue and queries their status,
 * and handleQuery either re-queues the task or hands a finished result to doDownImage. The host's
 * isAPIWorking flag blocks a second run, and each success or failure path clears it along with the
 * run button and progress display. Picking, pasting, dropping or clearing an image updates its
 * preview and reports the current valid input paths to the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_ArchFacadeTransfer : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host panel assigned once in doInit; most methods dereference it without a null check, so
        /// doInit must run before doRun or any query callback.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Created in doInit and used both by doRun on the calling thread and by the polling
        /// thread.
        /// </summary>
        private ArchFacadeTransferAPI archFacadeTransferAPI;

        #region 属性绑定

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        // 源图（必填，被迁移风格的图）
        private string source_image = "";
        // 参考图（必填，提供风格）
        private string ref_image = "";

        private Thread taskQueueThread;
        /// <summary>
        /// Shared between the polling thread and the API callbacks; every Enqueue and Dequeue in
        /// this class happens inside lock(taskQueue).
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Checked at the top of each loop pass, so after Dispose clears it the worker stops once
        /// its current pass ends.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Used as the limit for two separate counters: requeue_count for failed status queries and
        /// redown_count for failed downloads. With 3, each counter allows three retries after the
        /// first failure, so four attempts in total.
        /// </summary>
        private int redownCount = 3;

        /// <summary>
        /// Makes doInit do its one-time setup (host, API, polling thread) only on the first call.
        /// </summary>
        private bool isFirstInit = true;

        public MD_Top_ArchFacadeTransfer()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Later calls only reset the comparison images, which keeps a second thread from being
        /// created or started.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }

            isFirstInit = false;
            this.moreDetail = moreDetail;
            archFacadeTransferAPI = new ArchFacadeTransferAPI();

            resetCompareImage();
            initQueue();
        }

        public void resetCompareImage()
        {
            // Puts the host's comparison view back to this feature's fixed before/after pair of
            // images.
            moreDetail.C_MD_MoreDetail.updateCompareImage("facade-transfer_before", "facade-transfer_after");
        }

        private void initQueue()
        {
            // Creates the thread only if none exists; doInit's first-call guard keeps this method
            // from running twice.
            if (taskQueueThread == null)
            {
                taskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        TaskQueueData taskQueueData = default(TaskQueueData);
                        bool hasTask = false;
                        // Only the dequeue is under the lock. The status query runs outside it, so
                        // callbacks can re-queue tasks without waiting on the worker.
                        lock (taskQueue)
                        {
                            if (taskQueue.Count > 0)
                            {
                                taskQueueData = taskQueue.Dequeue();
                                hasTask = true;
                            }
                        }
                        if (hasTask)
                        {
                            // The loop does not wait for this callback itself; handleQuery decides
                            // in the callback whether the task goes back on the queue.
                            archFacadeTransferAPI.Query(taskQueueData.task_id, (ResponseData resp) =>
                            {
                                handleQuery(taskQueueData, resp);
                            });
                        }
                        else
                        {
                            // When the queue is empty, the worker sleeps 500 ms between checks,
                            // which sets the polling rhythm.
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                });
            }

            // A background thread does not keep the process alive when the application exits.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        private void handleQuery(TaskQueueData taskQueueData, ResponseData resp)
        {
            if (!resp.IsError())
            {
                string status = "";
                // Status is read from "msg.status" first and then from top-level "status", so both
                // response shapes work; if neither exists, status stays empty.
                if (resp.IsPathExists("msg.status"))
                {
                    status = resp.GetString("msg.status");
                }
                else if (resp.IsPathExists("status"))
                {
                    status = resp.GetString("status");
                }

                // Any error field, nested or top-level, forces "failed" even when a status such as
                // "succeeded" was also present.
                status = (resp.IsPathExists("msg.error") || resp.IsPathExists("error")) ? "failed" : status;

                // Both lower-case and upper-case in-progress values are accepted. These re-queue
                // without touching requeue_count, so a task that stays pending is polled with no
                // count limit.
                if (status.Equals("processing") || status.Equals("IN_QUEUE") || status.Equals("IN_PROGRESS") || status.Equals("pending"))
                {
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                    return;
                }

                if (status.Equals("failed") || status.Equals("FAILED"))
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    string errorMsg = "";
                    // Top-level "error" is preferred, then "msg.error", then a generic failure
                    // text.
                    if (resp.IsPathExists("error"))
                    {
                        errorMsg = resp.GetString("error");
                    }
                    if (string.IsNullOrEmpty(errorMsg) && resp.IsPathExists("msg.error"))
                    {
                        errorMsg = resp.GetString("msg.error");
                    }
                    MessageBoxUtils.Error(!string.IsNullOrEmpty(errorMsg) ? errorMsg : "处理失败");
                    return;
                }

                if (status.Equals("succeeded") || status.Equals("COMPLETED"))
                {
                    string imgUrl = "";
                    // The result URL is read from "msg.output" first, then "output".
                    if (resp.IsPathExists("msg.output"))
                    {
                        imgUrl = resp.GetString("msg.output");
                    }
                    else if (resp.IsPathExists("output"))
                    {
                        imgUrl = resp.GetString("output");
                    }

                    // A success status without a URL still ends the run, with an error message and
                    // the UI reset.
                    if (string.IsNullOrEmpty(imgUrl))
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        return;
                    }

                    string dirPath = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(dirPath, false);
                    string filePath = dirPath + "\\" + ComUtils.GenRandNumString(16) + ".png";

                    doDownImage(taskQueueData, imgUrl, filePath);
                    return;
                }

                // An unknown status, including the empty one when no status field exists, is
                // logged and re-queued with no count limit.
                System.Diagnostics.Trace.WriteLine($"ArchFacadeTransfer: 未知状态 '{status}'，继续轮询");
                lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                return;
            }

            // A failed query is retried through the queue while requeue_count is below
            // redownCount. With 3, failures at counts 0, 1 and 2 re-queue the task, and a fourth
            // failure ends the run. The count is never reset, so errors over a task's whole
            // polling life count toward one limit.
            if (taskQueueData.requeue_count < redownCount)
            {
                taskQueueData.requeue_count++;
                lock (taskQueue) taskQueue.Enqueue(taskQueueData);
            }
            else
            {
                moreDetail.isAPIWorking = false;
                moreDetail.Update_Btn_Run_Status(false);
                moreDetail.C_MD_MoreDetail.stopProgress();
                MessageBoxUtils.Error("查询任务状态失败，请稍后重试");
            }
        }

        /// <summary>
        /// Downloads the result to file_path. On success it shows the result and records it; on
        /// failure it calls itself again with the same arguments until redown_count reaches
        /// redownCount.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            archFacadeTransferAPI.downloadImg(img_url, file_path, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    // If the host view is missing or refuses the pair, the run ends without saving
                    // the image to the gallery or history.
                    bool ok = moreDetail.C_MD_MoreDetail != null
                        && moreDetail.C_MD_MoreDetail.setCompareImages(source_image, file_path, this);
                    if (!ok)
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                        return;
                    }

                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    // Saving runs only after the UI has been reset, and exceptions are only
                    // logged, so a save failure does not undo the displayed result.
                    try
                    {
                        JObject extraGenInfo = new JObject();
                        extraGenInfo["gen_type"] = "ArchFacadeTransferAPI";
                        // The description records the source image path so the saved item can be
                        // traced back to its input.
                        extraGenInfo["desc"] = "建筑外立面转换\n\n原效果图:\n\n" + source_image;

                        string extraGenInfoStr = extraGenInfo.ToString();
                        SaveImages.AddAndSaveImageItem(file_path, extraGenInfoStr);
                        EditHistoryStore.AddHistory(source_image, file_path, "", "ArchFacadeTransferAPI", "建筑外立面转换");
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("保存历史记录失败: " + ex.Message);
                    }
                }
                else
                {
                    if (taskQueueData.redown_count < redownCount)
                    {
                        // Each retry shows an error message and increments the download counter,
                        // which is separate from requeue_count.
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        // Once download retries are exhausted, the run ends quietly, with no final
                        // message.
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                    }
                }
            });
        }

        /// <summary>
        /// Returns the mode selected in the host's mid-right panel, or "accurate" when the host or
        /// that panel is not available.
        /// </summary>
        public string GetConstraintMode()
        {
            if (moreDetail?.C_MD_MidRight_ArchFacadeTransfer != null)
            {
                return moreDetail.C_MD_MidRight_ArchFacadeTransfer.GetSelectedConstraintMode();
            }

            return "accurate";
        }

        public void doRun()
        {
            // A run already in progress makes this call a no-op.
            if (moreDetail.isAPIWorking)
            {
                return;
            }

            // File.Exists returns false for the empty string that clearing sets, so a cleared slot
            // also stops the run here.
            if (!File.Exists(source_image))
            {
                MessageBoxUtils.Error("请选择源立面图");
                return;
            }

            if (!File.Exists(ref_image))
            {
                MessageBoxUtils.Error("请选择参考立面图");
                return;
            }

            // The working flag is set before the request, and every failure branch in the callback
            // below clears it again.
            moreDetail.isAPIWorking = true;
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail.SetSingleResultMode(true, source_image);
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            Dictionary<string, object> _params = new Dictionary<string, object>();
            Dictionary<string, object> _reqFiles = new Dictionary<string, object>();

            // 上传源图 & 参考图
            string fileExtension = ".jpg";
            string dirPath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(dirPath, false);

            // The temporary files have fixed names and are overwritten on each run. They always
            // get a .jpg name, whatever the input format, and are written with a maximum length
            // argument of 1024.
            string tempFile1 = dirPath + "\\temp_facade_source_img" + fileExtension;
            ImageUtils.ResizeImageByMaxLenAndSave(source_image, 1024, tempFile1);
            _reqFiles["input_image"] = tempFile1;

            string tempFile2 = dirPath + "\\temp_facade_ref_img" + fileExtension;
            ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, tempFile2);
            _reqFiles["reference_image"] = tempFile2;

            string modeValue = GetConstraintMode();
            _params["mode"] = modeValue;

            // The token is sent only when the user config supplies a non-empty one.
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
            {
                _params["token"] = token;
            }

            _params["prompt"] = "图片2根据图片1的建筑设计立面，环境氛围和近景物体，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";
            // Asynchronous mode makes the service return a task id, which the polling queue
            // depends on.
            _params["async"] = "true";

            // The upload files go under the "_FILE_" key as a nested dictionary of field name to
            // local path.
            _params["_FILE_"] = _reqFiles;

            archFacadeTransferAPI.facadeTransfer(_params, (ResponseData resp) =>
            {
                try
                {
                    if (resp.IsError())
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error(resp.GetErrorInfo());
                        return;
                    }

                    bool isErr = false;
                    // A response with code 0 is treated as a rejected submission; a response with
                    // no "code" field counts as accepted.
                    if (resp.IsPathExists("code"))
                    {
                        isErr = resp.GetInt("code") == 0;
                    }

                    if (isErr)
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();

                        string errMsg = resp.GetString("msg");
                        MessageBoxUtils.Error(string.IsNullOrEmpty(errMsg) ? "提交失败" : errMsg);
                        return;
                    }

                    // The task id is taken from "msg.id" first, then "id". Without one there is
                    // nothing to poll, so the run ends.
                    string taskId = "";
                    if (resp.IsPathExists("msg.id"))
                    {
                        taskId = resp.GetString("msg.id");
                    }
                    else if (resp.IsPathExists("id"))
                    {
                        taskId = resp.GetString("id");
                    }
                    if (string.IsNullOrEmpty(taskId))
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error("提交失败：未获取到任务ID");
                        return;
                    }

                    // New data starts with default retry counters. Enqueuing it hands the task to
                    // the polling thread.
                    TaskQueueData taskQueueData = new TaskQueueData();
                    taskQueueData.task_id = taskId;
                    taskQueueData.taskStartTime = DateTime.Now;
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                }
                catch (System.Exception ex)
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    System.Diagnostics.Trace.WriteLine("ArchFacadeTransfer error: " + ex.Message);
                    MessageBoxUtils.Error("请求处理异常：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Refreshes both previews from the current paths. An empty or missing path leaves the
        /// visibility unchanged and only notifies the host.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            showSourcePreview(true);
            showRefPreview(true);
        }

        #region 源图处理

        private void Btn_Select_Source_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a confirmed pick replaces the source path. The filter allows jpg, png and jpeg.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (IsOK, img_path) =>
            {
                if (IsOK)
                {
                    source_image = img_path;
                    showSourcePreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The returned path is used only when it is non-null and the file exists.
            string pasteImgPath = SysUtils.PasteImage();
            if (pasteImgPath != null && File.Exists(pasteImgPath))
            {
                source_image = pasteImgPath;
                showSourcePreview();
            }
        }

        private void B_PasteSourceImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the event handled before reusing the left-button paste handler, so right-click
            // pastes as well.
            e.Handled = true;
            Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void G_UploadSourceImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Shows the copy cursor only for file drops and refuses anything else.
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void G_UploadSourceImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Only the first dropped file is taken, and no extension check is made here.
                    source_image = files[0];
                    showSourcePreview();
                }
            }
            e.Handled = true;
        }

        private void Img_ClearSourcePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showSourcePreview(false);
        }

        /// <summary>
        /// With false, clears the source path and shows the picker again. With true, shows the
        /// preview only if the file exists. Both cases end by notifying the host.
        /// </summary>
        private void showSourcePreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Source_Image.Visibility = Visibility.Visible;
                Img_SourcePreview.Visibility = Visibility.Hidden;
                Img_ClearSourcePreview.Visibility = Visibility.Hidden;
                source_image = "";
                NotifyInputImagesChanged();
                return;
            }

            if (File.Exists(source_image))
            {
                G_Select_Source_Image.Visibility = Visibility.Hidden;
                Img_SourcePreview.Visibility = Visibility.Visible;
                Img_ClearSourcePreview.Visibility = Visibility.Visible;
                Img_SourcePreview.Source = ImageUtils.getImageSource(source_image);
                NotifyInputImagesChanged();
                return;
            }

            NotifyInputImagesChanged();
        }

        #endregion

        #region 参考图处理

        private void Btn_Select_Ref_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Works the same way as the source picker but sets the reference path.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (IsOK, img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;
                    showRefPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The reference slot takes a pasted image only when the path is non-null and the file
            // exists.
            string pasteImgPath = SysUtils.PasteImage();
            if (pasteImgPath != null && File.Exists(pasteImgPath))
            {
                ref_image = pasteImgPath;
                showRefPreview();
            }
        }

        private void B_PasteRefImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click paste for the reference slot, reusing the left-button handler.
            e.Handled = true;
            Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void G_UploadRefImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Accepts the drag for the reference slot only when it carries files.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void G_UploadRefImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Only the first dropped file becomes the reference image.
                    ref_image = files[0];
                    showRefPreview();
                }
            }
            e.Handled = true;
        }

        private void Img_ClearRefPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefPreview(false);
        }

        /// <summary>
        /// Mirrors showSourcePreview for the reference slot, including clearing ref_image when
        /// hidden.
        /// </summary>
        private void showRefPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Ref_Image.Visibility = Visibility.Visible;
                Img_RefPreview.Visibility = Visibility.Hidden;
                Img_ClearRefPreview.Visibility = Visibility.Hidden;
                ref_image = "";
                NotifyInputImagesChanged();
                return;
            }

            if (File.Exists(ref_image))
            {
                G_Select_Ref_Image.Visibility = Visibility.Hidden;
                Img_RefPreview.Visibility = Visibility.Visible;
                Img_ClearRefPreview.Visibility = Visibility.Visible;
                Img_RefPreview.Source = ImageUtils.getImageSource(ref_image);
                NotifyInputImagesChanged();
                return;
            }

            NotifyInputImagesChanged();
        }

        #endregion

        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            // Keeps only non-empty paths to existing files, removes case-insensitive duplicates
            // and takes the first two. For example, ["a.png","A.PNG","b.jpg","c.jpg"] gives source
            // a.png and reference b.jpg. A null input clears both slots.
            List<string> paths = imagePaths?
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToList();
            if (paths == null)
            {
                paths = new List<string>();
            }

            // The fields are set on the calling thread, while the preview updates below run on the
            // UI thread through RunOnMain.
            source_image = paths.Count > 0 ? paths[0] : "";
            ref_image = paths.Count > 1 ? paths[1] : "";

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
        /// Reports 0 to 2 existing paths, source first. The host call is null-safe, so this works
        /// before doInit has set moreDetail.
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
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only stops the polling loop. Tasks still on the queue are dropped, and an in-flight
            // query or download callback can still run.
            taskQueueWorking = false;
        }
    }
}
