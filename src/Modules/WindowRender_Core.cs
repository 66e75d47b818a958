/*
 * Handles the generate, cancel and save actions of a window render view, and sends each generate
 * click to one of several backends: a text-to-image task, a cloud window render, a local ComfyUI
 * workflow or the active cloud-service component. The local and cloud render paths share one
 * preparation step. The current capture is scaled so its longer side fits a cap, then written as
 * WebP or PNG before upload. Their callbacks clear a per-path busy flag and reset the run button
 * through update_Btn_Run_Status. Results go to the preview, and previewImgPath, once set from the
 * render cache, is the file doSaveImage copies. The SD WebUI path fills curSubmitQueueData or
 * submitQueue for background workers instead, and StopSDWebUI, also reached from
 * CancelCurrentSkillTask, sets their exit flags.
 */
#pragma warning disable CS0168
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules
{
    public partial class WindowRender
    {
        /// <summary>
        /// 关闭帮助后台查询功能
        /// </summary>
        public void StopSDWebUI()
        {

            // Timers are stopped before the exit flags are raised, so neither one can start new
            // queue or query work while the workers wind down.
            sdWebUITimer?.Stop();
            submitTimer?.Stop();
            //发送信号退出后台线程
            isSubmitWorkerExit = true;
            isSDWebUIQueryWorkerExit = true;

            // The interrupt request goes to the SD WebUI backend only if its client exists. The
            // reply is traced, and the preview area is reset with the default capture layout as
            // the element passed to HideAllPreviewWindow.
            sdWebUIAPI?.interrupt((sddata) =>
            {
                System.Diagnostics.Trace.WriteLine(sddata.data);
                HideAllPreviewWindow((FrameworkElement)this.G_DefCapLayout);
            });

        }

        /// <summary>
        /// Cancels whatever generation is running, whichever backend owns it, and returns the view
        /// to its idle state.
        /// </summary>
        public void CancelCurrentSkillTask()
        {
            // Interlocked keeps the increment atomic, because callbacks on other threads may read
            // the run counter at the same time.
            Interlocked.Increment(ref text2ImageRunVersion);
            StopBananaProQuery();

            // The completion flag is set before the query is stopped.
            // isCloudWindowRenderGenerating is then cleared, so the re-entry guard in
            // SubmitCloudWindowRenderTask accepts the next click.
            cloudWRQueryCompleted = true;
            StopCloudWRQuery();
            isCloudWindowRenderGenerating = false;

            StopSDWebUI();

            // Only the component that is currently loaded is disposed. The other cloud-service
            // component is left untouched.
            if (CurrentComponent is Components.WR_CloudService)
            {
                C_WR_CloudService?.Dispose();
            }
            else if (CurrentComponent is Components.WR_CloudService_Arch)
            {
                C_WR_CloudService_Arch?.Dispose();
            }

            // The button, the progress timer and the processing overlay are reset here, because
            // the stopped backends may never call back to do it.
            update_Btn_Run_Status(false);
            if (progressTimer != null && progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            G_Processing.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Checks the main panel's config, then stages a txt2img request in curSubmitQueueData for
        /// the SD WebUI query worker. It returns false, with a message, when the request cannot be
        /// staged.
        /// </summary>
        private bool RunSDWebUI()
        {
            var conf = C_WR_MainPanel.getConfig();
            if (conf["param_mode"] == "easy")
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Easy mode interface to be completed" : "简易模式接口待完善", this);
                return false;
            }
            // A module value that still starts with the "connect first" prompt, in either
            // language, means no backend model has been loaded yet.
            if (conf["module"].StartsWith("请先连接") || conf["module"].StartsWith("Please connect"))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please connect backend first" : "先连接后台", this);
                return false;
            }
            this.HideAllPreviewWindow(new FrameworkElement[]
            {
                this.G_Processing,
                this.Img_CapImgPreview
            });
            SDWebUIAPIData data = this.sdWebUIAPI.buildTxt2ImgData(conf, true);
            // Model, data, action and data id are all set before the worker is started, so the
            // worker sees a complete entry.
            this.curSubmitQueueData.SetModel("SDWebUI");
            this.curSubmitQueueData.SetData(data);
            this.curSubmitQueueData.SetAction("txt2Img");
            this.curSubmitQueueData.SetCurDataID(data.data_id);
            this.EnsureSDWebUIQueryWorkerThread();
            return true;
        }
        /// <summary>
        /// The SD3 client is created on first use and then reused. buildRequestForm fills reqData
        /// by reference and reports whether the form is valid.
        /// </summary>
        private bool RunSD3API()
        {
            if (sd3API == null)
            {
                sd3API = new AIDesktopTools.Server.SD3API();
            }
            JObject reqData = new JObject();
            if (C_WR_APISD3.buildRequestForm(ref reqData))
            {
                // The button shows running only after the form passes. The callback resets both
                // the button and submitQueueWorking, whatever the outcome.
                update_Btn_Run_Status(true);
                sd3API.gen_sd3(reqData, (resp) =>
                {
                    update_Btn_Run_Status(false);
                    submitQueueWorking = false;
                    // The predicate also counts a reply body that contains an "errors" field as a
                    // failure.
                    if (!resp.IsError((respData) =>
                    {
                        return respData.IsPathExists("errors");
                    }))
                    {
                        //显示渲染后的图片
                        this.HideAllPreviewWindow(
                                                new FrameworkElement[] {
                this.Img_CapImgPreview,
                this.G_Processing
                                                });

                        // On success the raw reply bytes are decoded as the image, shown, and
                        // written to the render cache. previewImgPath then points at the cached
                        // file, which doSaveImage copies later.
                        BitmapImage bitm = ImageUtils.BytesToBitmapImage(resp.RawDataBin);
                        SetPreviewImage(bitm);
                        previewImgPath = AIDesktopTools.Server.APIBase.saveRenderCache(this.Img_CapImgPreview);
                        NotifyPreviewImagePathChanged();
        }
                    else
                    {
                        // The "message" field is preferred. When it is null or empty, the text of
                        // the "errors" array is shown instead.
                        var errMsg = resp.GetString("message");
                        if (errMsg == null || errMsg.Length == 0)
                        {
                            errMsg = resp.GetArray("errors").ToString();
                        }
                        MessageBoxUtils.Error(errMsg);
                    }
                });
                // True means only that the request was sent. The result arrives later through the
                // callback.
                return true;
            }
            else
            {
                // A form that fails validation frees the submit queue at once, because no callback
                // will run to do it.
                submitQueueWorking = false;
                return false;
            }
        }
        /// <summary>
        /// Shows an image delivered in a ModelMsgData, whose Msg must hold a MemoryStream. A null
        /// message changes nothing.
        /// </summary>
        private void handleShowImage(ModelMsgData modelMsgData, bool save2Cache = false)
        {
            if (modelMsgData == null)
            {
                return;
            }
            HideAllPreviewWindow(new FrameworkElement[] {Img_CapImgPreview, G_Processing});
            BitmapImage bitmapImage = ImageUtils.MemoryStreamToBitmapImage((MemoryStream)modelMsgData.Msg);
            SetPreviewImage(bitmapImage);

            // Without save2Cache, previewImgPath keeps its earlier value, so a later save copies
            // the previously cached image rather than this one.
            if (save2Cache)
            {
                previewImgPath = AIDesktopTools.Server.APIBase.saveRenderCache(this.Img_CapImgPreview);
                NotifyPreviewImagePathChanged();
            }
            // The detached single-image preview is refreshed only while it is visible.
            if (previewSingleWindow != null && previewSingleWindow.IsVisible)
            {
                previewSingleWindow.SetPreviewImage(this.Img_CapImgPreview);
                previewSingleWindow.updateDoGenIcon();
            }
        }
        /// <summary>
        /// 设置生成状态进度
        /// </summary>
        /// <param name="status"></param>
        /// <param name="progress"></param>
        private void SetStatus(string status, double progress = 0)
        {
            PB_Status.Progress = progress;
        }

        /// <summary>
        /// The item title is shown in brackets after the localized heading. For an item titled
        /// "Fast" in English, the text is "Mode Settings(Fast)".
        /// </summary>
        public void SetCloudServiceTypeTips(CloudServiceTypeItem item)
        {
            string modeTitle = LanguageManager.CurrentLanguage == "en-US" ? "Mode Settings" : "模式设置";
            TBL_CloudServiceTypeTips.Text = modeTitle + "(" + item.Title+")";
        }

        /// <summary>
        /// Copies the cached preview file to a target path. The path is the one picked in the save
        /// dialog when enableSaveDialog is set, otherwise filename, otherwise a generated name in
        /// the configured save folder.
        /// </summary>
        public void doSaveImage(bool isShowTips = true, string? filename = null, bool enableSaveDialog = false)
        {
            // Nothing can be saved until a result has been cached. Without the file, the method
            // stops, with a message only when isShowTips is set.
            if (string.IsNullOrEmpty(previewImgPath) || !File.Exists(previewImgPath))
            {
                if (isShowTips)
                {
                    MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before downloading" : "请先生成图片后再下载", this);
                }
                return;
            }
            // The saved file keeps the cached file's extension, and ".png" is used when it has
            // none. For a ".webp" cache, the English dialog filter is "Image(*.webp)|*.webp".
            string ext = Path.GetExtension(previewImgPath);
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            // Ensure extension starts with "." for SaveFileDialog Filter
            string extDot = ext.StartsWith(".") ? ext : "." + ext;
            renderFileName = FileUtils.genImageName(ext);

            string targetPath = filename;
            if (enableSaveDialog)
            {
                // These locals are read right after SaveFileSelect returns. A choice counts only
                // if the callback has already set them; otherwise userConfirmed stays false and
                // the method returns.
                string? selectedPath = null;
                bool userConfirmed = false;
                string filterText = LanguageManager.CurrentLanguage == "en-US" ? $"Image(*{extDot})" : $"图片(*{extDot})";
                FileUtils.SaveFileSelect((isOk, path) =>
                {
                    userConfirmed = isOk;
                    selectedPath = path;
                }, $"{filterText}|*{extDot}", renderFileName);

                if (!userConfirmed || string.IsNullOrEmpty(selectedPath)) return; // User cancelled
                targetPath = selectedPath;
            }

            if (string.IsNullOrEmpty(targetPath))
            {
                targetPath = Path.Combine(AIDesktopTools.Utils.Config.get().SaveImgPath, renderFileName);
            }
            // The destination directory is prepared before the copy, so saving into a new folder
            // works.
            FileUtils.CreateDirectory(targetPath, true);
            //保存图片
            if (FileUtils.copyFile(previewImgPath, targetPath, true))
            {
                mainWindow?.M_SaveImages?.AddImageItem(targetPath);
                // The config export for the generation model and the one for the active cloud
                // component are checked separately, so both can write next to the same image.
                if (this.curGenModel.Equals("SDWebUI"))
                {
                    this.C_WR_MainPanel.exportRenderConfig(targetPath);
                }
                else if (this.curGenModel.Equals("API-SD3"))
                {
                    this.mainWindow?.M_WindowRender?.C_WR_APISD3?.exportRenderConfig(targetPath);
                }
                if (CurrentComponent is Components.WR_CloudService)
                {
                    C_WR_CloudService?.exportRenderConfig(targetPath);
                }
                else if (CurrentComponent is Components.WR_CloudService_Arch)
                {
                    C_WR_CloudService_Arch?.exportRenderConfig(targetPath);
                }

                if (isShowTips)
                {
                    MessageBoxUtils.UCSuccess((LanguageManager.CurrentLanguage == "en-US" ? "Saved to: " : "已保存至:") + targetPath, this);
                }
            }
        }

        /// <summary>
        /// Outside text-to-image mode, a missing SD WebUI connection opens the connect panel
        /// instead of saving.
        /// </summary>
        private void Btn_SaveImg_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsText2ImageMode() && isNeedOpenConnectPanel())
            {
                return;
            }
            doSaveImage(true, null, false);

        }

        private void Btn_GenCloudImg_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Branch order matters. Text-to-image model types are checked first, then the cloud
            // and local WR_Windows paths, and the cloud-service components last. The first branch
            // that matches returns.
            if (selectedModelType.Equals("banana") || selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan) || selectedModelType.Equals("bananapro"))
            {
                SubmitText2ImageTask();
                return;
            }

            // The cloud and local WR_Windows paths apply only while neither cloud-service
            // component is the current one. When one of those components is loaded, the click
            // always reaches its doGen below.
            if (C_WR_Windows != null && C_WR_Windows.isCloudAPI
                && !(CurrentComponent is Components.WR_CloudService)
                && !(CurrentComponent is Components.WR_CloudService_Arch))
            {
                SubmitCloudWindowRenderTask();
                return;
            }

            if (C_WR_Windows != null && !C_WR_Windows.isCloudAPI && C_WR_Windows.isLocalConnected
                && !(CurrentComponent is Components.WR_CloudService)
                && !(CurrentComponent is Components.WR_CloudService_Arch))
            {
                SubmitLocalComfyUITask();
                return;
            }

            // The connect panel check runs with the component name "WR_CloudService" before the
            // component's own generation starts.
            if (isNeedOpenConnectPanel("WR_CloudService"))
            {
                return;
            }

            if (CurrentComponent is Components.WR_CloudService)
            {
                C_WR_CloudService.doGen(null);
            }
            else if (CurrentComponent is Components.WR_CloudService_Arch)
            {
                C_WR_CloudService_Arch.doGen(null);
            }
            else
            {
                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Unknown module" : "未知模块");
            }
        }

        /// <summary>
        /// Renders the current capture through a local ComfyUI server. It uploads the scaled
        /// capture, then hands the uploaded name to ExecuteComfyUIWorkflow_New.
        /// </summary>
        private void SubmitLocalComfyUITask()
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            // The busy flag turns a second click into a no-op while a local render is running.
            if (isLocalComfyUIGenerating) return;

            // The capture source is chosen in this order: the cropped bitmap, then the preview
            // bitmap when hasCropImage is set, then the crop file loaded from disk.
            BitmapSource currentCropBmp = croppedBitmap;
            if (currentCropBmp == null && hasCropImage)
            {
                currentCropBmp = CropImagePreview;
            }
            if (currentCropBmp == null && !string.IsNullOrEmpty(cropImageFile) && File.Exists(cropImageFile))
            {
                try
                {
                    BitmapImage loadImg = new BitmapImage();
                    loadImg.BeginInit();
                    loadImg.UriSource = new Uri(cropImageFile, UriKind.Absolute);
                    // OnLoad reads the file fully during EndInit, so the file is not held open.
                    // Freeze makes the bitmap usable from other threads. A load failure is ignored
                    // and ends in the "capture a window first" message.
                    loadImg.CacheOption = BitmapCacheOption.OnLoad;
                    loadImg.EndInit();
                    loadImg.Freeze();
                    currentCropBmp = loadImg;
                }
                catch { }
            }
            if (currentCropBmp == null)
            {
                MessageBoxUtils.Error(isEnglish ? "Please capture a window first" : "请先截取窗口");
                return;
            }

            // The number in shortside_text caps the longer side. TryParse leaves 0 on bad text,
            // and the following check turns 0 or a negative value into 960.
            int longEdge = 960;
            if (C_WR_Windows != null && !string.IsNullOrEmpty(C_WR_Windows.shortside_text))
            {
                int.TryParse(C_WR_Windows.shortside_text, out longEdge);
                if (longEdge <= 0) longEdge = 960;
            }

            int cropW = currentCropBmp.PixelWidth;
            int cropH = currentCropBmp.PixelHeight;
            // The scale fits the longer side to the cap and is clamped so the image is never
            // enlarged. With a cap of 960, 1920x1080 scales by 0.5 to 960x540, and 800x600 stays
            // at 1.0.
            double scale = (cropW >= cropH) ? (double)longEdge / cropW : (double)longEdge / cropH;
            if (scale > 1.0) scale = 1.0;

            // The scaled bitmap is encoded to PNG in memory and reloaded with System.Drawing. It
            // is saved as WebP at quality 85 when an encoder with the "image/webp" MIME type is
            // registered, and as a PNG file under a .png name otherwise.
            string resizedPath = Path.Combine(Path.GetDirectoryName(AIDesktopTools.Utils.Config.get().CropTmpImgFilePath), "screenshot_local.webp");
            try
            {
                var transform = new ScaleTransform(scale, scale);
                var tb = new TransformedBitmap(currentCropBmp, transform);
                var bf = BitmapFrame.Create(tb);
                using (var ms = new System.IO.MemoryStream())
                {
                    var encoder = new PngBitmapEncoder { Frames = { bf } };
                    encoder.Save(ms);
                    ms.Position = 0;
                    using (var skBmp = new System.Drawing.Bitmap(ms))
                    {
                        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/webp");
                        if (codec != null)
                        {
                            var ep = new System.Drawing.Imaging.EncoderParameters(1);
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                            skBmp.Save(resizedPath, codec, ep);
                        }
                        else
                        {
                            resizedPath = Path.Combine(Path.GetDirectoryName(AIDesktopTools.Utils.Config.get().CropTmpImgFilePath), "screenshot_local.png");
                            skBmp.Save(resizedPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
                // cropImageFile is repointed at the scaled file, so later code that reads it uses
                // the upload copy.
                cropImageFile = resizedPath;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"Resize/WebP save error: {ex.Message}");
                // If scaling or encoding throws, the unscaled capture is written to the temporary
                // crop path and uploaded instead.
                resizedPath = AIDesktopTools.Utils.Config.get().CropTmpImgFilePath;
                ImageUtils.saveImageFromImageControl(new Image { Source = (ImageSource)currentCropBmp }, resizedPath);
                cropImageFile = resizedPath;
            }

            // A reference image is used only when it is enabled, its path is set and the file
            // exists. This choice also picks which of the two workflow templates is loaded.
            bool hasRefImage = C_WR_Windows != null && C_WR_Windows.IsRefImageEnabled
                && !string.IsNullOrEmpty(C_WR_Windows.refImagePath) && File.Exists(C_WR_Windows.refImagePath);
            string localRefImagePath = hasRefImage ? C_WR_Windows.refImagePath : null;

            string templatePath = Path.Combine(Environment.CurrentDirectory, "localrender", hasRefImage ? "designtoolbox_w_ref.json" : "designtoolbox_wo_ref_fast.json");
            // A missing template stops the run before any busy flag or button state has changed,
            // so nothing needs resetting.
            if (!File.Exists(templatePath))
            {
                MessageBoxUtils.Error(isEnglish ? "Workflow file not found" : "工作流文件不存在");
                return;
            }

            // The configured address is trimmed, and the fixed local default is used when no
            // address is set. The client is reused across runs, with its base URL refreshed each
            // time.
            string baseUrl = C_WR_Windows.localAddress?.Trim() ?? "http://127.0.0.1:8188/";
            if (comfyUILocalAPI == null)
            {
                comfyUILocalAPI = new AIDesktopTools.Server.ComfyUILocalAPI(baseUrl);
            }
            else
            {
                comfyUILocalAPI.SetBaseUrl(baseUrl);
            }

            // The busy flag and the running button are set before the upload starts, so clicks
            // during the upload hit the guard.
            isLocalComfyUIGenerating = true;
            update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
            startProgressTimer(new Dictionary<int, object> { { 1, 1 } });

            comfyUILocalAPI.UploadImage(resizedPath, (uploadResp) =>
            {
                if (uploadResp == null || uploadResp.IsError((respData) => respData.IsPathExists("error")))
                {
                    // The message starts as the Chinese default and is replaced by the reply's
                    // "error" array when present. English mode always uses the fixed English text.
                    string err = "上传截图失败";
                    if (uploadResp != null && uploadResp.IsPathExists("error"))
                        err = uploadResp.GetArray("error").ToString();
                    if (isEnglish) err = "Upload image failed";
                    // Failure handling is sent to the main thread because it touches the UI. It
                    // stops the simulated progress, clears the busy flag and re-enables the
                    // button.
                    SysUtils.RunOnMain(() =>
                    {
                        stopSimGening();
                        isLocalComfyUIGenerating = false;
                        update_Btn_Run_Status(false);
                        MessageBoxUtils.Error(isEnglish ? $"Upload image failed: {err}" : $"上传截图失败：{err}");
                    });
                    return;
                }

                // The workflow is built and queued from the main thread, because it reads the
                // prompt text box.
                SysUtils.RunOnMain(() =>
                {
                    update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                    ExecuteComfyUIWorkflow_New(templatePath, uploadResp, localRefImagePath);
                });
            });
        }

        /// <summary>
        /// Sends the scaled capture and prompt to the cloud window render service, then starts
        /// polling with the returned task id.
        /// </summary>
        private void SubmitCloudWindowRenderTask()
        {
            if (isCloudWindowRenderGenerating) return;

            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            BitmapSource currentCropBmp = croppedBitmap;
            if (currentCropBmp == null && hasCropImage)
            {
                currentCropBmp = CropImagePreview;
            }
            if (currentCropBmp == null && !string.IsNullOrEmpty(cropImageFile) && File.Exists(cropImageFile))
            {
                try
                {
                    BitmapImage loadImg = new BitmapImage();
                    loadImg.BeginInit();
                    loadImg.UriSource = new Uri(cropImageFile, UriKind.Absolute);
                    loadImg.CacheOption = BitmapCacheOption.OnLoad;
                    loadImg.EndInit();
                    loadImg.Freeze();
                    currentCropBmp = loadImg;
                }
                catch { }
            }
            if (currentCropBmp == null)
            {
                MessageBoxUtils.Error(isEnglish ? "Please capture a window first" : "请先截取窗口");
                return;
            }

            // An empty or whitespace-only prompt is rejected before any scaling or upload.
            string posText = TB_PosText?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(posText))
            {
                MessageBoxUtils.Error(isEnglish ? "Please enter a prompt" : "请输入提示词");
                return;
            }
            int longEdge = 960;
            if (C_WR_Windows != null && !string.IsNullOrEmpty(C_WR_Windows.shortside_text))
            {
                int.TryParse(C_WR_Windows.shortside_text, out longEdge);
                if (longEdge <= 0) longEdge = 960;
            }
            int cropW = currentCropBmp.PixelWidth;
            int cropH = currentCropBmp.PixelHeight;
            double scale = (cropW >= cropH) ? (double)longEdge / cropW : (double)longEdge / cropH;
            if (scale > 1.0) scale = 1.0;
            // The target size sent to the service is the scaled size truncated to whole pixels.
            // For 1920x1080 with a cap of 960, that is 960x540.
            int targetW = (int)(cropW * scale);
            int targetH = (int)(cropH * scale);

            string imagePathToUpload = Path.Combine(Path.GetDirectoryName(AIDesktopTools.Utils.Config.get().CropTmpImgFilePath), "screenshot_cloud.webp");
            try
            {
                var transform = new ScaleTransform(scale, scale);
                var tb = new TransformedBitmap(currentCropBmp, transform);
                var bf = BitmapFrame.Create(tb);
                using (var ms = new System.IO.MemoryStream())
                {
                    var encoder = new PngBitmapEncoder { Frames = { bf } };
                    encoder.Save(ms);
                    ms.Position = 0;
                    using (var skBmp = new System.Drawing.Bitmap(ms))
                    {
                        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/webp");
                        if (codec != null)
                        {
                            var ep = new System.Drawing.Imaging.EncoderParameters(1);
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                            skBmp.Save(imagePathToUpload, codec, ep);
                        }
                        else
                        {
                            imagePathToUpload = Path.Combine(Path.GetDirectoryName(AIDesktopTools.Utils.Config.get().CropTmpImgFilePath), "screenshot_cloud.png");
                            skBmp.Save(imagePathToUpload, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"Cloud render resize error: {ex.Message}");
                imagePathToUpload = AIDesktopTools.Utils.Config.get().CropTmpImgFilePath;
                ImageUtils.saveImageFromImageControl(new Image { Source = (ImageSource)currentCropBmp }, imagePathToUpload);
            }

            // The renderer choice sets the model path and the cost shown on the button:
            // "banana_pro" costs 18, "flux2_pro" costs 10, and any other value, including "fast",
            // uses the fast model at 5.
            string modelPath = "su-render-fast";
            int cost = 5;
            string rendererSelection = C_WR_Windows?.selectedRenderer ?? "fast";
            if (rendererSelection == "banana_pro")
            {
                modelPath = "su-render-pro";
                cost = 18;
            }
            else if (rendererSelection == "flux2_pro")
            {
                modelPath = "su-render-flux2-pro";
                cost = 10;
            }

            // A reference image is passed only when it is enabled, set and present on disk.
            // Otherwise null goes through as the last Render argument.
            string refImgCloudPath = null;
            if (C_WR_Windows != null && C_WR_Windows.IsRefImageEnabled && !string.IsNullOrEmpty(C_WR_Windows.refImagePath) && File.Exists(C_WR_Windows.refImagePath))
            {
                refImgCloudPath = C_WR_Windows.refImagePath;
            }

            if (winLocalWindowRenderAPI == null)
            {
                winLocalWindowRenderAPI = new AIDesktopTools.Server.WinLocalWindowRenderAPI();
            }

            isCloudWindowRenderGenerating = true;
            update_Btn_Run_Status(true, isEnglish ? "Uploading..." : "上传中...");
            startProgressTimer(new Dictionary<int, object> { { 1, 1 } });

            winLocalWindowRenderAPI.Render(imagePathToUpload, posText, modelPath, targetW, targetH, (resp) =>
            {
                // The reply is handled on the main thread. Every failure branch stops the
                // progress, clears the busy flag and restores the button label with its cost.
                SysUtils.RunOnMain(() =>
                {
                    if (IsRespErrorSafe(resp, out string err))
                    {
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cost));
                        MessageBoxUtils.Error(isEnglish ? $"Cloud render submit failed: {err}" : $"云端渲染提交失败：{err}");
                        return;
                    }
                    // The task id is read from "msg.id", with "msg.request_id" used when the first
                    // is empty.
                    string taskId = resp.GetString("msg.id");
                    if (string.IsNullOrEmpty(taskId))
                    {
                        taskId = resp.GetString("msg.request_id");
                    }
                    System.Diagnostics.Trace.WriteLine("Cloud window render taskId: " + taskId);
                    if (!string.IsNullOrEmpty(taskId))
                    {
                        update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                        // The busy flag stays set after a task id arrives. From here on, clearing
                        // it is up to the query loop or CancelCurrentSkillTask.
                        StartCloudWindowRenderQueryLoop(taskId, cost);
                    }
                    else
                    {
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cost));
                        MessageBoxUtils.Error(isEnglish ? "Task submit failed: no task ID received" : "任务提交失败：未获取到任务ID");
                    }
                });
            }, refImgCloudPath);
        }

        /// <summary>
        /// Chooses which component the parameter panel shows, then flips the panel's visibility and
        /// passes the new open state to the optional callback.
        /// </summary>
        public void toggleColWindowStatus(Action<bool> action = null)
        {
            bool isopenMainPanel = true;
            //如果选中的是action动作，则打开动作面板
            PreConfigData? prConf = (PreConfigData)CB_PreConfigs.SelectedItem;
            if (prConf != null)
            {
                // An "API-SD3" action preset loads the SD3 form instead of the main panel.
                if (prConf.type == "action" && prConf.title.Equals("API-SD3"))
                {
                    this.loadComponent(typeof(AIDesktopTools.Modules.Components.WR_APISD3).Name);
                    isopenMainPanel = false;
                }
            }
            // While one of these components is current, the panel keeps it and the main panel is
            // not loaded over it.
            if (CurrentComponent is Components.WR_Windows
                ||
                CurrentComponent is BootSDWebUI
                ||
                CurrentComponent is Components.WR_CloudService
                ||
                CurrentComponent is Components.WR_CloudService_Arch
                ||
                CurrentComponent is Components.WR_AILocalRender_Selector)
            {
                isopenMainPanel = false;
            }
            if (isopenMainPanel)
            {
                this.loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
            }
            // The new state is the inverse of the panel's current visibility. Calling this while
            // the panel is already open closes it.
            this.isColWindowOpen = !mainWindow.IsColWindowVisible();
            //切换参数面板状态
            mainWindow.openParamPanel(this.isColWindowOpen);
            if (action != null)
            {
                action(this.isColWindowOpen);
            }
        }
        /// <summary>
        /// 服务器未连接时呈现连接面板
        /// </summary>
        private bool isNeedOpenConnectPanel()
        {
            // A missing or disconnected SD WebUI server loads the connect component and toggles
            // the parameter panel, then returns true so the caller stops.
            if (mainWindow.sdWebUIServer == null || mainWindow.sdWebUIServer.isConnected == false)
            {
                //打开参数面板
                this.loadComponent("BootSDWebUI");
                toggleColWindowStatus();
                return true;
            }
            return false;
        }

        public void switchOpLayout(int action)
        {
            // Every panel is hidden and the cloud-service flag is cleared first. The reset below
            // therefore updates TBL_Run_Content, and each action then shows only its own panels.
            G_GenCloudImg.Visibility = Visibility.Collapsed;
            G_ShowAICloudRender_Selector.Visibility = Visibility.Collapsed;
            G_AIOpPanel.Visibility = Visibility.Collapsed;
            G_SDWebUIOpPanel.Visibility = Visibility.Collapsed;
            isSelectedCloudService = false;
            update_Btn_Run_Status(false);
            // Actions 0 and 4 show the AI panel with the cloud generate button and route button
            // status to TBL_CloudDoGen. Action 1 shows the SD WebUI panel, and action 2 shows the
            // AI panel with the cloud render selector. Any other value leaves all four hidden.
            if (action == 0 || action == 4)
            {
                G_AIOpPanel.Visibility = Visibility.Visible;
                G_GenCloudImg.Visibility = Visibility.Visible;
                isSelectedCloudService = true;
            }
            else if (action == 1)
            {
                this.G_SDWebUIOpPanel.Visibility = Visibility.Visible;
            }
            else if (action == 2)
            {
                this.G_AIOpPanel.Visibility = Visibility.Visible;
                G_ShowAICloudRender_Selector.Visibility = Visibility.Visible;
            }
            if (isHostedInSkills)
            {
                UpdateHostedChromeVisibility();
            }
        }

        /// <summary>
        /// 检测服务器是否连接，未连接则打开连接窗口
        /// </summary>
        /// <returns></returns>
        public bool isNeedOpenConnectPanel(string componentName)
        {
            // Only these four component names trigger the server check. Any other name returns
            // false without checking.
            if (componentName.Equals("WR_Windows")
                || componentName.Equals("WR_MainPanel")
                || componentName.Equals("WR_SDWebUI_EasyMode")
                || componentName.Equals("WR_SDWebUI_ProMode"))
            {
                if (chkServerConnect() == false)
                {
                    this.loadComponent("BootSDWebUI");
                    toggleColWindowStatus();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 传递新的参数对应模式
        /// </summary>
        private void enqueueNew()
        {

            // A submit worker that has exited is restarted before anything is queued, so the new
            // entry gets picked up.
            if (isSubmitWorkerExit)
            {
                EnsureSubmitWorkerThread();
            }
            if (isEnableExtModel("API-SD3"))
            {
                // When the SD3 extension model is enabled, its upload file is queued instead of
                // the captured crop.
                submitQueue.Enqueue(this.C_WR_APISD3.getUploadFile());
            }
            else
            {
                //传递图片路径
                submitQueue.Enqueue(this.cropImageFile);
                // The crop path is cleared once queued, and the next capture through
                // updateCapImgPewview sets it again.
                cropImageFile = null;
            }
        }
        /// <summary>
        /// 强制更新裁剪后的图片预览
        /// </summary>
        /// <param name="bitmapSource"></param>
        public void updateCapImgPewview(BitmapSource bitmapSource)
        {
            // Wraps the bitmap in an Image control so both overloads share one saving path.
            Image image = new Image();
            image.Source = bitmapSource;
            updateCapImgPewview(image);
        }
        /// <summary>
        /// 更新裁剪后的图片预览
        /// </summary>
        /// <param name="image"></param>
        public void updateCapImgPewview(Image image)
        {
            // 如果正在生图，直接返回，不更新预图
            if (submitQueueWorking)
            {
                return;
            }
            if (image.Source != null)
            {
                // The capture is written to the fixed temporary crop path and becomes the "before"
                // side of compare mode. The old "after" image is cleared and compare mode is
                // turned off.
                this.cropImageFile = AIDesktopTools.Utils.Config.get().CropTmpImgFilePath;
                ImageUtils.saveImageFromImageControl(image, this.cropImageFile);
                SetCompareBeforeImageFromPath(this.cropImageFile);
                CompareAfterImage = null;
                DisableCompareMode();
            }
            // With auto_render on, the path is queued at once, even when the image had no source
            // and the old cropImageFile value was kept.
            if (auto_render)
            {
                enqueueNew();
            }
            else
            {
                HideAllPreviewWindow(this.Img_CapImgPreview);
            }
        }

        /// <summary>
        /// 更新生成状态
        /// </summary>
        /// <param name="isRunning"></param>
        /// <param name="status">Generating.../生成中...、Generate/生成</param>
        public void update_Btn_Run_Status(bool isRunning, string status = "")
        {
            // Property-change events fire only when the running state actually changes. Hosted
            // skill listeners are notified on every call.
            if (isHostedGenerationRunning != isRunning)
            {
                isHostedGenerationRunning = isRunning;
                OnPropertyChanged(nameof(IsHostedGenerationRunning));
                OnPropertyChanged(nameof(HostedGenerationOverlayVisibility));
                OnPropertyChanged(nameof(HostedInputDeleteVisibility));
            }
            if (IsHostedInSkills)
            {
                HostedRunStatusChanged?.Invoke(isRunning);
            }
            // AI云渲染等嵌入式模式下，状态显示在右下角按钮上
            if (!isSelectedCloudService)
            {
                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                if (isRunning == true)
                {
                    this.TBL_Run_Content.IsEnabled = false;
                    this.TBL_Run_Content.Text = string.IsNullOrEmpty(status) ? (isEn ? "Generating..." : "生成中...") : status;
                }
                else
                {
                    this.TBL_Run_Content.IsEnabled = true;
                    this.TBL_Run_Content.Text = string.IsNullOrEmpty(status) ? (isEn ? "Generate" : "生成") : status;
                }
                return;
            }
            if (isRunning == true)
            {
                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                this.TBL_CloudDoGen.Text = string.IsNullOrEmpty(status) ? (isEn ? "Generating..." : "生成中...") : status;
            }
            else
            {
                bool isEnDefault = LanguageManager.CurrentLanguage == "en-US";
                // The idle default in Chinese on the cloud button differs from the run button's. A
                // non-empty status, such as a cost label, replaces the default.
                this.TBL_CloudDoGen.Text = string.IsNullOrEmpty(status) ? (isEnDefault ? "Generate" : "点我生图") : status;
            }
            this.TBL_CloudDoGen.IsEnabled = !isRunning;
        }

        /// <summary>
        /// Returns a random seed from 4 bytes of a cryptographic random generator, read as an
        /// unsigned 32-bit value. It always falls between 0 and 4294967295.
        /// </summary>
        private static long GenerateNoiseSeed()
        {
            byte[] bytes = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Returns the image's size in megapixels after scaling it down so its longer side fits
        /// maxLongEdge. A cap of 0 or less means no scaling. For 1920x1080 with a cap of 960:
        /// 960x540, which gives 0.5184.
        /// </summary>
        private static double CalcMegapixelsByMaxLongEdge(string imagePath, int maxLongEdge)
        {
            try
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                int width = bmp.PixelWidth;
                int height = bmp.PixelHeight;
                // An image that cannot be read, or that has no size, yields 0. The caller then
                // leaves the template's megapixel value unchanged.
                if (width <= 0 || height <= 0)
                {
                    return 0d;
                }

                int maxSide = Math.Max(width, height);
                double scale = maxLongEdge > 0 ? Math.Min(1.0, (double)maxLongEdge / maxSide) : 1.0;
                double scaledWidth = width * scale;
                double scaledHeight = height * scale;
                return (scaledWidth * scaledHeight) / 1_000_000.0;
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Sets the noise seed in node "75:73" when that node has inputs. Otherwise it uses the
        /// first node, in document order, whose inputs have a noise_seed field. It returns false
        /// when no node has one.
        /// </summary>
        private static bool TrySetWorkflowNoiseSeed(JObject workflow, long seed)
        {
            if (workflow?["75:73"]?["inputs"] != null)
            {
                workflow["75:73"]["inputs"]["noise_seed"] = seed;
                return true;
            }

            foreach (var property in workflow.Properties())
            {
                var inputs = property.Value?["inputs"] as JObject;
                if (inputs?["noise_seed"] != null)
                {
                    inputs["noise_seed"] = seed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs a ComfyUI workflow template on the uploaded capture: the capture, the prompt, a
        /// fresh noise seed and, when given, the uploaded reference image go into the template's
        /// nodes; the first output image is saved with the other images and shown.
        /// </summary>
        private void ExecuteComfyUIWorkflow_New(string templatePath, ResponseData uploadResp, string localRefImagePath)
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            // The shared failure path stops the progress, clears the local busy flag, restores the
            // button and shows the message.
            Action<string> fail = message =>
            {
                stopSimGening();
                isLocalComfyUIGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                MessageBoxUtils.Error(message);
            };
            Action<string> submit = refUploadedName =>
            {
                JObject wf;
                try
                {
                    // The template is read fresh for every run, so the values written below never
                    // carry over between runs.
                    wf = JObject.Parse(File.ReadAllText(templatePath));
                    // Node 76 receives the server-side name of the uploaded capture from the
                    // earlier upload reply.
                    if (wf["76"]?["inputs"] != null) wf["76"]["inputs"]["image"] = uploadResp.GetString("name");
                    // The reference template keeps its prompt in node 92:74, the other one in 75:74.
                    string posNode = refUploadedName != null ? "92:74" : "75:74";
                    string posText = TB_PosText?.Text;
                    // An empty prompt leaves the template's own text in place.
                    if (!string.IsNullOrEmpty(posText) && wf[posNode]?["inputs"] != null) wf[posNode]["inputs"]["text"] = posText;
                    if (!TrySetWorkflowNoiseSeed(wf, GenerateNoiseSeed())) Trace.WriteLine("ComfyUI workflow missing noise_seed field");
                    if (refUploadedName != null)
                    {
                        if (wf["81"]?["inputs"] != null) wf["81"]["inputs"]["image"] = refUploadedName;
                        // The megapixel value sent to the workflow comes from the local reference
                        // file, capped at a long edge of 960.
                        double refMp = CalcMegapixelsByMaxLongEdge(localRefImagePath, 960);
                        if (refMp > 0 && wf["92:85"]?["inputs"] != null) wf["92:85"]["inputs"]["megapixels"] = refMp;
                    }
                }
                catch (Exception ex)
                {
                    fail((isEnglish ? "Workflow error: " : "工作流错误: ") + ex.Message);
                    return;
                }
                // The workflow is sent as compact JSON. A reply without a prompt_id counts as a
                // failure, just like an error reply.
                comfyUILocalAPI.QueuePrompt(wf.ToString(Formatting.None), promptResp =>
                {
                    string promptId = promptResp.GetString("prompt_id");
                    if (promptResp.IsError() || string.IsNullOrEmpty(promptId))
                    {
                        fail((isEnglish ? "Submit failed: " : "提交任务失败: ") + promptResp.GetErrorInfo());
                        return;
                    }
                    comfyUILocalAPI.PollHistory(promptId, 120, historyResp =>
                    {
                        // The save node is "9" in the fast template and "94" in the reference one.
                        JObject outputs = historyResp.IsError() ? null : historyResp.GetJObject("outputs.9") ?? historyResp.GetJObject("outputs.94");
                        // Only the first image of the chosen output node is downloaded.
                        JObject firstImage = (outputs?["images"] as JArray)?.FirstOrDefault() as JObject;
                        if (firstImage == null)
                        {
                            fail(historyResp.IsError() ? (isEnglish ? "Generation failed: " : "生成失败: ") + historyResp.GetErrorInfo() : (isEnglish ? "No output images found" : "未找到输出图片"));
                            return;
                        }
                        // The result is saved straight into the save folder as a PNG. Its name is
                        // a millisecond timestamp plus six random digits.
                        string savePath = Path.Combine(AIDesktopTools.Utils.Config.get().SaveImgPath, $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.png");
                        // Missing filename or subfolder values become empty strings, and a missing
                        // type becomes "output".
                        comfyUILocalAPI.DownloadImage(firstImage["filename"]?.ToString() ?? "", firstImage["subfolder"]?.ToString() ?? "", firstImage["type"]?.ToString() ?? "output", savePath, downloadResp =>
                        {
                            if (downloadResp.IsError())
                            {
                                fail((isEnglish ? "Download failed: " : "下载图片失败: ") + downloadResp.GetErrorInfo());
                                return;
                            }
                            // After a successful download, the busy state is cleared before the
                            // image is shown and added to the saved image list.
                            stopSimGening();
                            isLocalComfyUIGenerating = false;
                            update_Btn_Run_Status(false, GetGenerateButtonText(0));
                            SetPreviewImageFromPath(savePath);
                            mainWindow?.M_SaveImages?.AddImageItem(savePath);
                        });
                    });
                });
            };
            // Without a reference image, the workflow is submitted at once. With one, the
            // reference is uploaded first and its server-side name is passed to submit; an empty
            // name stops the run through fail.
            if (string.IsNullOrEmpty(localRefImagePath))
            {
                submit(null);
                return;
            }
            comfyUILocalAPI.UploadImage(localRefImagePath, refResp =>
            {
                string refUploadedName = refResp.IsError() ? null : refResp.GetString("name");
                if (string.IsNullOrEmpty(refUploadedName))
                {
                    fail(isEnglish ? "Reference image upload failed" : "参考图上传失败");
                    return;
                }
                submit(refUploadedName);
            });
        }
    }
}
