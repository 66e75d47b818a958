/*
 * A WPF control that removes watermarks from one chosen image and shows the result in a
 * before/after comparison on its host panel. The source image can come from a picker, the
 * clipboard, a drag-and-drop, or the skill system, and its path is mirrored into the shared static
 * MoreDetail.from_selected_upfile. doGen resizes the image, submits it with a fixed prompt, polls
 * the returned task id and downloads the output, retrying failed downloads. It then records local,
 * edit and, when logged in, cloud history. A run counter lets callbacks from a cancelled or
 * superseded run return without touching the UI. doInit must run before doGen, because it sets the
 * host and creates the API objects.
 */
#pragma warning disable CS8602
namespace AIDesktopTools.Modules.Components
{
    using AIDesktopTools.DataItems;
    using AIDesktopTools.Server;
    using AIDesktopTools.Utils;
    using static AIDesktopTools.Utils.HttpUtils;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// MD_RemoveWatermark.xaml 的交互逻辑
    /// </summary>
    public partial class MD_RemoveWatermark : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged; because the constructor makes the control its own
        /// DataContext, XAML bindings on this control listen to it.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Host panel assigned by doInit; most methods dereference it without a null check, so
        /// doInit has to be called first.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Replaced with a fresh instance on each doGen after the previous instance's polling is
        /// cancelled.
        /// </summary>
        private RemoveWatermarkAPI removeWatermarkAPI;
        private ServerAPI serverAPI;

        /// <summary>
        /// Path of the last downloaded result; it stays empty until a download succeeds, so
        /// getGenImage returns null before then.
        /// </summary>
        private string gened_img_file = "";
        /// <summary>
        /// Current source image path, kept equal to the static MoreDetail.from_selected_upfile so
        /// the choice survives re-initialisation; it is reset to "" when the preview is hidden.
        /// </summary>
        string selected_upfile = "";
        private bool isFirstInit = true;
        /// <summary>
        /// Number of extra download attempts after the first; with 3, a failing URL is requested up
        /// to 4 times in total.
        /// </summary>
        int redownCount = 3;
        /// <summary>
        /// Run generation counter: doGen takes a new value and captures it, and CancelGen also
        /// bumps it. If run 1 is submitted and then run 2, run 1's late callbacks see 2 instead of
        /// 1 and return.
        /// </summary>
        private int currentRunId = 0;
        /// <summary>
        /// Sent as the prompt with every task and also stored with the cloud history entry.
        /// </summary>
        private const string DEFAULT_PROMPT = "Remove all watermarks, logos, and text seamlessly from the image. Keep all content—people, objects, backgrounds, colors, and textures—unchanged. Fill the removed areas naturally to match the surroundings. The result should look original and unaltered.";



        public MD_RemoveWatermark()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        // 初始化
        public void doInit(MoreDetail moreDetail)
        {
            
            this.moreDetail = moreDetail;
            // Runs before the first-init check, so a selection made elsewhere is restored and
            // previewed on every call, not just the first.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                this.showUploadPreview();
            }
             
            // Later calls only reset the comparison view; the API objects created on the first
            // call are kept.
            if (!this.isFirstInit)
            {
                this.resetCompareImage();
                return;
            }
            this.isFirstInit = false;

            this.resetCompareImage();

