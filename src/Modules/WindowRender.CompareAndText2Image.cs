/*
 * Handles the preview area's before/after comparison, saved parameter templates and cloud
 * text-to-image submission for the render panel. Compare mode resolves a "before" image from
 * several fallbacks, stores frozen copies of both images, and refreshes the compare slider over
 * two deferred dispatcher passes. A shared version counter lets a newer request make pending
 * refreshes stale. Text-to-image submission works the same way: it bumps text2ImageRunVersion, and
 * every response callback compares its captured version against it and drops stale results. The
 * "bananapro" model type is different because it only returns a task id, so a 2-second
 * DispatcherTimer polls for status and hands the finished URL to the download step.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using Point = System.Windows.Point;
using Win32Screen = System.Windows.Forms.Screen;
namespace AIDesktopTools.Modules
{
    /// <summary>
    /// WindowRender.xaml 的交互逻辑
    /// </summary>
    public partial class WindowRender : UserControl, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector
    {

        /// <summary>
        /// 反色
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private static BitmapSource InvertBitmap(BitmapSource source)
        {
            // 转换为Bgra32格式处理
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            // Inverts colours by converting to Bgra32 so every pixel is exactly 4 bytes, giving
            // stride = width * 4; for example a 100x50 image gives a 400-byte stride and a
            // 20000-byte buffer.
            int stride = converted.PixelWidth * 4;
            byte[] pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);

            // 反色处理
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Only the first three bytes of each group are flipped, so alpha at i + 3 keeps
                // its value; a blue byte of 200 becomes 55, and inverting twice restores the
                // original.
                pixels[i] = (byte)(255 - pixels[i]);     // Blue
                pixels[i + 1] = (byte)(255 - pixels[i + 1]); // Green
                pixels[i + 2] = (byte)(255 - pixels[i + 2]); // Red
            }

            // Builds a new bitmap from the flipped buffer with the converted image's size and DPI,
            // so the result lines up with the source when displayed.
            return BitmapSource.Create(
                converted.PixelWidth,
                converted.PixelHeight,
                converted.DpiX,
                converted.DpiY,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
        }
        /////////////////////////////////////////////////////////////////////////////////
        /// 
        /// UI交互部分
        /// 
        /////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// 切换前后图的显示状态
        /// </summary>
        private void ToggleCompareMode()
        {
            // Interactive toggle: unlike the hosted variant, it tells the user why compare mode
            // could not be entered.
            ToggleCompareModeCore(showFailureMessage: true);
        }

        /// <summary>
        /// Toggle for outside callers that shows no message boxes; it returns false when compare
        /// mode could not be entered or the controls are missing, and true after entering or
        /// leaving it.
        /// </summary>
        public bool ToggleHostedCompareMode()
        {
            return ToggleCompareModeCore(showFailureMessage: false);
        }

        public bool IsCompareModeActive => isCompareMode;

        /// <summary>
        /// Enters compare mode only when both a "before" and an "after" image exist, and leaves it
        /// otherwise; the result is false only when nothing changed.
        /// </summary>
        private bool ToggleCompareModeCore(bool showFailureMessage)
        {
            // Without the slider or the single preview image there is nothing to switch between,
            // so the state is left untouched.
            if (CS_PreviewCompare == null || Img_CapImgPreview == null)
            {
                return false;
            }

            if (!isCompareMode)
            {
                // Tries to load a "before" image on demand first, so compare mode can be entered
                // even if no earlier step supplied one.
                if (!EnsureCompareBeforeImage())
                {
                    if (showFailureMessage)
                    {
                        MessageBoxUtils.UCInfo(
                            LanguageManager.CurrentLanguage == "en-US"
                                ? "No original image, please capture the screen first"
                                : "暂无原始图片，请先拾取画面",
                            this);
                    }
                    return false;
                }

                if (CompareAfterImage == null)
                {
                    if (showFailureMessage)
                    {
                        MessageBoxUtils.UCInfo(
                            LanguageManager.CurrentLanguage == "en-US"
                                ? "No result yet, please generate an image first"
                                : "暂无生成结果，请先生成图片",
                            this);
                    }
                    return false;
                }

                // The flag is set before the refresh is scheduled because
                // ScheduleComparePresentationRefresh and its deferred passes bail out while
                // isCompareMode is false.
                isCompareMode = true;
                SyncCompareImageSources();
                // Each entry resets the divider to 50, the midpoint, assuming the slider's default
                // 0–100 range.
                CS_PreviewCompare.Value = 50.0;
                CS_PreviewCompare.Visibility = Visibility.Visible;
                Img_CapImgPreview.Visibility = Visibility.Collapsed;
                // The slider has just become visible and may not have a measured template yet, so
                // the layout work is deferred rather than done inline.
                ScheduleComparePresentationRefresh();
            }
            else
            {
                DisableCompareMode();
            }

            return true;
        }

        /// <summary>
        /// Resolves the "before" image in priority order: an existing one, the cropped image file
        /// on disk, the upload file from C_WR_APISD3, and finally the in-memory CropImagePreview.
        /// </summary>
        private bool EnsureCompareBeforeImage()
        {
            if (CompareBeforeImage != null)
            {
                return true;
            }

            // The file check matters because a path can remain set after its file is deleted; a
            // missing file falls through to the next source.
            if (!string.IsNullOrEmpty(cropImageFile) && File.Exists(cropImageFile))
            {
                SetCompareBeforeImageFromPath(cropImageFile);
            }
            else if (C_WR_APISD3 != null)
            {
                // Used only when there is no usable crop file; an empty or missing path here also
                // falls through to the in-memory preview.
                string editPath = C_WR_APISD3.getUploadFile();
                if (!string.IsNullOrEmpty(editPath) && File.Exists(editPath))
                {
                    SetCompareBeforeImageFromPath(editPath);
                }
            }

            // Last resort, used when neither file source produced a decodable image.
            if (CompareBeforeImage == null && CropImagePreview != null)
            {
                SetCompareBeforeImage(CropImagePreview);
            }

            return CompareBeforeImage != null;
        }

        /// <summary>
        /// Returns to the single preview image and invalidates any refresh that is still queued.
        /// </summary>
        private void DisableCompareMode()
        {
            // Even when the controls are missing the flag is cleared, so the mode never stays on
            // with no way to show it.
            if (CS_PreviewCompare == null || Img_CapImgPreview == null)
            {
                isCompareMode = false;
                return;
            }

            CS_PreviewCompare.Visibility = Visibility.Collapsed;
            Img_CapImgPreview.Visibility = Visibility.Visible;
            EnsurePreviewImageVisible();
            isCompareMode = false;
            comparePresentationRefreshPending = false;
            // Bumping the version makes CanRefreshComparePresentation reject passes queued before
            // this call, so a late pass cannot redo layout work on a slider that is now collapsed.
            Interlocked.Increment(ref comparePresentationRefreshVersion);
        }

        /// <summary>
        /// A refresh scheduled while hidden returns early, so the slider is re-laid out each time
        /// the control becomes visible again in compare mode.
        /// </summary>
        private void WindowRender_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && isCompareMode)
            {
                ScheduleComparePresentationRefresh();
            }
        }

        /// <summary>
        /// 原地刷新对比显示状态
        /// </summary>
        private void ScheduleComparePresentationRefresh()
        {
            // Incremented before any early return, so every call, even a skipped one, invalidates
            // earlier queued passes; only the latest scheduled version can run.
            int refreshVersion = Interlocked.Increment(ref comparePresentationRefreshVersion);

            if (!isCompareMode || CS_PreviewCompare == null)
            {
                return;
            }

            // Layout sizes are zero before load or while hidden, so the pending flag is set
            // instead of queueing work that would fail.
            if (!IsLoaded || !IsVisible)
            {
                comparePresentationRefreshPending = true;
                return;
            }

            comparePresentationRefreshPending = false;
            // The first pass runs at Loaded priority, after pending layout; the nested ContextIdle
            // pass repeats the refresh once the dispatcher is idle, catching sizes that settled
            // only after the first pass.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!CanRefreshComparePresentation(refreshVersion))
                {
                    return;
                }

                RefreshComparePresentationCore();

                // Before running, the second pass checks its version again, since a newer schedule
                // or DisableCompareMode may have happened between the two passes.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    if (CanRefreshComparePresentation(refreshVersion))
                    {
                        RefreshComparePresentationCore();
                    }
                }));
            }));
        }

        /// <summary>
        /// A queued pass may run only if no newer schedule or disable has happened and the slider
        /// is still shown, loaded and visible.
        /// </summary>
        private bool CanRefreshComparePresentation(int refreshVersion)
        {
            // CompareExchange with 0 for both value and comparand never changes the field; it is
            // used only as an atomic read of the current version.
            return refreshVersion == Interlocked.CompareExchange(ref comparePresentationRefreshVersion, 0, 0)
                && isCompareMode
                && IsLoaded
                && IsVisible
                && CS_PreviewCompare != null
                && CS_PreviewCompare.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Forces a full template, measure, arrange and render cycle on the slider and its track,
        /// then nudges the value so the thumb position is recomputed.
        /// </summary>
        private void RefreshComparePresentationCore()
        {
            SyncCompareImageSources();

            Img_CompareBefore?.InvalidateVisual();
            Img_CompareAfter?.InvalidateVisual();

            // ApplyTemplate makes sure PART_Track exists before the lookup below; without it
            // FindName can return nothing on a slider that was collapsed until now.
            CS_PreviewCompare.ApplyTemplate();
            CS_PreviewCompare.InvalidateMeasure();
            CS_PreviewCompare.InvalidateArrange();
            MainContent?.UpdateLayout();
            CS_PreviewCompare.UpdateLayout();
            CS_PreviewCompare.InvalidateVisual();

            // A missing track or a zero-sized slider or track means layout has not settled; the
            // pending flag is set and the nudge is skipped, because positions computed then would
            // be wrong.
            if (CS_PreviewCompare.Template?.FindName("PART_Track", CS_PreviewCompare) is FrameworkElement trackPanel)
            {
                if (CS_PreviewCompare.ActualWidth <= 0 ||
                    CS_PreviewCompare.ActualHeight <= 0 ||
                    trackPanel.ActualWidth <= 0 ||
                    trackPanel.ActualHeight <= 0)
                {
                    comparePresentationRefreshPending = true;
                    return;
                }

                trackPanel.InvalidateMeasure();
                trackPanel.InvalidateArrange();
                trackPanel.UpdateLayout();
                trackPanel.InvalidateVisual();
            }
            else
            {
                comparePresentationRefreshPending = true;
                return;
            }

            // The nudge applies only to a positive range; with Minimum equal to Maximum there is
            // no room to move and the value is left alone.
            double currentRangeValue = CS_PreviewCompare.Value;
            double rangeSpan = CS_PreviewCompare.Maximum - CS_PreviewCompare.Minimum;
            if (rangeSpan > 0)
            {
                // 微调后还原当前值，促使滑块重新排布
                double nudgeStep = Math.Max(rangeSpan / 1000.0, 0.001);
                // The step is one thousandth of the range with a floor of 0.001; for 0–100 and
                // value 50 it moves to 50.1 and back, and at the maximum 100 it goes down to 99.9
                // instead.
                double nudgedValue = currentRangeValue < CS_PreviewCompare.Maximum
                    ? Math.Min(CS_PreviewCompare.Maximum, currentRangeValue + nudgeStep)
                    : Math.Max(CS_PreviewCompare.Minimum, currentRangeValue - nudgeStep);

                // If clamping left the value unchanged, setting it again would raise no change, so
                // both writes are skipped.
                if (Math.Abs(nudgedValue - currentRangeValue) > double.Epsilon)
                {
                    CS_PreviewCompare.Value = nudgedValue;
                    CS_PreviewCompare.Value = currentRangeValue;
                }
            }

            // Reached only after the track was found with real sizes, so the refresh counts as
            // done.
            comparePresentationRefreshPending = false;
        }

        /// <summary>
        /// Does nothing for an empty path, a missing file or a source that does not cast to
        /// BitmapSource, so an existing "before" image is kept in those cases.
        /// </summary>
        public void SetCompareBeforeImageFromPath(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return;
            }

            // The "as" cast gives null for non-bitmap image sources, and those are ignored.
            BitmapSource source = ImageUtils.getImageSource(imagePath) as BitmapSource;
            if (source != null)
            {
                SetCompareBeforeImage(source);
            }
        }

        /// <summary>
        /// A null argument is ignored instead of clearing the current "before" image.
        /// </summary>
        public void SetCompareBeforeImage(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
            {
                return;
            }
            // Stores a frozen copy, so later changes to the caller's bitmap do not alter what the
            // compare view shows.
            CompareBeforeImage = CloneImageSource(bitmapSource);
        }

        /// <summary>
        /// Unlike the "before" setter, null is accepted here and clears the "after" image, which
        /// drops compare mode through DisableCompareMode.
        /// </summary>
        private void SetCompareAfterImage(ImageSource source)
        {
            CompareAfterImage = CloneImageSource(source);

            // Outside compare mode the image is only stored; it is shown the next time the mode is
            // toggled on.
            if (isCompareMode)
            {
                if (HasCompareImages())
                {
                    CS_PreviewCompare.Visibility = Visibility.Visible;
                    Img_CapImgPreview.Visibility = Visibility.Collapsed;
                    ScheduleComparePresentationRefresh();
                }
                else
                {
                    DisableCompareMode();
                }
            }
        }

        private bool HasCompareImages()
        {
            return CompareBeforeImage != null && CompareAfterImage != null;
        }

        /// <summary>
        /// Returns a frozen copy where possible; frozen WPF freezables can be read from any thread
        /// and cannot be changed afterwards.
        /// </summary>
        private ImageSource CloneImageSource(ImageSource source)
        {
            if (source == null)
            {
                return null;
            }

            // Bitmaps are cloned with Clone and frozen when the clone allows it, for example when
            // it has no unfrozen dependencies.
            if (source is BitmapSource bitmapSource)
            {
                var clonedBitmap = bitmapSource.Clone();
                if (clonedBitmap.CanFreeze)
                {
                    clonedBitmap.Freeze();
                }
                return clonedBitmap;
            }

            // Other freezable image sources, such as drawing images, are copied with their current
            // animated values and frozen the same way.
            if (source is Freezable freezable)
            {
                var clonedFreezable = freezable.CloneCurrentValue();
                if (clonedFreezable.CanFreeze)
                {
                    clonedFreezable.Freeze();
                }
                return clonedFreezable as ImageSource;
            }

            // An image source that is not freezable cannot be copied here, so the caller shares
            // the original instance.
            return source;
        }

        /// <summary>
        /// Marking the click as handled keeps parent elements from reacting to the same click that
        /// opens the run-mode menu.
        /// </summary>
        private void Img_ToggleRunModeMenu_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true; // 阻止事件冒泡
            toggleRunModeMenu();
        }

        private void Img_CapImgPreview_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Resets the arrow icon to its closed state as soon as the template list collapses.
        /// </summary>
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            // 下拉框关闭后立即切换图标状态
            Img_PreConfigs_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// Rebuilds the template list from the .json files in the configured folder and selects the
        /// "don't use" entry at index 0.
        /// </summary>
        public void updatePreConfigs()
        {
            string fileDir = "";

            // Only the "SDWebUI" model type has a template folder; for others fileDir stays empty
            // and the list holds just the placeholder entry.
            if (curGenModel.Equals("SDWebUI"))
            {
                fileDir = Config.get().SDWebUICustomConfigPath;
            }

            var files = FileUtils.ScanFiles(fileDir, ".json");

            // Clearing first keeps entries from piling up when the list is rebuilt after a
            // template was added or deleted.
            PreConfigItems.Clear();
            PreConfigData choosedConfig = new PreConfigData();
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            choosedConfig.title = isEnglish ? "Don't use saved template" : "不使用保存模板";
            // Placeholder entry with no real file; the selection handler recognises it by index 0,
            // not by this path value.
            choosedConfig.path = "NOT_USE";
            PreConfigItems.Add(choosedConfig);

            foreach (string file in files)
            {
                choosedConfig = new PreConfigData();
                choosedConfig.title = Path.GetFileName(file);
                choosedConfig.path = file;
                PreConfigItems.Add(choosedConfig);
            }

            // Setting index 0 raises SelectionChanged, which resets the main panel's current
            // config to an empty dictionary.
            this.CB_PreConfigs.SelectedIndex = 0;
        }

        /// <summary>
        /// Index 0 clears the active template; any other index loads that file into the parameter
        /// panel.
        /// </summary>
        private void CB_PreConfigs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            var item = cb.SelectedItem as PreConfigData;
            if (item != null)
            {
                preConfigFile = item.path;

                preConfigIndex = CB_PreConfigs.SelectedIndex;

                // The path and index are stored before the checks below, so they track the
                // selection even when loading is skipped.
                if (preConfigIndex > 0)
                {
                    // Entries of type "action" titled "API-SD3" are not loaded as parameter
                    // templates.
                    if (item.type.Equals("action") && item.title.Equals("API-SD3"))
                    {
                        return;
                    }
                    // When the connect panel must be opened first, loading is skipped and the
                    // template is not applied.
                    if (isNeedOpenConnectPanel())
                    {
                        return;
                    }

                    loadComponent("WR_MainPanel");
                    mainWindow.openParamPanel(true);
                    updateParamPanel(preConfigFile);
                }
                else
                {
                    // Replaces the config with an empty nested dictionary so no earlier template
                    // values stay applied.
                    this.C_WR_MainPanel.curConfigdata = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                }

            }
        }

        /// <summary>
        /// Needs a connected backend; when update_params rejects the file, the file is deleted and
        /// the list rebuilt.
        /// </summary>
        private void updateParamPanel(string configFile)
        {
            if (this.mainWindow.sdWebUIServer == null || this.mainWindow.sdWebUIServer.isConnected == false)
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please connect backend first" : "请先连接后台", this);
                return;
            }

            if (curGenModel.Equals("SDWebUI"))
            {
                if (C_WR_MainPanel != null)
                {
                    // A false result means the template could not be applied.
                    var state = this.C_WR_MainPanel.update_params(configFile);
                    if (state == false)
                    {
                        // Deleting the file and calling updatePreConfigs drops it from the list;
                        // that call also resets the selection to index 0.
                        FileUtils.delFile(configFile);
                        this.updatePreConfigs();
                        MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Invalid template detected, auto-removed, please retry" : "检测到无效模板，已自动移除，请重试", this);
                    }

                }
            }
        }

        /// <summary>
        /// Switches between a standalone preview window showing the current preview image and the
        /// normal main window.
        /// </summary>
        private void handlePreviewDBClickEvent(bool isOnlyPreview)
        {
            this.isOnlyPreview = isOnlyPreview;
            if (isOnlyPreview == true)
            {
                this.previewSingleWindow = new PreviewSingleWindow();
                this.previewSingleWindow.setMainWindow(this.mainWindow);
                this.previewSingleWindow.SetPreviewImage(this.Img_CapImgPreview);
                this.previewSingleWindow.Show();
                // The main window is hidden while the standalone preview is open, and the
                // parameter panel is closed along with it.
                this.mainWindow.Hide();
                isColWindowOpen = false;
                this.mainWindow.openParamPanel(isColWindowOpen);
            }
            else
            {
                // Closes the window created in the true branch, so this branch expects an earlier
                // call with true.
                this.previewSingleWindow.Close();
                this.mainWindow.Show();
            }
        }

        /// <summary>
        /// Escape leaves full screen first, and only when not in full screen does it toggle the
        /// standalone preview.
        /// </summary>
        public void triggerKeyDown(KeyEventArgs key)
        {
            if (key.Key == Key.Escape)
            {
                if (this.mainWindow.isEnterFullScreen == true)
                {
                    this.exitFullScreen();
                }
                else
                {
                    // Passing the negation of the current state makes Escape open the preview when
                    // closed and close it when open.
                    handlePreviewDBClickEvent(!this.isOnlyPreview);
                }
            }
        }

        public void updateCloudGenBtnTips(string tips)
        {
            this.TBL_CloudDoGen.Text = tips;
        }

        /// <summary>
        /// 生成按钮文本，统一格式
        /// </summary>
        /// <param name="points">积分数，0表示无积分</param>
        /// <returns></returns>
        public static string GetGenerateButtonText(int points = 0)
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            // Zero or negative points produce plain "Generate" text with no cost suffix; 5 gives
            // "Generate - 5 pts" in English.
            if (points > 0)
            {
                return isEnglish ? $"Generate - {points} pts" : $"点我生图-{points}积分";
            }
            return isEnglish ? "Generate" : "点我生图";
        }

        /// <summary>
        /// 生成按钮文本（支持double积分值，自动取整显示）
        /// </summary>
        public static string GetGenerateButtonText(double points)
        {
            // The cast truncates toward zero, so 2.9 shows as 2 points and 0.5 shows as no cost.
            return GetGenerateButtonText((int)points);
        }

        /// <summary>
        /// 生成按钮文本（支持字符串积分值）
        /// </summary>
        public static string GetGenerateButtonText(string points)
        {
            // Text that is not an integer, such as "abc" or "2.5", falls back to the no-cost
            // label.
            if (int.TryParse(points, out int p))
            {
                return GetGenerateButtonText(p);
            }
            return GetGenerateButtonText(0);
        }

        #region 工具集

        /// <summary>
        /// Sets the generate button label to the cost of the selected model type and, for
        /// text-to-image types, shows the cloud-generate panel.
        /// </summary>
        private void updateText2ImageBtnTips()
        {
            // The text block may not exist yet, for example during initialisation, so nothing is
            // updated.
            if (TBL_CloudDoGen == null) return;

            // Costs per type: "banana" uses APICost.NanoBananaV1API, "zimage" 1, ModelTypeWan 2,
            // "bananapro" 18; "toolset" and any other type show no cost.
            if (selectedModelType.Equals("banana"))
            {
                updateCloudGenBtnTips(GetGenerateButtonText(APICost.NanoBananaV1API));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals("zimage"))
            {
                updateCloudGenBtnTips(GetGenerateButtonText(1));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals(ModelTypeWan))
            {
                updateCloudGenBtnTips(GetGenerateButtonText(2));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals("bananapro"))
            {
                updateCloudGenBtnTips(GetGenerateButtonText(18));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals("toolset"))
            {
                updateCloudGenBtnTips(GetGenerateButtonText());
            }
            else
            {
                updateCloudGenBtnTips(GetGenerateButtonText(0));
            }
        }

        /// <summary>
        /// For the four text-to-image model types, the cloud generation grid is shown and the
        /// render selector is hidden; other types leave both as they are.
        /// </summary>
        private void ApplyText2ImageLayoutIfNeeded()
        {
            if (G_GenCloudImg == null || G_ShowAICloudRender_Selector == null) return;
            // Checks the same four types as the branches of updateText2ImageBtnTips, so the layout
            // is switched only for models that generate from a prompt.
            if (selectedModelType.Equals("banana") || selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan) || selectedModelType.Equals("bananapro"))
            {
                G_GenCloudImg.Visibility = Visibility.Visible;
                G_ShowAICloudRender_Selector.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Validates the prompt, marks the run as generating and submits to the API for the
        /// selected model; every response is handled on the UI thread and ignored once a newer run
        /// has started.
        /// </summary>
        private void SubmitText2ImageTask()
        {
            if (text2ImageAPI == null)
            {
                text2ImageAPI = new Text2ImageAPI();
            }
            // Each call gets a new run version before any validation, so even a submission
            // rejected below makes callbacks from earlier runs stale.
            int submitRunVersion = Interlocked.Increment(ref text2ImageRunVersion);

            string posPrompt = TB_PosText?.Text ?? "";
            string negPrompt = TB_NegText?.Text ?? "";

            if (TB_PosText == null)
            {
                MessageBoxUtils.Error(
                    LanguageManager.CurrentLanguage == "en-US"
                        ? "Prompt input not initialized, please retry later"
                        : "提示词输入框未初始化，请稍后重试");
                return;
            }

            // For "zimage" and ModelTypeWan an empty prompt, or one still equal to the placeholder
            // defaultPosPrompt, is replaced by DefaultZImagePrompt; the replacement is also
            // written to the text box so the user sees what was sent.
            if (selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan))
            {
                // Z-Image/WAN：允许空提示词，使用默认
                if (string.IsNullOrWhiteSpace(posPrompt) ||
                    posPrompt.Equals(defaultPosPrompt))
                {
                    posPrompt = DefaultZImagePrompt;
                    TB_PosText.Text = posPrompt;
                }
            }
            else
            {
                // Banana Pro/V1：必须提供提示词
                if (string.IsNullOrWhiteSpace(posPrompt) ||
                    posPrompt.Equals(defaultPosPrompt))
                {
                    MessageBoxUtils.Error(
                        LanguageManager.CurrentLanguage == "en-US"
                            ? "Please enter positive prompt first"
                            : "请先填写正向提示词");
                    return;
                }
            }

            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            // Each branch sets the button to a busy label and starts the progress timer before
            // calling the API, then reverts both if the call throws synchronously.
            if (selectedModelType.Equals("banana"))
            {
                // ==================== Nano Banana 1.0 ====================
                update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                var map2 = new Dictionary<int, object> { { 1, 1 } };
                startProgressTimer(map2);

                try
                {
                    text2ImageAPI.Banana1Text2Image(
                        posPrompt,
                        negPrompt,
                        (resp) =>
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                // A response from an older run is dropped, so a slow reply cannot
                                // overwrite the result or button state of a newer one.
                                if (submitRunVersion != Volatile.Read(ref text2ImageRunVersion))
                                {
                                    return;
                                }

                                // The button is reset before the error check, so it leaves the
                                // busy state on both success and failure.
                                update_Btn_Run_Status(false, GetGenerateButtonText(APICost.NanoBananaV1API));

                                string err;
                                // On error the simulated progress is stopped and the error text is
                                // shown; the output handler is not called.
                                if (IsRespErrorSafe(resp, out err))
                                {
                                    stopSimGening();
                                    MessageBoxUtils.Error(
                                        LanguageManager.CurrentLanguage == "en-US"
                                            ? "banana1.0 submit failed: " + err
                                            : "banana1.0 提交失败：" + err);
                                    return;
                                }

                                // The run version is passed on so output handling can also drop
                                // the result if a newer run started in the meantime.
                                TryHandleText2ImageOutput(resp, submitRunVersion, "Nano Banana 1.0");
                            });
                        }
                    );
                }
                catch (Exception ex)
                {
                    // Handles exceptions thrown while submitting; errors reported later through
                    // the callback go through the check above.
                    stopSimGening();
                    update_Btn_Run_Status(false, GetGenerateButtonText(APICost.NanoBananaV1API));
                    MessageBoxUtils.Error(
                        LanguageManager.CurrentLanguage == "en-US"
                            ? "Submit failed: " + ex.Message
                            : "提交失败: " + ex.Message);
                }
            }
            else if (selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan))
            {
                // ==================== Z-Image/WAN ====================
                update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                var map3 = new Dictionary<int, object> { { 1, 1 } };
                startProgressTimer(map3);

                try
                {
                    // ModelTypeWan and "zimage" share validation and error handling but call
                    // different API methods; both pass the aspect ratio chosen for text prompts.
                    if (selectedModelType.Equals(ModelTypeWan))
                    {
                        string selectedRatio = GetTextPromptAspectRatio();
                        text2ImageAPI.WanImage(posPrompt, 1024, 1024, 1, selectedRatio,
                            (resp) =>
                            {
                                SysUtils.RunOnMain(() =>
                                {
                                    if (submitRunVersion != Volatile.Read(ref text2ImageRunVersion))
                                    {
                                        return;
                                    }

                                    update_Btn_Run_Status(false, GetGenerateButtonText(2));

                                    string err;
                                    if (IsRespErrorSafe(resp, out err))
                                    {
                                        stopSimGening();
                                        MessageBoxUtils.Error(
                                            LanguageManager.CurrentLanguage == "en-US"
                                                ? "Wan-image submit failed: " + err
                                                : "Wan-image 提交失败：" + err);
                                        return;
                                    }

                                    TryHandleText2ImageOutput(resp, submitRunVersion, "Wan-image");
                                });
                            }
                        );
                    }
                    else
                    {
                        string selectedRatio = GetTextPromptAspectRatio();
                        text2ImageAPI.ZImageTurbo(posPrompt, negPrompt, 1024, 1024, 1, selectedRatio,
                            (resp) =>
                            {
                                SysUtils.RunOnMain(() =>
                                {
                                    if (submitRunVersion != Volatile.Read(ref text2ImageRunVersion))
                                    {
                                        return;
                                    }

                                    // The "zimage" branch resets the label with cost 0, so after a
                                    // response the button shows no cost.
                                    update_Btn_Run_Status(false, GetGenerateButtonText(0));

                                    string err;
                                    if (IsRespErrorSafe(resp, out err))
                                    {
                                        stopSimGening();
                                        MessageBoxUtils.Error(
                                            LanguageManager.CurrentLanguage == "en-US"
                                                ? "z-image submit failed: " + err
                                                : "z-image 提交失败：" + err);
                                        return;
                                    }

                                    TryHandleText2ImageOutput(resp, submitRunVersion, "Z-image-turbo");
                                });
                            }
                        );
                    }
                }
                catch (Exception ex)
                {
                    stopSimGening();
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error(
                        LanguageManager.CurrentLanguage == "en-US"
                            ? "Submit failed: " + ex.Message
                            : "提交失败: " + ex.Message);
                }
            }
            else if (selectedModelType.Equals("bananapro"))
            {
                // ==================== Banana Pro：异步任务模式 ====================
                update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                var map4 = new Dictionary<int, object> { { 1, 1 } };
                startProgressTimer(map4);

                try
                {
                    string selectedRatio = GetTextPromptAspectRatio();
                    text2ImageAPI.BananaProText2Image(
                        posPrompt,
                        "2K",
                        selectedRatio,
                        (resp) =>
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                if (submitRunVersion != Volatile.Read(ref text2ImageRunVersion))
                                {
                                    return;
                                }

                                // Unlike the other branches, the button is reset only on failure
                                // here, because success means the task is queued and the busy
                                // state lasts through polling.
                                string err;
                                if (IsRespErrorSafe(resp, out err))
                                {
                                    stopSimGening();
                                    update_Btn_Run_Status(false, GetGenerateButtonText(18));
                                    MessageBoxUtils.Error(
                                        LanguageManager.CurrentLanguage == "en-US"
                                            ? "Banana Pro submit failed: " + err
                                            : "Banana Pro 提交失败：" + err);
                                    return;
                                }

                                Trace.WriteLine("BananaPro 提交成功，响应: " + resp.RawData);

                                // The task id is read from msg.id, falling back to msg.request_id
                                // when the first is empty.
                                string taskId = resp.GetString("msg.id");
                                if (string.IsNullOrEmpty(taskId))
                                {
                                    taskId = resp.GetString("msg.request_id");
                                }

                                Trace.WriteLine("BananaPro taskId: " + taskId);

                                // Polling starts only with a task id; without one the run ends as
                                // a failure, even though the submit call itself succeeded.
                                if (!string.IsNullOrEmpty(taskId))
                                {
                                    StartBananaProQueryLoop(taskId, submitRunVersion);
                                }
                                else
                                {
                                    stopSimGening();
                                    update_Btn_Run_Status(false, GetGenerateButtonText(18));
                                    MessageBoxUtils.Error(
                                        LanguageManager.CurrentLanguage == "en-US"
                                            ? "Task submit failed: no task ID received"
                                            : "任务提交失败：未获取到任务ID");
                                }
                            });
                        }
                    );
                }
                catch (Exception ex)
                {
                    stopSimGening();
                    update_Btn_Run_Status(false, GetGenerateButtonText(18));
                    MessageBoxUtils.Error(
                        LanguageManager.CurrentLanguage == "en-US"
                            ? "Submit failed: " + ex.Message
                            : "提交失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 启动 Banana Pro 查询轮询循环
        /// </summary>
        private void StartBananaProQueryLoop(string taskId, int runVersion)
        {
            // Resets counter, task id, completion flag and run version for the new task; a timer
            // already running for an older task is stopped and restarted, so only one poll loop is
            // active.
            bananaProQueryCount = 0;
            bananaProCurrentTaskId = taskId;
            bananaProQueryCompleted = false;
            bananaProRunVersion = runVersion;

            Trace.WriteLine("BananaPro 开始轮询: taskId=" + taskId);

            // The timer is created and subscribed only once, so repeated submissions do not attach
            // the Tick handler more than once.
            if (bananaProQueryTimer == null)
            {
                bananaProQueryTimer = new DispatcherTimer();
                bananaProQueryTimer.Interval = TimeSpan.FromMilliseconds(2000);
                bananaProQueryTimer.Tick += BananaProQueryTimer_Tick;
            }
            else if (bananaProQueryTimer.IsEnabled)
            {
                bananaProQueryTimer.Stop();
            }

            // Start makes the first tick one interval later, so the first status query goes out
            // about 2 seconds after submission.
            bananaProQueryTimer.Start();
        }

        /// <summary>
        /// Banana Pro 定时器触发
        /// </summary>
        private void BananaProQueryTimer_Tick(object sender, EventArgs e)
        {
            // Each tick runs one status query; responses arrive through the API callback rather
            // than in the tick.
            BananaProExecuteQuery();
        }

        /// <summary>
        /// 执行 Banana Pro 任务查询
        /// </summary>
        private void BananaProExecuteQuery()
        {
            // A newer submission has taken over, so this loop stops quietly without touching the
            // newer run's button or progress.
            if (bananaProRunVersion != Volatile.Read(ref text2ImageRunVersion))
            {
                bananaProQueryCompleted = true;
                StopBananaProQuery();
                return;
            }

            // A response may have marked the task finished after this tick was queued, so the
            // timer is stopped here as well.
            if (bananaProQueryCompleted)
            {
                StopBananaProQuery();
                return;
            }

            // Counted before the limit check: query 120 is the last one sent, and the 121st tick,
            // about 242 seconds after start, ends the run with a timeout message.
            bananaProQueryCount += 1;

            Trace.WriteLine($"BananaPro Query #{bananaProQueryCount}: taskId={bananaProCurrentTaskId}");

            // 超时保护
            if (bananaProQueryCount > 120)
            {
                bananaProQueryCompleted = true;
                StopBananaProQuery();
                stopSimGening();
                update_Btn_Run_Status(false, GetGenerateButtonText(18));
                MessageBoxUtils.Error(
                    LanguageManager.CurrentLanguage == "en-US"
                        ? "Task query timeout, please retry later"
                        : "任务查询超时，请稍后重试");
                return;
            }

            // Without a task id there is nothing to query, so the run is ended without a message.
            if (string.IsNullOrEmpty(bananaProCurrentTaskId))
            {
                bananaProQueryCompleted = true;
                StopBananaProQuery();
                stopSimGening();
                update_Btn_Run_Status(false, GetGenerateButtonText(18));
                return;
            }

            // 执行查询
            text2ImageAPI.QueryBananaPro(bananaProCurrentTaskId,
                (resp) =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        // Queries overlap if a reply takes longer than the 2-second interval, so
                        // late replies after completion, or from a replaced run, are dropped.
                        if (bananaProQueryCompleted || bananaProRunVersion != Volatile.Read(ref text2ImageRunVersion))
                        {
                            return;
                        }

                        // Network errors are only logged and polling continues, so a temporary
                        // failure uses up one of the 120 attempts instead of ending the run.
                        if (resp.IsError())
                        {
                            Trace.WriteLine("BananaPro Query 网络错误: " + resp.GetErrorInfo());
                            return;
                        }

                        Trace.WriteLine("BananaPro Query 响应: " + resp.RawData);

                        // Success statuses are "succeeded" or "COMPLETED"; failure statuses are
                        // "failed", "FAILED" or "canceled"; any other status, including empty,
                        // keeps polling.
                        string status = resp.GetString("msg.status");
                        Trace.WriteLine("BananaPro Query 状态: " + status);

                        // 任务完成
                        if (status == "succeeded" || status == "COMPLETED")
                        {
                            // The completion flag is set before stopping the timer, so replies to
                            // overlapping queries are dropped by the check above.
                            bananaProQueryCompleted = true;
                            StopBananaProQuery();
                            update_Btn_Run_Status(false, GetGenerateButtonText(18));

                            // Simulated progress is not stopped here when a URL is found; the
                            // download step takes over the run.
                            string outputUrl = ExtractBananaProOutput(resp);
                            if (!string.IsNullOrEmpty(outputUrl))
                            {
                                // Passes the loop's run version so the download can also drop its
                                // result if a newer run has started.
                                DownloadAndShowBananaProImage(outputUrl, bananaProRunVersion);
                            }
                            else
                            {
                                stopSimGening();
                                MessageBoxUtils.Error(
                                    LanguageManager.CurrentLanguage == "en-US"
                                        ? "Generation complete, but image URL not received"
                                        : "生成完成，但未获取到图片URL");
                            }
                        }
                        // 任务失败
                        else if (status == "failed" || status == "FAILED" || status == "canceled")
                        {
                            bananaProQueryCompleted = true;
                            StopBananaProQuery();
                            stopSimGening();
                            update_Btn_Run_Status(false, GetGenerateButtonText(18));

                            // Uses msg.error as the message and falls back to a localised "unknown
                            // error" when it is empty.
                            string errorMsg = resp.GetString("msg.error");
                            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                            string fallback = isEnglish ? "Unknown error" : "未知错误";
                            MessageBoxUtils.Error(
                                isEnglish
                                    ? "Image generation failed: " + (string.IsNullOrEmpty(errorMsg) ? fallback : errorMsg)
                                    : "图片生成失败: " + (string.IsNullOrEmpty(errorMsg) ? fallback : errorMsg));
                        }
                        // 任务进行中，继续轮询
                    });
                }
            );
        }

        /// <summary>
        /// 停止 Banana Pro 查询
        /// </summary>
        private void StopBananaProQuery()
        {
            // Only a running timer is stopped; the timer object is kept for reuse by the next
            // StartBananaProQueryLoop.
            if (bananaProQueryTimer != null && bananaProQueryTimer.IsEnabled)
            {
                bananaProQueryTimer.Stop();
            }
            // Clearing the task id means a tick that is already queued will end at the empty-id
            // check instead of sending another query.
            bananaProCurrentTaskId = null;
        }

        /// <summary>
        /// 从 Banana Pro 响应中提取图片输出 URL
        /// 支持多种响应格式
        /// </summary>
        private string ExtractBananaProOutput(ResponseData resp)
        {
            // 尝试从多种可能的路径获取图片URL
            // 1. 直接路径: msg.output
            string v = resp.GetString("msg.output");
            // Paths are tried in a fixed order: msg.output, msg.fal_output, msg.output_img_url,
            // msg.all_images[0], msg.oss_url; the first non-empty one wins.
            if (!string.IsNullOrEmpty(v))
            {
                Trace.WriteLine("BananaPro: 从 msg.output 获取到图片: " + v);
                return v;
            }

            // 2. fal_output 路径
            v = resp.GetString("msg.fal_output");
            if (!string.IsNullOrEmpty(v))
            {
                Trace.WriteLine("BananaPro: 从 msg.fal_output 获取到图片: " + v);
                return v;
            }

            // 3. output_img_url 路径
            v = resp.GetString("msg.output_img_url");
            if (!string.IsNullOrEmpty(v))
            {
                Trace.WriteLine("BananaPro: 从 msg.output_img_url 获取到图片: " + v);
                return v;
            }

            // 4. 数组格式: msg.all_images[0]
            if (resp.IsPathExists("msg.all_images"))
            {
                // Only the first array element is used; an empty or missing array falls through to
                // the msg.oss_url check.
                Newtonsoft.Json.Linq.JArray allImages = resp.GetArray("msg.all_images");
                if (allImages != null && allImages.Count > 0)
                {
                    // ToString on a string token gives its plain text; an object element would
                    // give its JSON text instead.
                    v = allImages[0].ToString();
                    Trace.WriteLine("BananaPro: 从 msg.all_images 获取到图片: " + v);
                    return v;
                }
            }

            // 5. oss_url 路径
            v = resp.GetString("msg.oss_url");
            if (!string.IsNullOrEmpty(v))
            {
                Trace.WriteLine("BananaPro: 从 msg.oss_url 获取到图片: " + v);
                return v;
            }

            // An empty return tells the caller that no URL was found, and it reports the run as
            // finished without an image.
            Trace.WriteLine("BananaPro: 未能提取到图片URL，响应: " + resp.RawData);
            return "";
        }
        #endregion
    }
}
