/*
 * Lets the user load a base image from a file picker, the clipboard, drag-and-drop or a Skills
 * host, then draw room boxes over it on RenderCanvas. doGen sends a resized copy of the image, the
 * box coordinates, the prompt and an optional plan type to LayoutRenderAPI and takes a task id
 * from the reply. queryTask reads the output URLs, and doDownAllImages downloads them and shows
 * them in the host's compare view, with prev/next navigation when there are several.
 * selected_upfile is the shared input and is mostly mirrored into the static
 * MoreDetail.from_selected_upfile. doInit must run before doGen, because it sets the host and
 * creates the API clients.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Utils;
using AIDesktopTools.Extends;
using AIDesktopTools.Elements;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_LayoutRender : UserControl
    {
        /// <summary>
        /// Makes sure the API clients are created only on the first doInit, so repeated inits reuse
        /// them.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Host control set by doInit; handleGenError and doGen call it without a null check, so
        /// they need doInit to have run.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Path of the current base image; an empty string means no image is loaded.
        /// </summary>
        public string selected_upfile = "";

        public AIDesktopTools.Server.LayoutRenderAPI layoutRenderAPI;
        private AIDesktopTools.Server.ServerAPI serverAPI;
        /// <summary>
        /// Set by doGen from the reply's msg.id, then read by queryTask and by the cloud history
        /// record.
        /// </summary>
        private string currentTaskId = "";
        /// <summary>
        /// Local files from the latest run, added as each download finishes, so the order is
        /// completion order rather than URL order.
        /// </summary>
        private List<string> resultImagePaths = new List<string>();
        /// <summary>
        /// Index into resultImagePaths of the result shown in the compare view; OnNavPrev and
        /// OnNavNext wrap it at both ends.
        /// </summary>
        private int currentResultIndex = 0;
        /// <summary>
        /// Remembered so that showUploadPreview can reapply the same chrome whenever a new image is
        /// shown.
        /// </summary>
        private bool isHostedInSkills = false;

        public MD_Top_LayoutRender()
        {
            this.InitializeComponent();
            this.DataContext = this;

            // 监听包围盒数量变化
            this.RenderCanvas.BoxCountChanged += (count) =>
            {
                // Shows the live count against 4, for example "2/4".
                TB_BoxCount.Text = count.ToString() + "/4";
            };
        }

        /// <summary>线稿渲染初始化</summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            // Clears any earlier before/after comparison in the host before the new session
            // starts.
            resetCompareImage();

            // Picks up an image already chosen elsewhere through the shared static path.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview();
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            if (isFirstInit)
            {
                layoutRenderAPI = new AIDesktopTools.Server.LayoutRenderAPI();
                serverAPI = new AIDesktopTools.Server.ServerAPI();
                isFirstInit = false;
            }
        }

        /// <summary>切换为/退出 Skills 宿主模式（隐藏自身输入区等）</summary>
        public void ApplyHostedChrome(bool hosted)
        {
            isHostedInSkills = hosted;
            if (RD_Prompt != null)
            {
                // A zero row height collapses the prompt row; Auto lets it size to its content
                // again.
                RD_Prompt.Height = hosted ? new GridLength(0) : GridLength.Auto;
            }
            if (G_PromptEditor != null)
            {
                G_PromptEditor.Visibility = hosted ? Visibility.Collapsed : Visibility.Visible;
            }

            bool hasFile = !string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile);
            // The full-screen and clear buttons show only when the control is not hosted and the
            // file exists; hosted=false with a missing file still gives Collapsed.
            var btnVis = hosted || !hasFile ? Visibility.Collapsed : Visibility.Visible;
            if (Img_FullScreen != null) Img_FullScreen.Visibility = btnVis;
            if (Img_ClearUploadPreview != null) Img_ClearUploadPreview.Visibility = btnVis;
        }

        /// <summary>通知宿主重置对比状态</summary>
        public void resetCompareImage()
        {
            // Does nothing before doInit, because moreDetail is still null then.
            moreDetail?.C_MD_MoreDetail?.updateCompareImage(
                "layout_render_before",
                "layout_render_after");
        }

        /// <summary>技能接入：设置线稿底图输入图片</summary>
        public void SetSkillInputImages(IList<string> imagePaths)
        {
            string picked = "";
            if (imagePaths != null)
            {
                // The first non-empty path that exists wins; for ["", "a.png", "b.png"] with both
                // files present, a.png is picked.
                foreach (var p in imagePaths)
                {
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    {
                        picked = p;
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(picked))
            {
                // When no path is usable, both the local and the shared input are cleared.
                ClearSkillInputImage();
                return;
            }
            selected_upfile = picked;
            // Mirrors the choice into the shared static so that a later doInit restores it.
            MoreDetail.from_selected_upfile = picked;
            showUploadPreview(true);
        }

        public void ClearSkillInputImage()
        {
            selected_upfile = "";
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        private void SetActiveTool(Border activeBtn)
        {
            // Resets both tool buttons to the default look, then highlights only activeBtn; only
            // the rectangle icon changes its stroke.
            var all = new[] { Btn_DrawRect, Btn_RotateCamera };
            foreach (var b in all)
            {
                b.Background = (Brush)FindResource("SCB_2");
                b.BorderBrush = (Brush)FindResource("SCB_3");
                b.BorderThickness = new Thickness(1);
            }
            Icon_DrawRect.Stroke = (Brush)FindResource("SCB_1");
            activeBtn.Background = (Brush)FindResource("SCB_17");
            activeBtn.BorderBrush = (Brush)FindResource("SCB_17");
            if (activeBtn == Btn_DrawRect)
            {
                Icon_DrawRect.Stroke = Brushes.White;
            }
        }

        private void Btn_DrawRect_Click(object sender, MouseButtonEventArgs e)
        {
            SetActiveTool(Btn_DrawRect);
            // Puts the canvas into rectangle-drawing mode to match the highlight.
            RenderCanvas.SetToolMode(CanvasToolMode.DrawRect);
        }
        private void Btn_RotateCamera_Click(object sender, MouseButtonEventArgs e)
        {
            // Acts on the selected box and leaves the tool highlight unchanged.
            RenderCanvas.RotateSelectedCamera();
        }
        private void Btn_Delete_Click(object sender, MouseButtonEventArgs e)
        {
            RenderCanvas.DeleteSelected();
        }

        public void doGen()
        {
            // Checks that the image exists before checking that a box exists, so a missing image
            // is reported first.
            if (string.IsNullOrEmpty(selected_upfile) || !File.Exists(selected_upfile))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return;
            }

            if (RenderCanvas.GetBoxCount() == 0)
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_LayoutRender_NeedRoom"));
                return;
            }

            // 读取原图真实尺寸
            int imgPixelWidth = 1024;
            int imgPixelHeight = 1024;
            try
            {
                // FileShare.Read lets other readers open the file while its size is read; the
                // using block closes the stream straight after.
                using (var fs = new FileStream(selected_upfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bitmapFrame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    imgPixelWidth = bitmapFrame.PixelWidth;
                    imgPixelHeight = bitmapFrame.PixelHeight;
                }
            }
            catch (Exception ex)
            {
                // A failed read only logs, and generation goes on with the fallback size.
                Trace.WriteLine("读取图片尺寸失败: " + ex.Message);
            }

            // Box coordinates are exported against the original file's pixel size, not against the
            // resized upload copy.
            string roomCoordsJson = RenderCanvas.ExportRoomCoordsJSON(imgPixelWidth, imgPixelHeight);
            string prompt = TB_Prompt.Text?.Trim() ?? "";

            // 读取当前选中的方案类型
            string planType = "";
            if (moreDetail?.C_MD_MidRight_LayoutRender != null)
            {
                planType = moreDetail.C_MD_MidRight_LayoutRender.GetSelectedPlanType();
            }

            var data = new Dictionary<string, object>();
            var _FILE_ = new Dictionary<string, object>();

            string tempPath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(tempPath);
            // The same cache file name is used on every run, so each run overwrites the previous
            // upload copy.
            string file_path = tempPath + "\\temp_layout_render.jpg";
            // 长边限制 2048px
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 2048, file_path);
            // The image path travels in its own nested _FILE_ dictionary, apart from the plain
            // text fields.
            _FILE_["input_image"] = file_path;
            data["_FILE_"] = _FILE_;

            data["room_coords"] = roomCoordsJson;
            data["prompt"] = prompt;
            // plan_type is left out of the request when no plan is selected.
            if (!string.IsNullOrEmpty(planType))
            {
                data["plan_type"] = planType;
            }

            // Puts the run button into its busy state and starts the host progress timer with 360;
            // handleGenError or the download path reset both later.
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);
            // Resets the API's query counter before a new task begins.
            layoutRenderAPI.resetQueryCount();
            layoutRenderAPI.predictions(data, (resp) =>
            {
                // The reply arrives in a callback, so the handling is run on the main thread
                // because it updates controls.
                SysUtils.RunOnMain(() =>
                {
                    if (!resp.IsError())
                    {
                        int code = resp.GetInt("code");
                        // Code 1 means the task was accepted, and msg.id then holds the task id
                        // used for the query.
                        if (code == 1)
                        {
                            string data1 = resp.GetString("msg.id");
                            if (!string.IsNullOrEmpty(data1))
                            {
                                currentTaskId = data1;
                                queryTask();
                            }
                            else
                            {
                                handleGenError(LanguageManager.GetString("Cloud_TaskIdFailed"));
                            }
                        }
                        else
                        {
                            string msg = resp.GetString("msg");
                            // Prefers the server's own msg text and falls back to a generic task
                            // error.
                            handleGenError(!string.IsNullOrEmpty(msg) ? msg : LanguageManager.GetString("Cloud_TaskError"));
                        }
                    }
                    else
                    {
                        handleGenError(resp.GetErrorInfo() ?? LanguageManager.GetString("Cloud_TaskError"));
                    }
                });
            });
        }

        private void queryTask()
        {
            // Without a task id there is nothing to query, so the run ends with an error.
            if (string.IsNullOrEmpty(currentTaskId))
            {
                handleGenError(LanguageManager.GetString("Cloud_TaskIdEmpty"));
                return;
            }

            layoutRenderAPI.query(currentTaskId, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!resp.IsError())
                    {
                        // msg.outputs is read as a string and parsed as a JSON array of URLs; a
                        // parse failure is ignored so the single-output fallback below can apply.
                        string outputsStr = resp.GetString("msg.outputs");
                        var imageUrls = new List<string>();

                        if (!string.IsNullOrEmpty(outputsStr))
                        {
                            try
                            {
                                var jArray = JArray.Parse(outputsStr);
                                foreach (var item in jArray)
                                {
                                    string url = item.ToString();
                                    if (!string.IsNullOrEmpty(url))
                                        imageUrls.Add(url);
                                }
                            }
                            catch { }
                        }

                        // When no list was found, the singular msg.output field is used as a
                        // one-item list.
                        if (imageUrls.Count == 0)
                        {
                            string single = resp.GetString("msg.output");
                            if (!string.IsNullOrEmpty(single))
                                imageUrls.Add(single);
                        }

                        if (imageUrls.Count > 0)
                        {
                            doDownAllImages(imageUrls);
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_NoImageGenerated"));
                        }
                    }
                    else
                    {
                        handleGenError(resp.GetErrorInfo() ?? LanguageManager.GetString("Cloud_TaskError"));
                    }
                });
            });
        }

        private void doDownAllImages(List<string> urls)
        {
            // Clears the previous run's results before any new callback can add to them.
            resultImagePaths.Clear();
            currentResultIndex = 0;
            int total = urls.Count;
            int downloaded = 0;
            // The prompt is captured now, so the history record uses the text as it is at download
            // time.
            string promptText = TB_Prompt.Text?.Trim() ?? "";

            string appDirectory = AIDesktopTools.Utils.SysUtils.GetAppRootPath();
            string savePath = appDirectory + "cache\\images";
            FileUtils.CreateDirectory(savePath);

            foreach (var url in urls)
            {
                // Each download gets a random 16-digit file name in cache\images.
                string file_path = savePath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                string urlCaller = url;
                
                // All downloads start at once; their callbacks are handled on the main thread, so
                // the shared counter and list are only touched there.
                layoutRenderAPI.downloadImg(urlCaller, file_path, (resp) => {
                    SysUtils.RunOnMain(() => {
                        // 不论成功失败都计数后再合并判断
                        if (!resp.IsError() && File.Exists(file_path))
                        {
                            resultImagePaths.Add(file_path);
                        }

                        // 如果这是最后一张图，才检查并重置
                        downloaded++;
                        // Only the last callback to finish decides the outcome; for example, with
                        // 3 URLs and 1 failure, the third callback sees 2 paths and shows the
                        // first one.
                        if (downloaded >= total)
                        {
                            if (resultImagePaths.Count > 0)
                            {
                                currentResultIndex = 0;
                                // If the host can't show the comparison, the busy state is cleared
                                // and no history is written.
                                if (!showResultAtIndex(0))
                                {
                                    moreDetail.Update_Btn_Run_Status(false);
                                    moreDetail.C_MD_MoreDetail?.stopProgress();
                                    return;
                                }
                                updateNavButtons();
                                moreDetail.Update_Btn_Run_Status(false);
                                moreDetail.C_MD_MoreDetail?.stopProgress();
                                // 仅保存第一张到历史记录
                                EditHistoryStore.AddHistory(
                                    input: selected_upfile,
                                    output: resultImagePaths[0],
                                    prompt: promptText,
                                    genType: "LayoutRenderAPI",
                                    genTypeText: "Layout Render"
                                );

                                // 同步保存到云端历史记录
                                try
                                {
                                    // The cloud record uses the first URL and the current task id;
                                    // it is sent with a null callback, and any exception is only
                                    // logged.
                                    var jsonData = new Dictionary<string, string>
                                    {
                                        { "img_url", urls[0] },
                                        { "task_id", currentTaskId },
                                        { "gen_type", "LayoutRenderAPI" },
                                        { "prompt", promptText }
                                    };
                                    serverAPI.save_webai(jsonData, null);
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine("⚠ LayoutRender 云端历史同步失败: " + ex.Message);
                                }
                            }
                            else
                            {
                                // Every download failed, so the run is ended as an error.
                                handleGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                            }
                        }
                    });
                });
            }
        }

        /// <summary>显示指定索引的结果图</summary>
        private bool showResultAtIndex(int index)
        {
            // Returns false for an out-of-range index or a missing compare view, so the callers
            // can stop the run.
            if (index < 0 || index >= resultImagePaths.Count) return false;
            if (moreDetail.C_MD_MoreDetail == null) return false;
            bool ok = moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, resultImagePaths[index], this);
            return ok;
        }

        private void updateNavButtons()
        {
            if (moreDetail?.C_MD_MoreDetail != null)
            {
                // The navigation arrows appear only when there is more than one result.
                moreDetail.C_MD_MoreDetail.ShowNavButtons(resultImagePaths.Count > 1);
            }
        }

        /// <summary>宿主调用：上一张</summary>
        public void OnNavPrev()
        {
            // With one result or none there is nothing to switch, so the index stays as it is.
            if (resultImagePaths.Count <= 1) return;
            currentResultIndex--;
            // Wraps backward; with 3 results, going back from index 0 gives index 2.
            if (currentResultIndex < 0) currentResultIndex = resultImagePaths.Count - 1;
            showResultAtIndex(currentResultIndex);
        }

        /// <summary>宿主调用：下一张</summary>
        public void OnNavNext()
        {
            if (resultImagePaths.Count <= 1) return;
            currentResultIndex++;
            // Wraps forward; with 3 results, going forward from index 2 gives index 0.
            if (currentResultIndex >= resultImagePaths.Count) currentResultIndex = 0;
            showResultAtIndex(currentResultIndex);
        }

        private void handleGenError(string msg)
        {
            // Shared exit for every failure: restores the run button, stops progress and then
            // shows the message.
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail?.stopProgress();
            MessageBoxUtils.Error(msg);
        }

        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                // The hide branch clears the drawn boxes and the local path, but not the shared
                // static path.
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                Img_FullScreen.Visibility = Visibility.Collapsed;
                RenderCanvas.Visibility = Visibility.Collapsed;
                SP_Toolbar.Visibility = Visibility.Collapsed;
                SP_EmptyState.Visibility = Visibility.Visible;
                RenderCanvas.ClearAll();
                selected_upfile = "";
            }
            else
            {
                // Source must be set before UpdateCanvasRect, because that method returns early
                // while Source is null.
                Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                Img_UploadPreview.Visibility = Visibility.Visible;
                RenderCanvas.Visibility = Visibility.Visible;
                SP_Toolbar.Visibility = Visibility.Visible;
                SP_EmptyState.Visibility = Visibility.Collapsed;
                UpdateCanvasRect();
                // Reapplies the hosted chrome, which also decides whether the full-screen and
                // clear buttons are visible for the new file.
                ApplyHostedChrome(isHostedInSkills);
                SetActiveTool(Btn_DrawRect);
                // Each newly shown image starts in rectangle-drawing mode.
                RenderCanvas.SetToolMode(CanvasToolMode.DrawRect);

                moreDetail?.showUploadPreview(selected_upfile);
            }
        }

        private void RenderCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recomputes the image rectangle on every resize so the boxes stay aligned with the
            // displayed image.
            UpdateCanvasRect();
        }

        private void UpdateCanvasRect()
        {
            if (Img_UploadPreview.Source == null) return;

            double imgW = Img_UploadPreview.Source.Width;
            double imgH = Img_UploadPreview.Source.Height;
            double actualW = RenderCanvas.ActualWidth;
            double actualH = RenderCanvas.ActualHeight;

            // Skips the calculation until layout has given the canvas a size and the image has a
            // real size, which also avoids division by zero.
            if (actualW <= 0 || actualH <= 0 || imgW <= 0 || imgH <= 0) return;

            // Uniform fit and centring; for an 800×600 canvas and a 1000×500 image, scale =
            // min(0.8, 1.2) = 0.8, render size 800×400, offset (0, 100).
            double scale = Math.Min(actualW / imgW, actualH / imgH);
            double renderW = imgW * scale;
            double renderH = imgH * scale;
            double offsetX = (actualW - renderW) / 2;
            double offsetY = (actualH - renderH) / 2;

            RenderCanvas.SetImageRenderRect(offsetX, offsetY, renderW, renderH);
        }

        private void Img_FullScreen_Click(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.toggleTopFullScreen();
        }

        private void Btn_SelectImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The callback runs only when the user actually picks a file; cancelling leaves the
            // current image in place.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview();
                }
            }, "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_PasteImage_Click(object sender, MouseButtonEventArgs e)
        {
            // PasteImage can return null when there is no image, so both null and a missing file
            // are ignored.
            string saveFilePath = SysUtils.PasteImage();
            if (saveFilePath != null && File.Exists(saveFilePath))
            {
                selected_upfile = saveFilePath;
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped path is used, and it is taken as given.
                selected_upfile = filenames[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        private void Img_ClearUploadPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears only the preview, the boxes and the local path.
            showUploadPreview(false);
        }

        private void Img_ClearText_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears only the prompt text; the drawn boxes and the image stay.
            TB_Prompt.Text = "";
        }
    }
}