            this.removeWatermarkAPI = new RemoveWatermarkAPI();
            this.serverAPI  = new ServerAPI();

        }

        public void resetCompareImage()
        {
            // Sets the host comparison view back to the pair named by these two keys, replacing
            // any previously shown result.
            moreDetail.C_MD_MoreDetail.updateCompareImage("watermark_before", "watermark_after");
        }




        #region 图片的上传 拖动 预览显示
        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; any other data is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; 
            }
            else
            {
                e.Effects = DragDropEffects.None; 
            }
        }



        public void handleUploadPreview(string img_file)
        {
            // A null, empty or missing path clears the preview and the shared selection rather
            // than leaving an older image in place.
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                this.showUploadPreview(false);
                return;
            }

            this.selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            this.showUploadPreview();
        }

        /// <summary>
        /// 供技能系统更新输入预览：传入路径列表，取第一张有效图片
        /// </summary>
        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            // A null sequence yields "". Otherwise the first non-empty path that exists is taken,
            // for example ["", "gone.png", "a.png"] gives "a.png". Both selection fields are set
            // before the emptiness check, so a list with no usable file clears them.
            var first = imagePaths?.FirstOrDefault(path => !string.IsNullOrEmpty(path) && File.Exists(path)) ?? "";
            this.selected_upfile = first;
            MoreDetail.from_selected_upfile = first;
            if (string.IsNullOrEmpty(first))
            {
                this.showUploadPreview(false);
                return;
            }
            this.showUploadPreview();
        }

        public void ClearSkillInputImage()
        {
            // Same effect as the clear button: hides the preview, empties both selection fields
            // and tells the host the input list is empty.
            this.showUploadPreview(false);
        }

        public BitmapSource? getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                 // Decodes the file again on every call.
                 return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }



        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The callback acts only when the picker reports a selection, so cancelling keeps the
            // current image.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    this.selected_upfile = filename;
                    MoreDetail.from_selected_upfile = this.selected_upfile;
                    this.showUploadPreview();
                }
            });
            
        }

        private void showUploadPreview(bool isShow = true)
        {
            // The hide path restores the selection buttons, clears the instance and static
            // selection, and reports an empty input list to the host; the null-conditional call
            // lets it run before doInit.
            if (!isShow)
            {
                this.Img_UploadPreview.Visibility = Visibility.Collapsed;
                this.TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                this.Btn_Select_Image.Visibility = Visibility.Visible;
                this.Btn_Patse_Image.Visibility = Visibility.Visible;
                this.Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                this.selected_upfile = "";
                MoreDetail.from_selected_upfile = "";
                moreDetail?.NotifyHostedInputImagesChanged(new string[0]);

                return;
            }
            this.Img_ClearUploadPreview.Visibility = Visibility.Visible;
            // The show path reads selected_upfile, so every caller sets that field first; the host
            // is also given the path.
            this.Img_UploadPreview.Source = ImageUtils.getImageSource(this.selected_upfile);
            this.Img_UploadPreview.Visibility = Visibility.Visible;
            this.TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
            this.Btn_Select_Image.Visibility = Visibility.Collapsed;
            this.Btn_Patse_Image.Visibility = Visibility.Collapsed;
            this.moreDetail.showUploadPreview(this.selected_upfile);

        }



         public void doGen()
         {
             // args carries the prompt plus a "_FILE_" entry mapping the form field name to a
             // local file path.
             Dictionary<string, object?> args = new Dictionary<string, object?>();
             Dictionary<string, object?> fileDict = new Dictionary<string, object?>();

             // Without an existing source file, the run button is reset and an error is shown
             // before anything is submitted.
             if (!File.Exists(selected_upfile))
             {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
             }
             string cachePath = SysUtils.GetAppRootPath() + "cache";
             FileUtils.CreateDirectory(cachePath, false);
             // Fixed name, so each run overwrites the temporary input of the previous one.
             string tempInputPath = cachePath + "\\temp_remove_watermark_original_img.png";
             // The upload is this resized copy with 1024 as the maximum length, not the original
             // file.
             ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, tempInputPath);

             fileDict["input_image"] = tempInputPath;
             args["_FILE_"] = fileDict;
             args["prompt"] = DEFAULT_PROMPT;

             // The new run id is claimed before the old API instance is cancelled, so any callback
             // still pending from the earlier run already fails IsCurrentRun.
             int submitRunId = Interlocked.Increment(ref currentRunId);
             // Captured because selected_upfile can change while the task runs; the comparison and
             // history use the image that was actually submitted.
             string originalInput = selected_upfile;
             this.removeWatermarkAPI?.CancelQuery();
             this.removeWatermarkAPI = new RemoveWatermarkAPI();
             moreDetail.C_MD_MoreDetail.startProgressTimer(360);
             this.removeWatermarkAPI.ResetQueryCount();

             this.removeWatermarkAPI.Predictions(args, resp =>
             {
                 // Callbacks from a superseded or cancelled run are dropped without updating the
                 // UI.
                 if (!this.IsCurrentRun(submitRunId))
                 {
                     return;
                 }
                 Trace.WriteLine(resp.RawData);

                 if (!resp.IsError())
                 {
                     // The submission reply must carry a task id at msg.id; an empty id is handled
                     // as a failed submission.
                     string task_id = resp.GetString("msg.id");
                     if (task_id.Length == 0)
                     {
                         this.stopGen();
                         MessageBoxUtils.HCError("生成失败");
                         return;
                     }

                     // 开始轮询
                     this.removeWatermarkAPI.Query(task_id, resp =>
                     {
                         // Polling callbacks are checked against the run id too; on success
                         // msg.output is expected to hold the result image URL.
                         if (!this.IsCurrentRun(submitRunId))
                         {
                             return;
                         }
                         if (!resp.IsError())
                         {
                             string img_url = resp.GetString("msg.output");

                             if (string.IsNullOrEmpty(img_url))
                             {
                                 this.stopGen();
                                 MessageBoxUtils.HCError("生成失败：未获取到图片");
                                 return;
                             }

                             // 获得文件名
                             string filename = ComUtils.GenRandNumString(16) + ".png";
                             string output_path = SysUtils.GetAppRootPath() + "cache\\images";
                             FileUtils.CreateDirectory(output_path, false);
                             output_path = output_path + "\\" + filename;

                             // The task id, the original input and the run id are passed on so the
                             // download callback can check freshness and write history.
                             this.doDownImage(img_url, output_path, task_id, originalInput, submitRunId);
                              
                         }
                         else
                         {
                             this.stopGen();
                             string errorInfo = resp.GetErrorInfo();
                             // The server's error text is shown when present; otherwise a generic
                             // message is used.
                             if (string.IsNullOrEmpty(errorInfo))
                             {
                                 errorInfo = "生成失败，请稍后重试";
                             }
                             MessageBoxUtils.HCError(errorInfo);
                         }
                     });

                     return;
                 }
                 else
                 {
                     this.stopGen();
                     string errorInfo = resp.GetErrorInfo();
                     if (string.IsNullOrEmpty(errorInfo))
                     {
                         errorInfo = "提交任务失败，请检查网络或稍后重试";
                     }
                     MessageBoxUtils.HCError(errorInfo);
                 }
             });

         }

 



         /// <summary>
         /// Resets the run button and the host progress; every failure path in doGen ends here.
         /// </summary>
         private void stopGen()
         {
             moreDetail.Update_Btn_Run_Status(false);
             moreDetail.C_MD_MoreDetail.stopProgress();
         }

         public void CancelGen()
         {
             // Incrementing invalidates all pending callbacks of the current run, then polling is
             // stopped; the button and progress are not reset here.
             Interlocked.Increment(ref currentRunId);
             this.removeWatermarkAPI?.CancelQuery();
         }

         private bool IsCurrentRun(int submitRunId)
         {
             // Read with Volatile because API callbacks may arrive on other threads.
             return Volatile.Read(ref currentRunId) == submitRunId;
         }

         #endregion


        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string img_file = SysUtils.PasteImage();
            if (img_file != null && File.Exists(img_file))
            {
                this.selected_upfile = img_file;
                MoreDetail.from_selected_upfile = this.selected_upfile;
                this.showUploadPreview(true);
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click is marked handled and replayed as a click on the paste button, so it
            // also pastes.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(this.Btn_Patse_Image);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.showUploadPreview(false);
        }

        private void doDownImage(string img_url, string file_path, string taskId, string originalInput, int submitRunId, int retryCount = 0)
        {
            this.removeWatermarkAPI.DownloadImg(img_url, file_path, resp =>
            {
                if (!this.IsCurrentRun(submitRunId))
                {
                    return;
                }
                if (!resp.IsError())
                {
                    // Recorded before the UI binding, so getGenImage can return the file even if
                    // the comparison view rejects it.
                    this.gened_img_file = file_path;

                    bool resultBound = false;

                    // UI work is sent to the main thread; resultBound is checked after RunOnMain
                    // returns, and cloud history is saved only if the lambda has set it by then.
                    SysUtils.RunOnMain(() =>
                    {
                        // If the comparison view is absent or rejects the pair, the run ends here
                        // with no history records.
                        if (this.moreDetail.C_MD_MoreDetail == null ||
                            !this.moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this))
                        {
                            this.moreDetail.Update_Btn_Run_Status(false);
                            this.moreDetail.C_MD_MoreDetail?.stopProgress();
                            return;
                        }

                        resultBound = true;
                        this.moreDetail.Update_Btn_Run_Status(false);
                        this.moreDetail.C_MD_MoreDetail.stopProgress();

                        try
                        {
                            // 保存图片到历史记录
                            string origPicPath = SysUtils.GetAppRootPath() + "cache\\RemoveWatermark";
                            FileUtils.CreateDirectory(origPicPath, false);
                            // The original is copied under a random .jpg name, and that path is
                            // embedded in desc so the history item points to the "before" image.
                            origPicPath = origPicPath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                            File.Copy(originalInput, origPicPath);

                            // 保存到历史记录
                            var args = new Newtonsoft.Json.Linq.JObject();
                            args["gen_type"] = "RemoveWatermarkAPI";
                            args["desc"] = "图片去水印效果图\n\n去水印前:\n\n" + origPicPath;
                            SaveImages.AddAndSaveImageItem(file_path, args.ToString());

                            // 保存到编辑历史
                            AIDesktopTools.Utils.EditHistoryStore.AddHistory(originalInput, file_path, "", "RemoveWatermarkAPI", "图片去水印");
                        }
                        catch (System.Exception ex)
                        {
                            // History failures, including a failed copy, are only logged; the
                            // result stays on screen.
                            Trace.WriteLine("保存历史记录失败: " + ex.Message);
                        }
                    });

                    if (resultBound)
                    {
                        this.SaveCloudHistory(img_url, taskId);
                    }
                }
                else
                {

                    // Retries reuse the same URL and target path with retryCount + 1, showing a
                    // message each time; with retryCount 0, 1 or 2 it retries, and at 3 it gives
                    // up.
                    if (retryCount < this.redownCount)
                    {
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        this.doDownImage(img_url, file_path, taskId, originalInput, submitRunId, retryCount + 1);
                    }
                    else
                    {
                        MessageBoxUtils.Error("下载失败");
                        this.moreDetail.Update_Btn_Run_Status(false);
                        this.moreDetail.C_MD_MoreDetail.stopProgress();
                    }
                    
                }
            });
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is used.
                string[] filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);

                this.selected_upfile = filePaths[0];
                MoreDetail.from_selected_upfile = this.selected_upfile;
                this.showUploadPreview();
            }
        }

        public void renGenToTop(string img_file)
        {
            this.selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            // The preview is refreshed on the main thread, so this method can be called from a
            // background callback.
            SysUtils.RunOnMain(() => {
                this.showUploadPreview();
            });
        }

        // 保存到云端历史记录
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[RemoveWatermark] 云端历史保存跳过：imgUrl为空");
                return;
            }
            // Cloud saving is skipped when no user info or token is present, meaning the user is
            // not logged in.
            if (Config.get().UserBaseInfo == null || string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[RemoveWatermark] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                // Created here if doInit's instance is missing.
                if (this.serverAPI == null)
                {
                    this.serverAPI = new ServerAPI();
                }

                var argsSave = new Dictionary<string, string>
                {
                    { "img_url", imgUrl },
                    { "task_id", string.IsNullOrEmpty(taskId) ? "" : taskId },
                    { "gen_type", "RemoveWatermarkAPI" },
                    { "prompt", DEFAULT_PROMPT }
                };
                // The outcome is only traced; the user sees nothing either way.
                this.serverAPI.save_webai(argsSave, resp =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            Trace.WriteLine("[RemoveWatermark] 云端历史保存失败: " + resp.GetErrorInfo());
                            return;
                        }
                        int code = 0;
                        // A missing or unreadable code stays 0 and counts as failure; only a code
                        // of 1 is treated as success.
                        try { code = resp.GetInt("code"); } catch { }
                        if (code != 1)
                        {
                            string msg = resp.GetString("msg");
                            Trace.WriteLine($"[RemoveWatermark] 云端历史保存失败: code={code}, msg={msg}");
                            return;
                        }
                        Trace.WriteLine("[RemoveWatermark] 云端历史保存成功: task_id=" + taskId);
                    }
                    catch (System.Exception ex)
                    {
                        Trace.WriteLine("[RemoveWatermark] 云端保存回调异常: " + ex.Message);
                    }
                });
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[RemoveWatermark] 云端历史保存异常: " + ex.Message);
            }
        }


    }
}
#pragma warning restore CS8602
