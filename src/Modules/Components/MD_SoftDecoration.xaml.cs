/*
 * Lets the user choose one source image (file picker, paste, drag-and-drop, or paths handed in by
 * the host), previews it, and sends a resized copy to a remote editing service that returns a
 * furniture-list diagram. doGen submits the job, PollTask queries its status every three seconds
 * up to a retry limit, and doDownImage fetches the result, shows it in the host's compare view and
 * records local and cloud history. A generation counter shared by all these callbacks tags each
 * run; a callback whose tag no longer matches skips the UI updates and error messages it would
 * otherwise show. The chosen path is mirrored into the static MoreDetail.from_selected_upfile so
 * it survives a later doInit. doInit must run before generating, because it stores the host and
 * creates the API clients.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_SoftDecoration.xaml 的交互逻辑
    /// </summary>
    public partial class MD_SoftDecoration : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name; DataContext is this control, so XAML
        /// bindings on it listen to this event.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Host that owns the compare view, the run button state and the shared preview; it stays
        /// null until doInit.
        /// </summary>
        private MoreDetail moreDetail;
        private WinFalEditAPI winFalEditAPI;
        private ServerAPI serverAPI;
        /// <summary>
        /// Path of the last downloaded result, read by getGenImage; it stays empty until a download
        /// for the current generation completes.
        /// </summary>
        private string gened_img_file = "";
        /// <summary>
        /// Current source image path, where empty means none is chosen; every setter also writes
        /// MoreDetail.from_selected_upfile to keep the two in step.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Counter bumped by doGen and CancelGen; Interlocked and Volatile are used because poll
        /// and download callbacks read it from thread-pool threads.
        /// </summary>
        private int generationVersion;
        /// <summary>
        /// At one query per three seconds, 60 queries allow roughly three minutes of polling before
        /// the run times out.
        /// </summary>
        private const int MAX_POLL_RETRY = 60;
        private bool isFirstInit = true;
        /// <summary>
        /// Extra download attempts after the first failure, so a value of 3 allows up to four
        /// downloads in total.
        /// </summary>
        private int redownCount = 3;

        public MD_SoftDecoration()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            // Runs on every call, before the first-init check, so returning to this view re-shows
            // an image chosen earlier.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview();
            }

            // Later calls only reset the compare view and keep the existing API clients.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;

            resetCompareImage();

            winFalEditAPI = new WinFalEditAPI();
            serverAPI = new ServerAPI();
        }

        public void resetCompareImage()
        {
            moreDetail.C_MD_MoreDetail.updateCompareImage("furlist_before", "furlist_after");
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; any other payload is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
        }

        public void handleUploadPreview(string img_file)
        {
            // A missing or empty path clears the preview, which also empties both stored paths and
            // tells the host there are no inputs.
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                showUploadPreview(false);
                return;
            }

            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            showUploadPreview();
        }

        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            // Picks the first path that is non-empty and exists; for {"", "gone.png", "a.png"}
            // that is a.png, and a null list yields "".
            string image_file = imagePaths?.FirstOrDefault(path => !string.IsNullOrEmpty(path) && File.Exists(path)) ?? "";
            selected_upfile = image_file;
            MoreDetail.from_selected_upfile = image_file;

            if (string.IsNullOrEmpty(image_file))
            {
                showUploadPreview(false);
                return;
            }

            showUploadPreview();
        }

        public void ClearSkillInputImage()
        {
            // The hide branch of showUploadPreview also clears the selection and notifies the
            // host.
            showUploadPreview(false);
        }

        public BitmapSource getGenImage()
        {
            // An empty gened_img_file fails File.Exists, so null comes back until a result has
            // been downloaded.
            if (File.Exists(gened_img_file))
                return ImageUtils.getImageSource(gened_img_file);
            return null;
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The callback changes the selection only when the picker reports a choice; the filter
            // limits it to png, jpg and gif.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview();
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        private void showUploadPreview(bool isShow = true)
        {
            // Hiding restores the chooser controls and clears the selection; the null-conditional
            // call allows this to run before doInit.
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                selected_upfile = "";
                MoreDetail.from_selected_upfile = "";
                moreDetail?.NotifyHostedInputImagesChanged(new string[0]);
                return;
            }

            // Showing loads the file into the preview and passes its path to the host, which must
            // already be set by doInit.
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            TBL_Select_Image_Desc.Visibility = Visibility.Hidden;
            Btn_Select_Image.Visibility = Visibility.Hidden;
            Btn_Patse_Image.Visibility = Visibility.Hidden;
            moreDetail.showUploadPreview(selected_upfile);
        }

        public void doGen()
        {
            // File.Exists("") is false, so an empty selection also stops here and resets the run
            // button.
            if (!File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            // Taking a new id makes every callback still pending from an earlier run fail
            // IsCurrentGeneration.
            int generationId = Interlocked.Increment(ref generationVersion);
            // The source path is captured so that changing the selection mid-run does not alter
            // this run's compare view or history.
            string originalInput = selected_upfile;
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir);
            // Naming the upload copy after the id keeps runs apart; id 5 gives
            // temp_soft_decoration_original_img_5.png.
            string tempOriginalPath = cacheDir + "\\temp_soft_decoration_original_img_" + generationId + ".png";
            // Only this resized copy, bounded at 1024, is uploaded; the untouched original is kept
            // for comparison and history.
            ImageUtils.ResizeImageByMaxLenAndSave(originalInput, 1024, tempOriginalPath);

            // Progress starts before submission, and each failure path below stops it through
            // stopGen.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            winFalEditAPI.SoftDecorationDiagram(tempOriginalPath, "furniture_list", (ResponseData resp) =>
            {
                Trace.WriteLine("[SoftDecoration] Submit response: " + resp.RawData);

                if (!resp.IsError())
                {
                    // The task id is read from msg.id; a success response without an id is treated
                    // as a failed run.
                    string taskId = resp.GetString("msg.id");
                    if (string.IsNullOrEmpty(taskId))
                    {
                        if (IsCurrentGeneration(generationId))
                        {
                            stopGen();
                            MessageBoxUtils.HCError("生成失败", "错误");
                        }
                        return;
                    }
                    // Polling starts at retry 0.
                    PollTask(taskId, generationId, originalInput);
                }
                else
                {
                    if (IsCurrentGeneration(generationId))
                    {
                        stopGen();
                        string error = resp.GetErrorInfo();
                        if (string.IsNullOrEmpty(error))
                            error = "提交任务失败，请检查网络或稍后重试";
                        MessageBoxUtils.HCError(error, "错误");
                    }
                }
            });
        }

        private void PollTask(string taskId, int generationId, string originalInput, int retry = 0)
        {
            // Retry values 0 to 59 each send one query, so the call with retry 60 reports a
            // timeout.
            if (retry >= MAX_POLL_RETRY)
            {
                if (IsCurrentGeneration(generationId))
                {
                    stopGen();
                    MessageBoxUtils.HCError("生成超时，请稍后重试", "错误");
                }
                return;
            }

            winFalEditAPI.Query(taskId, (ResponseData responseData) =>
            {
                Trace.WriteLine("[SoftDecoration] Query response: " + responseData.RawData);

                // A status field of 0 or an error response ends polling at once; a null error text
                // falls back to a generic message.
                if (responseData.GetInt("status") == 0 || responseData.isError)
                {
                    if (IsCurrentGeneration(generationId))
                    {
                        stopGen();
                        MessageBoxUtils.HCError(responseData.GetErrorInfo() ?? "查询失败", "错误");
                    }
                    return;
                }

                // Lower-casing makes the status match case-insensitively, and a missing status
                // becomes "" and falls through to the keep-polling branch.
                string status = responseData.GetString("msg.status")?.ToLower() ?? "";

                if (status == "succeeded" || status == "completed")
                {
                    string imgUrl = responseData.GetString("msg.output");
                    if (string.IsNullOrEmpty(imgUrl))
                    {
                        if (IsCurrentGeneration(generationId))
                        {
                            stopGen();
                            MessageBoxUtils.HCError("生成失败：未获取到图片", "错误");
                        }
                        return;
                    }
                    // The result is saved under cache\images with a random 16-digit name plus
                    // .png.
                    string img_name = ComUtils.GenRandNumString(16) + ".png";
                    string img_path = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(img_path);
                    img_path = img_path + "\\" + img_name;

                    doDownImage(imgUrl, img_path, taskId, generationId, originalInput);
                }
                else if (status == "failed" || status == "error")
                {
                    if (IsCurrentGeneration(generationId))
                    {
                        stopGen();
                        MessageBoxUtils.HCError("生成失败，请稍后重试", "错误");
                    }
                }
                else
                {
                    // Any other status, including an empty one, waits three seconds on a pool
                    // thread and then queries again with retry + 1.
                    Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        PollTask(taskId, generationId, originalInput, retry + 1);
                    });
                }
            });
        }

        private void stopGen()
        {
            // Shared by the failure paths: it re-enables the run button state and stops the host's
            // progress display.
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The paste result is used only when it is a path to an existing file.
            string img_file = SysUtils.PasteImage();
            if (img_file != null && File.Exists(img_file))
            {
                selected_upfile = img_file;
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The right click is marked handled and forwarded as a click on the paste button, so
            // both mouse buttons paste.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        private void doDownImage(string img_url, string file_path, string taskId, int generationId, string originalInput, int retryCount = 0)
        {
            // The download runs on a pool thread so the UI stays responsive while bytes arrive.
            Task.Run(() =>
            {
                try
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        byte[] data = wc.DownloadData(img_url);
                        File.WriteAllBytes(file_path, data);
                    }

                    // Result display and local history are marshalled onto the main thread.
                    SysUtils.RunOnMain(() =>
                    {
                        // Only the current run updates the compare view and gened_img_file; a
                        // stale run skips this and goes straight to saving history.
                        if (IsCurrentGeneration(generationId))
                        {
                            gened_img_file = file_path;
                            // If the compare view is missing or rejects the images, the early
                            // return also skips the history block below for this run.
                            if (moreDetail.C_MD_MoreDetail == null || !moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this))
                            {
                                moreDetail.Update_Btn_Run_Status(false);
                                moreDetail.C_MD_MoreDetail?.stopProgress();
                                return;
                            }
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail.stopProgress();
                        }

                        // 保存历史记录
                        try
                        {
                            // A copy of the original goes under cache\SoftDecoration with a random
                            // .jpg name, and that copy's path is written into the record's
                            // description.
                            string temppath = SysUtils.GetAppRootPath() + "cache" + "\\SoftDecoration";
                            FileUtils.CreateDirectory(temppath);
                            temppath = temppath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                            File.Copy(originalInput, temppath);

                            JObject rjson = new JObject();
                            rjson["gen_type"] = "WinFalEditAPI";
                            rjson["desc"] = "软装清单提取效果图\n\n" +
                                            "原效果图:\n\n" +
                                            temppath;

                            // Two records are kept: an image list item carrying the JSON
                            // description, and an edit history entry pairing the original with the
                            // result.
                            SaveImages.AddAndSaveImageItem(file_path, rjson.ToString());
                            EditHistoryStore.AddHistory(originalInput, file_path, "", "WinFalEditAPI", "软装清单提取");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("保存历史记录失败: " + ex.Message);
                        }
                    });

                    // 保存到云端历史记录
                    SaveCloudHistory(img_url, taskId);
                }
                catch (Exception)
                {
                    // Any failure to download or write starts a fresh attempt immediately, with no
                    // delay, while retryCount is below redownCount.
                    if (retryCount < redownCount)
                    {
                        if (IsCurrentGeneration(generationId))
                            MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(img_url, file_path, taskId, generationId, originalInput, retryCount + 1);
                    }
                    else
                    {
                        // After the last attempt fails, the current run shows an error and resets
                        // its controls on the main thread.
                        if (IsCurrentGeneration(generationId))
                        {
                            MessageBoxUtils.Error("下载失败");
                            SysUtils.RunOnMain(() =>
                            {
                                moreDetail.Update_Btn_Run_Status(false);
                                moreDetail.C_MD_MoreDetail.stopProgress();
                            });
                        }
                    }
                }
            });
        }

        public void CancelGen()
        {
            // Nothing is aborted: pending polls and downloads still run, but their effects guarded
            // by IsCurrentGeneration are skipped.
            Interlocked.Increment(ref generationVersion);
        }

        private bool IsCurrentGeneration(int generationId)
        {
            // The volatile read gets the latest counter value even when the check runs on a pool
            // thread.
            return Volatile.Read(ref generationVersion) == generationId;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is taken, and its extension is not checked here.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        /// <summary>
        /// Sets the given file as the new input, with the preview refresh marshalled to the main
        /// thread so the method can be called from any thread.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            SysUtils.RunOnMain(() =>
            {
                showUploadPreview();
            });
        }

        /// <summary>
        /// 保存到云端历史记录
        /// </summary>
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            // Without an image URL there is nothing to store remotely.
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[SoftDecoration] 云端历史保存跳过：imgUrl为空");
                return;
            }

            // 检查用户登录状态
            if (Config.get().UserBaseInfo == null || string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[SoftDecoration] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                // 确保serverAPI已初始化
                if (serverAPI == null)
                {
                    // The client is created lazily in case this runs before doInit created it.
                    serverAPI = new ServerAPI();
                }

                // 构建保存参数
                var saveParams = new Dictionary<string, string>
                {
                    { "img_url", imgUrl },
                    { "task_id", string.IsNullOrEmpty(taskId) ? "" : taskId },
                    { "gen_type", "WinFalEditAPI_SoftDecoration" },
                    { "prompt", "" }
                };

                // The request carries the URL, the task id (empty if none) and a fixed gen_type;
                // the callback only logs the outcome.
                serverAPI.save_webai(saveParams, (ResponseData resp) =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            Trace.WriteLine("[SoftDecoration] 云端历史保存失败: " + resp.GetErrorInfo());
                            return;
                        }

                        // If code cannot be read it stays 0, and only code 1 counts as success.
                        int code = 0;
                        try
                        {
                            code = resp.GetInt("code");
                        }
                        catch { }

                        if (code != 1)
                        {
                            string msg = resp.GetString("msg");
                            Trace.WriteLine($"[SoftDecoration] 云端历史保存失败: code={code}, msg={msg}");
                            return;
                        }

                        Trace.WriteLine("[SoftDecoration] 云端历史保存成功: task_id=" + taskId);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[SoftDecoration] 云端保存回调异常: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures while building or sending the request are only logged, so cloud saving
                // never interrupts the local result.
                Trace.WriteLine("[SoftDecoration] 云端历史保存异常: " + ex.Message);
            }
        }
    }
}
