/*
 * Collects a source image, a reference object image and a drawn mask region, then submits an
 * object-replacement job and shows its result in the host's compare view. The source path lives in
 * selected_upfile and is copied to the static MoreDetail.from_selected_upfile, so doInit can
 * restore it later. The lasso and rectangle toolbar tools switch the CCC_Canvas overlay's drawing
 * mode. doGen exports the mask and reference into a cache folder, calls
 * WinFalEditAPI.ObjectReplace, polls the task every three seconds and downloads the output. A
 * generation counter, raised by each doGen and by CancelGen, lets late callbacks tell whether they
 * are stale. doInit must run before doGen, because it sets moreDetail and creates the API clients.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static AIDesktopTools.Elements.CustomCanvasControl;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_ReplaceBg.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_ReplaceBg : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Raised by the ParamImagePreview setter; the control is its own DataContext, so bindings
        /// to that property see each new reference image.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Bindable reference-image preview. The setter notifies on every assignment, even when the
        /// same value is assigned again.
        /// </summary>
        public BitmapSource ParamImagePreview
        {
            get
            {
                return paramImagePreview;
            }
            set
            {
                paramImagePreview = value;
                OnPropertyChanged("ParamImagePreview");
            }
        }

        bool isShowUploadImagePreview = false;
        /// <summary>
        /// Whether the reference panel is expanded; toggleParamPreviewWindow flips or forces it.
        /// </summary>
        bool isShowParamImagePreview = false;
        /// <summary>
        /// Starts as the "upload" theme icon and is set back to it whenever the reference image is
        /// cleared.
        /// </summary>
        private BitmapSource paramImagePreview { get; set; } = ThemeUtils.getBitmapImage("upload");
        MoreDetail moreDetail;
        /// <summary>
        /// Source image path; an empty string means no source. showUploadPreview(false) also clears
        /// it.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Reference object path, passed to the API as the object to insert.
        /// </summary>
        private string param_upfile = "";
        /// <summary>
        /// Last downloaded result file, read by getGenImage.
        /// </summary>
        private string gened_img_file = "";

        ReplaceBgAPI replaceBgAPI;
        WinFalEditAPI winFalEditAPI;

        /// <summary>
        /// Raised atomically by doGen and CancelGen. Each run captures its own value and compares
        /// it through IsCurrentGeneration. For example, doGen takes 1, then CancelGen raises the
        /// counter to 2, so a late success for run 1 no longer updates the UI.
        /// </summary>
        private int generationVersion = 0;
        /// <summary>
        /// Ensures the API clients are created only on the first doInit call.
        /// </summary>
        private bool isFirstInit = true;

        /// <summary>
        /// Maps a toolbar image tag to its toggled-on state. last_image_tool_tag holds the last
        /// clicked tag, so that switching tools resets the others.
        /// </summary>
        Dictionary<string, bool> image_tool_status = new Dictionary<string, bool>();
        string last_image_tool_tag = "";

        /// <summary>
        /// Binds the control to itself so ParamImagePreview resolves in XAML, and loads the
        /// localized hint for the upload area.
        /// </summary>
        public MD_Top_ReplaceBg()
        {
            InitializeComponent();
            this.DataContext = this;
            TB_UploadObjHint.Text = LanguageManager.GetString("Edit_UploadReplaceObj");
        }

        /// <summary>
        /// Attaches the control to its MoreDetail host. In skill-hosted mode it hides the reference
        /// panel and mask tools, then restores a shared source image and shows the edit bar. Later
        /// calls only refresh the compare images; the first call also creates the API clients.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            if (moreDetail.IsHostedInSkills)
            {
                G_ParamImagePanel.Visibility = Visibility.Collapsed;
                G_ShowParamPreview.Visibility = Visibility.Collapsed;
                SP_MaskTools.Visibility = Visibility.Collapsed;
            }

            // A path stored in the static field by an earlier selection is reloaded into this
            // control.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            // 显示控制栏
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            // Later calls stop here and keep the existing API clients.
            if (isFirstInit == false)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;

            replaceBgAPI = new ReplaceBgAPI();
            winFalEditAPI = new WinFalEditAPI();

            resetCompareImage();
        }

        /// <summary>
        /// The first path becomes the source and the second becomes the reference. For ["a.png"],
        /// param_upfile is "" and File.Exists("") is false, so the reference preview is hidden.
        /// Only an existing source is mirrored to the static field. A nonexistent reference path is
        /// kept but is rejected later by doGen's File.Exists check.
        /// </summary>
        public void SetSkillInputImages(IList<string> imagePaths)
        {
            selected_upfile = imagePaths != null && imagePaths.Count > 0 ? imagePaths[0] : "";
            param_upfile = imagePaths != null && imagePaths.Count > 1 ? imagePaths[1] : "";

            if (File.Exists(selected_upfile))
            {
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
            else
            {
                showUploadPreview(false);
            }

            if (File.Exists(param_upfile))
            {
                ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                showParamImagePreview(true);
            }
            else
            {
                showParamImagePreview(false);
            }

            // In hosted mode the reference panel, its show button and the mask toolbar stay
            // hidden, whatever images were supplied.
            if (moreDetail?.IsHostedInSkills ?? false)
            {
                G_ParamImagePanel.Visibility = Visibility.Collapsed;
                G_ShowParamPreview.Visibility = Visibility.Collapsed;
                SP_MaskTools.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Re-runs showUploadPreview, which reloads the image and re-seeds the canvas after
        /// rendering, then forces a redraw of both layers.
        /// </summary>
        public void RefreshSkillInputSurface()
        {
            if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
            {
                showUploadPreview(true);
                Img_UploadPreview.InvalidateVisual();
                CCC_Canvas.InvalidateVisual();
            }

            if (moreDetail?.IsHostedInSkills ?? false)
            {
                G_ParamImagePanel.Visibility = Visibility.Collapsed;
                G_ShowParamPreview.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clears both inputs. Hiding the upload preview also resets any drawn mask on the canvas.
        /// </summary>
        public void ClearSkillInputImage()
        {
            selected_upfile = "";
            param_upfile = "";
            showUploadPreview(false);
            showParamImagePreview(false);
            G_ParamImagePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// skillPrompt is appended to the base instruction; operationMode is only ever "add" or
        /// "replace".
        /// </summary>
        string skillPrompt = "";
        string operationMode = "replace";

        public void SetSkillPrompt(string prompt)
        {
            skillPrompt = prompt ?? "";
        }

        /// <summary>
        /// Any value other than a case-insensitive "add", including null, maps to "replace"; for
        /// example, "ADD" becomes "add".
        /// </summary>
        public void SetSkillParameters(string mode)
        {
            operationMode = string.Equals(mode, "add", StringComparison.OrdinalIgnoreCase) ? "add" : "replace";
        }

        /// <summary>
        /// For mode "add" and prompt "  a red hat ", this returns "Add the reference object
        /// naturally inside the masked area. a red hat". A null, empty or whitespace-only prompt
        /// returns the base sentence alone.
        /// </summary>
        private string BuildRequestPrompt()
        {
            string baseprompt = operationMode == "add"
                ? "Add the reference object naturally inside the masked area."
                : "Replace the masked area with the reference object.";

            string appended = skillPrompt;
            if (string.IsNullOrWhiteSpace(appended))
            {
                return baseprompt;
            }
            return baseprompt + " " + appended.Trim();
        }

        /// <summary>
        /// Passes the two objreplace keys to the host's compare view. It needs moreDetail, so it
        /// works only after doInit.
        /// </summary>
        public void resetCompareImage()
        {
            moreDetail.C_MD_MoreDetail.updateCompareImage("objreplace_before", "objreplace_after");
        }

        public string get_selected_upfile()
        {
            return selected_upfile;
        }

        /// <summary>
        /// If the picker is dismissed without a selection, the current source is left unchanged.
        /// </summary>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// The hide path clears the source path and the canvas mask, and shows the upload buttons
        /// unless the control is hosted. The show path loads the image, seeds the canvas after
        /// layout and tells the host the new path. The hide path does not notify the host.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (isShow == false)
            {
                // When hosted, the picker and paste buttons stay collapsed even with no image,
                // because the host supplies the input.
                Visibility hostedVisibility = moreDetail?.IsHostedInSkills == true
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = hostedVisibility;
                Btn_Select_Image.Visibility = hostedVisibility;
                Btn_Patse_Image.Visibility = hostedVisibility;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                CCC_Canvas.ResetCanvas();
                CCC_Canvas.Visibility = Visibility.Collapsed;
                selected_upfile = "";
                return;
            }

            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            // 使用Dispatcher确保在布局更新后再获取实际大小
            Img_UploadPreview.Dispatcher.InvokeAsync(() =>
            {
                // SetBaseImage runs at Render priority, after the image has been laid out, and
                // only when the source loaded as a BitmapSource.
                if (Img_UploadPreview.Source is BitmapSource)
                {
                    CCC_Canvas.SetBaseImage(Img_UploadPreview);
                }
            }, DispatcherPriority.Render);
            TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
            Btn_Select_Image.Visibility = Visibility.Collapsed;
            Btn_Patse_Image.Visibility = Visibility.Collapsed;

            moreDetail.showUploadPreview(selected_upfile);
        }
        // 工具栏点击事件
        private void Img_Tools_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The tag is both the state key and the theme image name; a "_selected" suffix picks
            // the highlighted icon. Clicking kuangxuan once sets it true, shows the highlighted
            // icon and the rectangle canvas; clicking it again sets it false and hides the canvas.
            // Clicking taosuo next first resets every tool.
            Image img = (Image)sender;
            string tag = img.Tag.ToString();
            string tag_selected = tag;
            // close_rect does nothing on press; its action runs on mouse up.
            if (tag.Equals("close_rect") == true)
            {
                return;
            }
            // State is reset only when a different tool is clicked, so repeated clicks on one tool
            // toggle it.
            if (last_image_tool_tag.Length == 0 || last_image_tool_tag.Equals(tag) == false)
            {
                resetImageToolStatus();
            }
            last_image_tool_tag = tag;

            if (image_tool_status.ContainsKey(tag) == true && image_tool_status[tag] == true)
            {//作用域，选中状态
                image_tool_status[tag] = false;
            }
            else
            {//非作用域
                image_tool_status[tag] = true;
                tag_selected += "_selected";
            }
            // Only the lasso (taosuo) and rectangle (kuangxuan) tags drive the canvas; other tags
            // just switch their icon.
            if (tag.Equals("taosuo") || tag.Equals("kuangxuan"))
            {
                if (File.Exists(selected_upfile) == false)
                {
                    MessageBoxUtils.Error("请先选择图片");
                    CCC_Canvas.Visibility = Visibility.Collapsed;
                    return;
                }
                if (image_tool_status[tag] == true)
                {
                    CCC_Canvas.Visibility = Visibility.Visible;
                    if (tag.Equals("taosuo") == true)
                    {
                        // Lasso maps to free-form drawing and rectangle maps to rect drawing.
                        CCC_Canvas.OpMethod = OperationMethod.Random;
                    }
                    else if (tag.Equals("kuangxuan") == true)
                    {
                        CCC_Canvas.OpMethod = OperationMethod.Rect;
                    }
                }
                else
                {
                    CCC_Canvas.Visibility = Visibility.Collapsed;
                }
            }
            img.Source = ThemeUtils.getBitmapImage(tag_selected);
        }
        // 工具栏点击事件
        private void Img_Tools_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // On release, close_rect clears the drawn mask and shows its normal icon again.
            Image img = (Image)sender;
            string tag = img.Tag.ToString();
            if (tag.Equals("close_rect") == true)
            {
                img.Source = ThemeUtils.getBitmapImage(tag);
                CCC_Canvas.ResetCanvas();
            }
        }

        /// <summary>
        /// Host-driven version of the toolbar click. It returns false for a tool other than taosuo
        /// or kuangxuan (any casing), and for a missing source image. Every tool state is reset
        /// first, so at most this one tool stays on; turning it off clears last_image_tool_tag.
        /// </summary>
        public bool SetHostedMaskTool(string tool, bool isActive)
        {
            if (string.Equals(tool, "taosuo", StringComparison.OrdinalIgnoreCase) == false
                && string.Equals(tool, "kuangxuan", StringComparison.OrdinalIgnoreCase) == false)
            {
                return false;
            }

            if (File.Exists(selected_upfile) == false)
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Skills_PleaseUploadImage"));
                CCC_Canvas.Visibility = Visibility.Collapsed;
                return false;
            }

            resetImageToolStatus();
            last_image_tool_tag = isActive ? tool : "";
            image_tool_status[tool] = isActive;

            CCC_Canvas.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            if (isActive)
            {
                CCC_Canvas.OpMethod = string.Equals(tool, "taosuo", StringComparison.OrdinalIgnoreCase)
                    ? OperationMethod.Random
                    : OperationMethod.Rect;
            }

            return true;
        }

        /// <summary>
        /// Clears the drawn mask without changing which tool is active.
        /// </summary>
        public void ClearHostedMask()
        {
            CCC_Canvas.ResetCanvas();
        }

        private void Img_HideParamPreviewWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleParamPreviewWindow();
        }

        private void B_ShowParamPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleParamPreviewWindow();
        }

        /// <summary>
        /// With isForce the panel is set to isShow; without it the state is flipped and isShow is
        /// ignored. The panel and its show button always end with opposite visibility.
        /// </summary>
        private void toggleParamPreviewWindow(bool isShow = true, bool isForce = false)
        {
            if (isForce == true)
            {
                isShowParamImagePreview = isShow;
                G_ParamImagePanel.Visibility = isShowParamImagePreview == true ? Visibility.Visible : Visibility.Collapsed;
                G_ShowParamPreview.Visibility = isShowParamImagePreview == true ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                isShowParamImagePreview = !isShowParamImagePreview;
                G_ParamImagePanel.Visibility = isShowParamImagePreview == true ? Visibility.Visible : Visibility.Collapsed;
                G_ShowParamPreview.Visibility = isShowParamImagePreview == true ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Drops the reference image and forces the panel closed.
        /// </summary>
        private void Img_CloseParamPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            param_upfile = "";
            ParamImagePreview = ThemeUtils.getBitmapImage("upload");
            showParamImagePreview(false);
            toggleParamPreviewWindow(false, true);
        }

        private void B_ParamPanel_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 禁止父容器的右键事件，右键应该触发粘贴操作
            e.Handled = true;
            // A right-click pastes a clipboard image as the reference; a null or missing file
            // leaves it unchanged.
            string imagefile = SysUtils.PasteImage();
            if (imagefile != null && File.Exists(imagefile) == true)
            {
                param_upfile = imagefile;
                ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                showParamImagePreview(true);
            }
        }

        /// <summary>
        /// Puts every toolbar icon back to its unselected theme image, then sets every recorded
        /// tool state to false. Nothing is reset if no toolbar images are found.
        /// </summary>
        private void resetImageToolStatus()
        {
            // 搜索toolbar容器中的图片控件
            List<Image> imageControls = ElementController.FindChildControls<Image>(B_ImageTools);

            if (imageControls != null && imageControls.Count() > 0)
            {
                foreach (Image img in imageControls)
                {
                    string tag = img.Tag.ToString();
                    img.Source = ThemeUtils.getBitmapImage(tag);
                }

                // Keys are copied to an array first, so values can be written without touching a
                // live enumeration.
                foreach (string key in image_tool_status.Keys.ToArray())
                {
                    image_tool_status[key] = false;
                }
            }
        }

        /// <summary>
        /// Accepts dropped files with a copy effect; marking the event handled keeps parent
        /// containers from acting on it.
        /// </summary>
        private void B_ParamImagePreview_DragEnter(object sender, DragEventArgs e)
        {
            // 禁用冒泡事件
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// The first dropped file becomes the reference; its extension is not checked.
        /// </summary>
        private void B_ParamImagePreview_Drop(object sender, DragEventArgs e)
        {
            // 禁用冒泡事件
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                param_upfile = files[0];
                ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                showParamImagePreview(true);
            }
        }
        /// <summary>
        /// 显示参考图预览
        /// </summary>
        /// <param name="isShow"></param>
        private void showParamImagePreview(bool isShow)
        {
            if (isShow == true)
            {
                G_ParamUploadButtons.Visibility = Visibility.Collapsed;
                G_ParamImagePreviewContainer.Visibility = Visibility.Visible;
            }
            else
            {
                G_ParamUploadButtons.Visibility = Visibility.Visible;
                G_ParamImagePreviewContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void Img_ParamImagePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This picker's filter allows png, jpg and jpeg, while the source picker allows gif
            // instead of jpeg.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (IsOK, fileName) =>
            {
                if (IsOK == true)
                {
                    param_upfile = fileName;
                    ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                    showParamImagePreview(true);
                }
            }, "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_ParamPaste_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string imagefile = SysUtils.PasteImage();
            if (imagefile != null && File.Exists(imagefile) == true)
            {
                param_upfile = imagefile;
                ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                showParamImagePreview(true);
            }
        }

        /// <summary>
        /// Resets the reference path and preview icon but leaves the panel open.
        /// </summary>
        private void Img_ClearParamImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            param_upfile = "";
            ParamImagePreview = ThemeUtils.getBitmapImage("upload");
            showParamImagePreview(false);
        }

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

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The first dropped file becomes the source; text drops are only traced.
        /// </summary>
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
            else if (e.Data.GetDataPresent(DataFormats.Text))
            {
                Trace.WriteLine(e.Data.GetData(DataFormats.Text));
            }
        }

        /// <summary>
        /// Resets the host's run button and stops its progress display.
        /// </summary>
        private void stopGen()
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        /// <summary>
        /// Checks run in order: source file, then reference file, then a drawn mask. Each failure
        /// resets the run button and stops. After the checks the generation counter is raised and
        /// the source path is captured, so later selections do not change this run's compare view
        /// or history entry.
        /// </summary>
        public void doGen()
        {
            if (File.Exists(selected_upfile) == false)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }
            if (File.Exists(param_upfile) == false)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择用于替换的图（点击右上角+按钮）");
                return;
            }

            // A null merged image is treated as no region drawn.
            BitmapImage? maskImage = CCC_Canvas.GetMergedImageWithOutline();
            if (maskImage == null)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请框选需要替换的区域");
                return;
            }

            // Run 3, for example, writes temp_objreplace_merged_3.png and
            // temp_objreplace_object_3.png. Both images are resized with 1536 as the maximum
            // length.
            int generationId = Interlocked.Increment(ref generationVersion);
            string originalInput = selected_upfile;

            string sCachePath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(sCachePath, false);
            string mask_upfile = sCachePath + "\\temp_objreplace_merged_" + generationId + ".png";
            ImageUtils.ResizeImageByMaxLenAndSave(maskImage, 1536, mask_upfile);
            string ref_upfile = sCachePath + "\\temp_objreplace_object_" + generationId + ".png";
            ImageUtils.ResizeImageByMaxLenAndSave(param_upfile, 1536, ref_upfile);

            moreDetail.C_MD_MoreDetail.startProgressTimer(360);
            string outputResolution = moreDetail.GetObjReplaceResolution();
            // A submit error, or a reply without a task id, stops the UI only if this run is still
            // current; otherwise polling starts.
            winFalEditAPI.ObjectReplace(mask_upfile, ref_upfile, BuildRequestPrompt(), "f2", outputResolution, resp =>
            {
                if (resp.IsError() == false)
                {
                    string status = resp.GetString("msg.status");
                    string taskId = resp.GetString("msg.id");

                    if (string.IsNullOrEmpty(taskId))
                    {
                        if (IsCurrentGeneration(generationId) == true)
                        {
                            stopGen();
                            MessageBoxUtils.Error("任务提交失败：未返回任务ID");
                        }
                        return;
                    }

                    // 开始轮询任务状态
                    QueryTaskStatus(taskId, generationId, originalInput);
                }
                else
                {
                    if (IsCurrentGeneration(generationId) == true)
                    {
                        stopGen();
                        MessageBoxUtils.Error(resp.GetErrorInfo());
                    }
                }
            });
        }

        /// <summary>
        /// Uses a one-shot 3000 ms timer that is disposed when it fires; each tick sends one query.
        /// A pending status or a failed query schedules a new timer. Polling ends only on
        /// succeeded, failed or canceled, and the generation check guards only UI updates and error
        /// messages. For example, replies of running then succeeded take two ticks.
        /// </summary>
        private void QueryTaskStatus(string taskId, int generationId, string originalInput)
        {
            var timer = new System.Timers.Timer(3000);
            timer.AutoReset = false;
            timer.Elapsed += (sender, e) =>
            {
                timer.Dispose(); // 及时释放定时器

                winFalEditAPI.Query(taskId, resp =>
                {
                    if (resp.IsError() == false)
                    {
                        string status = resp.GetString("msg.status");

                        if (status == "succeeded")
                        {
                            string img_url = resp.GetString("msg.output");
                            if (!string.IsNullOrEmpty(img_url))
                            {
                                DownloadAndShowResult(img_url, generationId, originalInput);
                                return;
                            }
                            else
                            {
                                if (IsCurrentGeneration(generationId) == true)
                                {
                                    stopGen();
                                    MessageBoxUtils.Error("生成失败：未返回图片URL");
                                    return;
                                }
                            }
                        }
                        else if (status == "failed" || status == "canceled")
                        {
                            if (IsCurrentGeneration(generationId) == true)
                            {
                                stopGen();
                                string errorMsg = resp.GetString("msg.error");
                                if (string.IsNullOrEmpty(errorMsg))
                                {
                                    errorMsg = "任务失败，请重试";
                                }
                                MessageBoxUtils.Error(errorMsg);
                                return;
                            }
                        }
                        else
                        {
                            // 任务还在进行中，继续轮询
                            QueryTaskStatus(taskId, generationId, originalInput);
                            return;
                        }
                    }
                    else
                    {
                        // 查询失败，继续重试
                        QueryTaskStatus(taskId, generationId, originalInput);
                    }
                });
            };
            timer.Start();
        }

        /// <summary>
        /// Names the file from DateTime.Now.Ticks so results do not overwrite each other. On
        /// success it switches to the main thread. For the current run it records the result and
        /// sets the compare images; if that fails it stops without saving, otherwise it stops and
        /// saves. A history entry is added even for a stale run.
        /// </summary>
        private void DownloadAndShowResult(string img_url, int generationId, string originalInput)
        {
            string cachepath = SysUtils.GetAppRootPath() + "cache\\images";
            FileUtils.CreateDirectory(cachepath, false);
            string img_file = "objreplace_" + DateTime.Now.Ticks + ".jpg";
            string file_path = cachepath + "\\" + img_file;
            HttpUtils httpUtils = new HttpUtils("");
            httpUtils.DownloadFile(img_url, file_path, resp =>
            {
                if (resp.IsError() == false)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        if (IsCurrentGeneration(generationId) == true)
                        {
                            gened_img_file = file_path;
                            if (moreDetail.C_MD_MoreDetail == null || moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this) == false)
                            {
                                stopGen();
                                return;
                            }
                            stopGen();
                            moreDetail.doSaveImage(false);
                        }
                        EditHistoryStore.AddHistory(originalInput, file_path, "", "ReplaceBgAPI", "物体替换");
                    });
                }
                else
                {
                    if (IsCurrentGeneration(generationId) == true)
                    {
                        stopGen();
                        MessageBoxUtils.Error("图片下载失败：" + resp.GetErrorInfo());
                    }
                }
            });
        }

        /// <summary>
        /// Only raises the counter. The server task and any polling continue, but their callbacks
        /// no longer count as current.
        /// </summary>
        public void CancelGen()
        {
            Interlocked.Increment(ref generationVersion);
        }

        /// <summary>
        /// Volatile.Read gives the latest counter value to callbacks running on other threads.
        /// </summary>
        private bool IsCurrentGeneration(int generationId)
        {
            return Volatile.Read(ref generationVersion) == generationId;
        }

        /// <summary>
        /// Returns null if no result has been downloaded yet or the file has since been removed.
        /// </summary>
        public BitmapSource? getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string imagefile = SysUtils.PasteImage();
            if (imagefile != null && File.Exists(imagefile) == true)
            {
                selected_upfile = imagefile;
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// Forwards a right-click on the paste area to the paste button's click handling.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        /// <summary>
        /// Makes an existing image, such as a generated result, the new source. The UI update goes
        /// through RunOnMain, so this can be called from a background callback.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            SysUtils.RunOnMain(() =>
            {
                showUploadPreview(true);
            });
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In hosted mode the host is told the input list is now empty, and the local preview
            // is not changed here.
            if (moreDetail?.IsHostedInSkills == true)
            {
                moreDetail.NotifyHostedInputImagesChanged(Array.Empty<string>());
                e.Handled = true;
                return;
            }
            showUploadPreview(false);
        }
    }
}
