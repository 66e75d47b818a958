/*
 * Lets the user choose one input image, set a horizontal angle, vertical angle and zoom on a 2D
 * camera control, and send a multi-angle generation job whose result is shown in the host's
 * compare view. The image can come from a file picker, clipboard paste, drag and drop, or a skill
 * host. Each of these ends in showUploadPreview, which switches the UI between its empty and
 * loaded states. doGen submits the job and then chains PollTask, QueryOssStatus and DownloadResult
 * through callbacks, waiting 2 seconds between retries on a background task. The shared
 * generationVersion counter works as a token: each step compares the id it captured with the
 * counter and stops once a newer run or a cancel has bumped it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIDesktopTools.Extends;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;


namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_AIMultiAngle.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_AIMultiAngle : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Host panel, set in doInit. doGen and the download callback use it without a null check,
        /// so doInit must run before any generation.
        /// </summary>
        private MoreDetail moreDetail = null;
        /// <summary>
        /// Makes the API clients get created once. Later doInit calls still restore the image,
        /// reset the compare view and broadcast.
        /// </summary>
        private bool isFirstInit = true;
        private AIMultiAngleGenAPI api;
        private ServerAPI serverAPI;
        /// <summary>
        /// Bumped with Interlocked by doGen and CancelGen. The value returned by each increment
        /// identifies one run, and only callbacks holding the latest value may act.
        /// </summary>
        private int generationVersion = 0;
        /// <summary>
        /// Path of the current input image, where empty means none. It is mirrored into the static
        /// MoreDetail.from_selected_upfile, which doInit reads to restore the selection.
        /// </summary>
        public string selected_upfile = "";
        /// <summary>
        /// Written only through SetSkillPrompt, which maps null to empty, so doGen can call Trim on
        /// it safely.
        /// </summary>
        private string skillPrompt = "";
        /// <summary>
        /// Trimmed prompt captured at submit time, so the history entry records what was actually
        /// sent even if skillPrompt changes during the run.
        /// </summary>
        private string submittedPrompt = "";
        public MD_Top_AIMultiAngle()
        {
            InitializeComponent();
            CameraControl.AngleChanged += CameraControl_AngleChanged;
            // With null as the active button, every preset is painted in the unselected style.
            UpdatePresetSelection(null);
        }
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // Runs on every init, before the first-init guard, so each reopen starts from the
            // placeholder compare pair.
            resetCompareImage();
            // A non-empty static path from an earlier session or module takes priority. Otherwise,
            // when hosted in skills, the empty-state hint stays hidden.
            if (global::AIDesktopTools.Modules.MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = global::AIDesktopTools.Modules.MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }
            else if (moreDetail.IsHostedInSkills)
            {
                SP_EmptyState.Visibility = System.Windows.Visibility.Collapsed;
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            if (!this.isFirstInit)
            {
                return;
            }


            this.api = new AIMultiAngleGenAPI();
            this.serverAPI = new ServerAPI();
            this.isFirstInit = false;
        }

        public void resetCompareImage()
        {
            // Puts the placeholder before and after pair back and keeps single-result mode tied to
            // the current selection. Both calls do nothing when the host or its detail panel is
            // absent.
            moreDetail?.C_MD_MoreDetail?.updateCompareImage("ai_multi_angle_gen_before", "ai_multi_angle_gen_after");
            moreDetail?.C_MD_MoreDetail?.SetSingleResultMode(true, selected_upfile);
        }

        public void SetSkillInputImages(IList<string> imagePaths)
        {
            // Only the first path that is non-empty and exists on disk is used, and the rest are
            // ignored. For example, a list of a missing file followed by a real one picks the real
            // one.
            string imagePath = imagePaths?.FirstOrDefault(path =>
                !string.IsNullOrEmpty(path) && File.Exists(path));
            if (string.IsNullOrEmpty(imagePath))
            {
                // A null or empty list, or one with no existing file, clears the selection, and
                // that also cancels any generation in progress.
                showUploadPreview(false);
                return;
            }

            selected_upfile = imagePath;
            global::AIDesktopTools.Modules.MoreDetail.from_selected_upfile = imagePath;
            // Unlike SetSelectedInputImage, this does not call NotifyInputImageChanged, so images
            // pushed by the host are not reported back to it.
            showUploadPreview(true);
        }

        /// <summary>
        /// Re-applies the current input image if it still exists.
        /// </summary>
        public void RefreshSkillInputSurface()
        {
            // If the file has been removed, nothing changes and the stale path stays in
            // selected_upfile.
            if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
            {
                showUploadPreview(true);
                CameraControl.InvalidateVisual();
            }
        }

        public void SetSkillCameraView(double horizontalAngle, double verticalAngle, double zoom)
        {
            // Sets both angles and the zoom in one call, where the presets set only the angles and
            // leave zoom as it is.
            CameraControl.SetViewState(horizontalAngle, verticalAngle, zoom);
        }

        public void SetSkillPrompt(string prompt)
        {
            skillPrompt = prompt ?? "";
        }

        private void SetPresetAngle(double h, double v)
        {
            CameraControl.SetAngles(h, v);
        }

        /// <summary>
        /// 2D视角变化时，更新底栏预设按钮的选中状态
        /// </summary>
        private void CameraControl_AngleChanged()
        {
            // A view at H 314.7, V 0.2 matches Left45, because both differences are at most 0.5.
            // Any other view clears the highlight.
            var matchingPreset = FindMatchingPresetButton(CameraControl.HorizontalAngle, CameraControl.VerticalAngle);
            UpdatePresetSelection(matchingPreset);
        }

        /// <summary>
        /// 更新底栏快速视角按钮的视觉状态
        /// </summary>
        private void UpdatePresetSelection(Border activeButton)
        {
            if (SP_Presets == null) return;

            // Non-Border children are skipped. At most one button ends up selected, because only
            // the one equal to activeButton gets the selected style.
            foreach (UIElement child in SP_Presets.Children)
            {
                Border button = child as Border;
                if (button == null)
                {
                    continue;
                }

                ApplyPresetButtonStyle(button, button == activeButton);
            }
        }

        private void ApplyPresetButtonStyle(Border button, bool isSelected)
        {
            // Set in both states so a button's size does not shift when its selection changes.
            button.BorderThickness = new Thickness(1);
            TextBlock label = button.Child as TextBlock;

            if (isSelected)
            {
                // A new frozen brush is built on each call, and the same instance fills both the
                // background and the border.
                var selectedFill = new SolidColorBrush(Color.FromRgb(0x16, 0x19, 0x1F));
                selectedFill.Freeze();
                button.Background = selectedFill;
                button.BorderBrush = selectedFill;
                if (label != null)
                {
                    label.Foreground = Brushes.White;
                }
                return;
            }

            // Resource references replace the local brush set by the selected state and follow
            // theme resource changes.
            button.SetResourceReference(Border.BackgroundProperty, "SCB_2");
            button.SetResourceReference(Border.BorderBrushProperty, "SCB_3");
            if (label != null)
            {
                label.SetResourceReference(TextBlock.ForegroundProperty, "SCB_1");
            }
        }

        /// <summary>
        /// 根据当前角度，找到匹配的预设按钮
        /// </summary>
        private Border FindMatchingPresetButton(double h, double v)
        {
            // 每个预设按钮对应一个 (h, v) 目标角度
            if (IsPreset(h, v, 270, 0)) return B_PresetLeft90;
            // Checked in order and the first match wins. The presets are at least 45 degrees
            // apart, so within the 0.5 tolerance at most one can match.
            if (IsPreset(h, v, 315, 0)) return B_PresetLeft45;
            if (IsPreset(h, v, 0, 60)) return B_PresetTopView;
            if (IsPreset(h, v, 45, 0)) return B_PresetRight45;
            if (IsPreset(h, v, 90, 0)) return B_PresetRight90;
            return null; // 没有匹配的预设
        }

        /// <summary>
        /// 判断当前角度是否匹配某个预设（容差0.5度）
        /// </summary>
        private bool IsPreset(double h, double v, double presetH, double presetV)
        {
            // The horizontal angle uses wrap-around distance, but the vertical angle uses a plain
            // difference because it does not wrap.
            return AngleDistance(h, presetH) <= 0.5 && Math.Abs(v - presetV) <= 0.5;
        }

        private double AngleDistance(double a, double b)
        {
            // Example: 359.8 against 0 normalizes to 359.8 and 0, a difference of 359.8, which is
            // over 180, so the result is 0.2.
            double distance = Math.Abs(NormalizeAngle(a) - NormalizeAngle(b));
            return distance > 180 ? 360 - distance : distance;
        }

        private double NormalizeAngle(double angle)
        {
            // In C#, % keeps the sign of the dividend. So -45 % 360 is -45, plus 360 gives 315,
            // and % 360 keeps 315. An input of 405 gives 45.
            return ((angle % 360) + 360) % 360;
        }

        #region 预设按钮事件

        /// <summary>
        /// Marking the event handled stops the routed click from bubbling to parent elements. The
        /// five handlers use the same angles that FindMatchingPresetButton checks.
        /// </summary>
        private void Preset_Left90_Click(object sender, MouseButtonEventArgs e)
        {
            SetPresetAngle(270, 0);
            e.Handled = true;
        }

        private void Preset_Left45_Click(object sender, MouseButtonEventArgs e)
        {
            SetPresetAngle(315, 0);
            e.Handled = true;
        }

        private void Preset_TopView_Click(object sender, MouseButtonEventArgs e)
        {
            SetPresetAngle(0, 60);
            e.Handled = true;
        }

        private void Preset_Right45_Click(object sender, MouseButtonEventArgs e)
        {
            SetPresetAngle(45, 0);
            e.Handled = true;
        }

        private void Preset_Right90_Click(object sender, MouseButtonEventArgs e)
        {
            SetPresetAngle(90, 0);
            e.Handled = true;
        }

        #endregion

        #region 生成流程

        public void doGen()
        {
            // Only this check runs before submission, and it shows a message box instead of
            // starting a run.
            if (string.IsNullOrEmpty(selected_upfile) || !File.Exists(selected_upfile))
            {
                global::AIDesktopTools.Utils.MessageBoxUtils.Error(global::AIDesktopTools.Utils.LanguageManager.GetString("Cloud_SelectConstraintImage"), null);
                return;
            }

            // Incremented before anything is sent, so late callbacks from the previous run already
            // fail IsCurrentGeneration.
            int generationId = Interlocked.Increment(ref generationVersion);

            Dictionary<string, object> data = new Dictionary<string, object>();
            Dictionary<string, object> files = new Dictionary<string, object>();

            // 上传文件前先压缩（长边不超过1024）
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir, false);
            // The generation id plus 8 random digits keeps temporary names from overlapping
            // between runs.
            string tempInput = Path.Combine(cacheDir, "temp_multi_angle_" + generationId + "_" + ComUtils.GenRandNumString(8) + ".jpg");
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, tempInput, null);
            // Only the upload uses the resized copy. The original path still goes to
            // TryAddOriginalImageSize, the compare view and the history entry.
            files["input_image"] = tempInput;

            // The file paths are nested under the "_FILE_" key, apart from the plain form values.
            data["_FILE_"] = files;

            // 必须传的角度和缩放参数
            data["horizontal_angle"] = CameraControl.HorizontalAngle.ToString("F1", CultureInfo.InvariantCulture);
            data["vertical_angle"] = CameraControl.VerticalAngle.ToString("F1", CultureInfo.InvariantCulture);
            data["zoom"] = CameraControl.Zoom.ToString("F1", CultureInfo.InvariantCulture);

            // 只生成1张
            data["num_images"] = "1";

            // Prompt 由 Skill 注入，为空时不传
            string promptText = skillPrompt.Trim();
            // Recorded even when empty, so history reflects a run sent without a prompt.
            submittedPrompt = promptText;
            if (!string.IsNullOrEmpty(promptText))
            {
                data["prompt"] = promptText;
            }

            AIMultiAngleGenAPI.TryAddOriginalImageSize(data, selected_upfile);

            // The Run button is set busy here and released by handleGenError,
            // ReleaseRunWhenSettled or CancelGen.
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail?.SetSingleResultMode(true, selected_upfile);

            // 360 matches the polling ceiling: 180 waits of 2 seconds each.
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);

            api.predictions(data, (resp) =>
            {
                // A response for a cancelled or superseded run is dropped silently.
                if (!IsCurrentGeneration(generationId))
                {
                    return;
                }

                if (resp.IsError())
                {
                    handleGenError(resp.GetErrorInfo(), generationId);
                    return;
                }
                Trace.WriteLine("[AIMultiAngle] predictions response: " + resp.RawData);

                // Only code 1 counts as accepted. Any other code shows the service's msg, or a
                // generic submit-failed text when msg is empty.
                if (resp.GetInt("code") != 1)
                {
                    string msgText = resp.GetString("msg");
                    handleGenError(!string.IsNullOrEmpty(msgText) ? msgText : "提交失败", generationId);
                    return;
                }

                // The id may come back under msg or data, as request_id or id. The first non-empty
                // value wins.
                string taskId = GetRespValue(resp, "msg.request_id", "msg.id", "data.request_id", "data.id");
                if (string.IsNullOrEmpty(taskId))
                {
                    handleGenError("未获取到任务ID", generationId);
                    return;
                }

                PollTask(taskId, generationId);
            });
        }

        private void PollTask(string taskId, int generationId, int retry = 0)
        {
            // Each query's callback decides to finish, fail or schedule another query with retry
            // plus one.
            api.query(taskId, (resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                {
                    return;
                }

                if (resp.IsError())
                {
                    handleGenError(resp.GetErrorInfo(), generationId);
                    return;
                }

                string status = GetRespValue(resp, "msg.status", "data.status");
                // A missing status is treated as still processing, so polling continues.
                // Lowercasing makes the comparisons case-insensitive.
                if (string.IsNullOrEmpty(status)) status = "processing";
                status = status.ToLower();

                if (status == "succeeded" || status == "completed")
                {
                    // An output URL from this response is passed on as a fallback in case the
                    // storage lookup never produces its own URL.
                    string fallbackOutput = GetRespValue(resp, "msg.oss_url", "msg.output", "data.oss_url", "data.output");
                    QueryOssStatus(taskId, generationId, fallbackOutput);
                }
                else if (status == "failed" || status == "canceled" || status == "cancelled")
                {
                    string error = GetRespValue(resp, "msg.error", "data.error");
                    handleGenError(!string.IsNullOrEmpty(error) ? error : "生成失败，请稍后重试", generationId);
                }
                else
                {
                    // retry starts at 0, so a still-pending answer to the 181st query ends the run
                    // with a timeout, after about 6 minutes of waiting.
                    if (retry >= 180) // 最多等6分钟
                    {
                        handleGenError("生成超时，请稍后到历史记录中查看结果", generationId);
                        return;
                    }
                    // The delay runs on a pool task so the callback returns at once. The next
                    // query is then started from that pool thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        PollTask(taskId, generationId, retry + 1);
                    });
                }
            });
        }

        private void QueryOssStatus(string taskId, int generationId, string fallbackOutput = "", int retry = 0)
        {
            // Follows the completed task until its stored copy has a URL. An error response is not
            // fatal and just counts as one more retry.
            api.query_oss_status(taskId, (resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                {
                    return;
                }

                if (!resp.IsError())
                {
                    string ossUrl = GetRespValue(resp, "msg.oss_url", "data.oss_url");
                    string ossStatus = GetRespValue(resp, "msg.status", "data.status");
                    bool ossCompleted = "completed".Equals(ossStatus, StringComparison.OrdinalIgnoreCase)
                        || "succeeded".Equals(ossStatus, StringComparison.OrdinalIgnoreCase);

                    // The storage URL is preferred, and the fallback is used only once storage
                    // reports completed or succeeded.
                    if (ossCompleted && !string.IsNullOrEmpty(ossUrl))
                    {
                        DownloadResult(taskId, ossUrl, generationId);
                        return;
                    }

                    if (ossCompleted && !string.IsNullOrEmpty(fallbackOutput))
                    {
                        DownloadResult(taskId, fallbackOutput, generationId);
                        return;
                    }
                }

                // Allows 9 queries (retry 0 to 8), about 16 seconds of waiting. After that the
                // fallback output is downloaded even though storage never reported completion.
                if (retry >= 8)
                {
                    if (!string.IsNullOrEmpty(fallbackOutput))
                    {
                        DownloadResult(taskId, fallbackOutput, generationId);
                        return;
                    }

                    handleGenError("获取生成结果失败，请稍后重试", generationId);
                    return;
                }

                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    QueryOssStatus(taskId, generationId, fallbackOutput, retry + 1);
                });
            });
        }

        private void DownloadResult(string taskId, string imageUrl, int generationId, int retry = 0)
        {
            // Checked before a new file name is made, so a cancelled run starts no download.
            if (!IsCurrentGeneration(generationId))
            {
                return;
            }

            if (string.IsNullOrEmpty(imageUrl))
            {
                handleGenError("未获取到图片链接", generationId);
                return;
            }

            string file_path = SysUtils.GetAppRootPath() + @"cache\images";
            FileUtils.CreateDirectory(file_path, false);
            // A fresh 16-digit random name is used for each attempt, including retries.
            file_path = file_path + @"\" + ComUtils.GenRandNumString(16) + @".png";

            api.downloadImg(imageUrl, file_path, (resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                {
                    return;
                }

                if (!resp.IsError())
                {
                    // Compare-view and history updates must run on the UI thread. If
                    // setCompareImages refuses the image, the progress stops but no history is
                    // saved.
                    SysUtils.RunOnMain(() =>
                    {
                        if (moreDetail.C_MD_MoreDetail == null ||
                            !moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this))
                        {
                            moreDetail.C_MD_MoreDetail?.stopProgress();
                            return;
                        }
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                        // Uses submittedPrompt, not the current skillPrompt, so the entry matches
                        // the request.
                        EditHistoryStore.AddHistory(selected_upfile, file_path, submittedPrompt,
                            "AIMultiAngleGenAPI", "Multi-View Generator");

                        // Cloud sync errors are only logged. The local result and history entry
                        // are already in place by then.
                        try
                        {
                            Dictionary<string, string> data = new Dictionary<string, string>
                            {
                                { "img_url", imageUrl },
                                { "task_id", taskId ?? "" },
                                { "gen_type", "AIMultiAngleGenAPI" }
                            };
                            this.serverAPI?.save_webai(data, null);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("⚠ MultiAngle 云端历史同步失败: " + ex.Message);
                        }
                    });
                    // Called on every successful download, whether or not the compare view
                    // accepted the image.
                    ReleaseRunWhenSettled(generationId);
                }
                else if (retry < 3)
                {
                    // Retries at once with no delay, up to 3 more times, for 4 attempts in total.
                    DownloadResult(taskId, imageUrl, generationId, retry + 1);
                }
                else
                {
                    handleGenError("下载图片失败", generationId);
                }
            });
        }

        private void handleGenError(string msg, int generationId)
        {
            // Checked twice: here to skip scheduling work for stale runs, and again on the UI
            // thread because a cancel or new run may happen in between.
            if (!IsCurrentGeneration(generationId))
            {
                return;
            }

            SysUtils.RunOnMain(() =>
            {
                if (!IsCurrentGeneration(generationId))
                {
                    return;
                }

                moreDetail?.Update_Btn_Run_Status(false);
                moreDetail?.C_MD_MoreDetail?.stopProgress();
                global::AIDesktopTools.Utils.MessageBoxUtils.Error(msg, null);
            });
        }

        public void CancelGen()
        {
            // Bumping the version makes every pending poll, download and error path stop, because
            // each checks IsCurrentGeneration before acting. The Run button and progress are
            // released here. Requests already sent to the service are not stopped.
            int cancelledId = Interlocked.Increment(ref generationVersion);
            SysUtils.RunOnMain(() =>
            {
                // If a new doGen has bumped the version before this runs, the reset is skipped so
                // the new run keeps its busy button and progress.
                if (!IsCurrentGeneration(cancelledId))
                {
                    return;
                }

                moreDetail?.Update_Btn_Run_Status(false);
                moreDetail?.C_MD_MoreDetail?.stopProgress();
            });
        }

        /// <summary>
        /// Re-enables the Run button two seconds after a result, unless a newer generation has started.
        /// </summary>
        private void ReleaseRunWhenSettled(int generationId)
        {
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                // Checked after the wait, so a run started during those 2 seconds keeps its button
                // busy.
                if (IsCurrentGeneration(generationId))
                {
                    moreDetail?.Update_Btn_Run_Status(false);
                }
            });
        }

        private bool IsCurrentGeneration(int generationId)
        {
            // Volatile.Read is used because the callbacks and delayed tasks read the counter from
            // other threads.
            return Volatile.Read(ref generationVersion) == generationId;
        }

        /// <summary>
        /// 从响应中按优先级取第一个非空值（兼容网站返回在 msg.* 或 data.* 的两种结构）
        /// </summary>
        private string GetRespValue(ResponseData resp, params string[] paths)
        {
            // Empty paths are skipped. The method returns an empty string rather than null when
            // nothing is found, so callers only test IsNullOrEmpty.
            foreach (var p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                string v = resp.GetString(p);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return "";
        }

        #endregion

        #region 图片选择/粘贴

        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                // Clearing the image also invalidates any running generation and resets the camera
                // before both the instance path and the static path are emptied.
                CancelGen();
                CameraControl.Visibility = Visibility.Collapsed;
                SP_Presets.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                SP_EmptyState.Visibility = moreDetail?.IsHostedInSkills == true
                    ? Visibility.Collapsed
                    : Visibility.Visible; // 显示空状态提示
                CameraControl.Reset();
                selected_upfile = "";
                global::AIDesktopTools.Modules.MoreDetail.from_selected_upfile = "";
                resetCompareImage();
                return;
            }

            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            SP_EmptyState.Visibility = Visibility.Collapsed; // 隐藏空状态提示
            CameraControl.Visibility = Visibility.Visible;
            SP_Presets.Visibility = Visibility.Visible;

            try
            {
                // The thumbnail is decoded at 200 pixels wide. OnLoad reads the file fully during
                // EndInit, and Freeze lets the bitmap be used across threads.
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(selected_upfile);
                bi.DecodePixelWidth = 200;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                CameraControl.SetThumbnail(bi);
            }
            catch { }

            // If the thumbnail fails to load, the preview stays visible without a new thumbnail,
            // and single-result mode is still updated.
            moreDetail?.C_MD_MoreDetail?.SetSingleResultMode(true, selected_upfile);
        }

        private void SetSelectedInputImage(string imagePath)
        {
            // Missing or empty paths are ignored, so the current selection remains.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return;
            }

            selected_upfile = imagePath;
            global::AIDesktopTools.Modules.MoreDetail.from_selected_upfile = selected_upfile;
            showUploadPreview(true);
            // Unlike images set by the host, user-chosen images are reported back to the host.
            NotifyInputImageChanged();
        }

        private void NotifyInputImageChanged()
        {
            if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
            {
                // The host receives a one-element array for a valid file and an empty array
                // otherwise.
                moreDetail?.NotifyHostedInputImagesChanged(new[] { selected_upfile });
            }
            else
            {
                moreDetail?.NotifyHostedInputImagesChanged(Array.Empty<string>());
            }
        }

        private void Btn_SelectImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The filter limits the picker to png, jpg and jpeg. A cancelled pick leaves the
            // selection unchanged.
            ImageInputSourcePicker.Show(
                sender as FrameworkElement,
                (isSelected, filename) =>
                {
                    if (isSelected)
                    {
                        SetSelectedInputImage(filename);
                    }
                },
                "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_PasteImage_Click(object sender, MouseButtonEventArgs e)
        {
            string imagePath = SysUtils.PasteImage();
            // A null result from the paste helper or a missing file is ignored.
            if (imagePath != null && File.Exists(imagePath))
            {
                SetSelectedInputImage(imagePath);
            }
        }

        #endregion

        #region 拖拽上传

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // The Copy effect is offered only for file drops, and any other data gets None.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is used. SetSelectedInputImage ignores it if it does
                // not exist on disk.
                SetSelectedInputImage(files[0]);
            }
        }

        #endregion

        private void Img_ClearUploadPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears the selection and cancels any run, then tells the host there are now no input
            // images.
            showUploadPreview(false);
            NotifyInputImageChanged();
        }
    }
}
