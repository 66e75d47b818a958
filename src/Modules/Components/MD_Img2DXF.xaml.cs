/*
 * A WPF control that takes one input image and converts it to a DXF file. The image can come from
 * a picker, a paste, a drag-drop or a host-supplied list. Conversion uses either outline tracing
 * through PotraceUtils or single-line centerlines through OpenCvCenterlineUtils. Every input path
 * writes both selected_upfile and the static MoreDetail.from_selected_upfile, then calls
 * showUploadPreview, which also invalidates any running conversion. doGen reads its settings on
 * the UI thread, converts on a background task and posts status back through SysUtils.RunOnMain. A
 * shared run-id counter lets a cancelled or replaced run finish silently without touching the UI.
 * doInit must supply the host before doGen, OpenOutputFolder or SaveDxfAs run, because those use
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Utils;
using System.ComponentModel;
using System.Collections.Generic;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Img2DXF.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Img2DXF : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Host control set by doInit; it drives the run button state and owns the DXF preview that
        /// shows results.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Path of the current input image; an empty string means no input.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Set only when a run finishes while still current; OpenOutputFolder and SaveDxfAs act
        /// only when it names an existing file.
        /// </summary>
        private string outputDxfPath = "";
        /// <summary>
        /// Blocks re-entry into doGen; showUploadPreview and CancelGen also clear it so a new run
        /// can start while an abandoned task is still working.
        /// </summary>
        private bool isConverting = false;
        private bool isFirstInit = true;

        // Line mode & params
        private bool useCenterline = false;
        /// <summary>
        /// Generation counter, incremented on every input change, cancel and run start. A run
        /// captures its value, and each UI callback compares against it, so only the newest run may
        /// update the screen.
        /// </summary>
        private int currentRunId = 0;

        public MD_Img2DXF()
        {
            InitializeComponent();
            // Bindings in the XAML without an explicit source resolve against this control's own
            // properties.
            DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // Every call picks up an image already chosen elsewhere, through the static field.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview();
            }

            // Only the first call syncs useCenterline with the radio button; after that,
            // LineMode_Checked keeps it current.
            if (isFirstInit == false)
                return;
            isFirstInit = false;

            // 根据界面当前状态设置线条模式
            useCenterline = RB_SingleLine?.IsChecked == true;
        }

        public void handleUploadPreview(string img_file)
        {
        }

        /// <summary>
        /// Takes the first existing image from the given paths as input,
        /// or clears the input when none exists.
        /// </summary>
        public void SetSkillInputImages(IList<string> imagePaths)
        {
            // Takes the first non-empty path that exists: for ["", "gone.png", "a.png"], where
            // gone.png is missing, the result is "a.png". A null list or no existing path clears
            // the input.
            string imagePath = "";
            if (imagePaths != null)
            {
                foreach (string path in imagePaths)
                {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        imagePath = path;
                        break;
                    }
                }
            }

            if (string.IsNullOrEmpty(imagePath))
            {
                ClearSkillInputImage();
                return;
            }

            selected_upfile = imagePath;
            MoreDetail.from_selected_upfile = selected_upfile;
            showUploadPreview();
        }

        public void ClearSkillInputImage()
        {
            // showUploadPreview(false) also blanks selected_upfile and bumps the run id, so an
            // in-flight conversion's updates are dropped.
            selected_upfile = "";
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }


        /**************************选择图片按钮***********************************/
        void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The callback changes the input only when the user confirms a file; cancelling leaves
            // the current image as it is.
            ImageInputSourcePicker.Show(sender as FrameworkElement, delegate (bool isSelected, string filename)
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview();
                }
            }, "*.png,*.jpg,*.bmp|*.png;*.jpg;*.jpeg;*.bmp");
        }


        void Btn_Paste_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // PasteImage can return null, so the path is checked for null and existence before
            // use.
            string imgPath = SysUtils.PasteImage();
            // Like the other input paths, a pasted image is written to the shared field.
            if (imgPath != null && File.Exists(imgPath))
            {
                selected_upfile = imgPath;
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the right-click handled stops further routing, and the click is forwarded to
            // the paste button so both buttons paste.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Paste_Image);
        }
        /**************************选择图片按钮***********************************/


        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops are accepted; other dragged data shows the no-drop effect.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                e.Effects = System.Windows.DragDropEffects.Copy;//如果拖入的是文件，则设置为可以拖入
            else
                e.Effects = System.Windows.DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Only the first of several dropped files is used; doGen checks that it exists
                // before converting.
                string[] filenames = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                selected_upfile = filenames[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ClearSkillInputImage();
            // Tells the host the input list is now empty so its own state matches this control.
            moreDetail?.NotifyHostedInputImagesChanged(new string[0]);
        }

        private void showUploadPreview(bool isShow = true)
        {
            // Changing or clearing the input bumps the run id, so a conversion still running for
            // the old image cannot overwrite the status or the result path.
            Interlocked.Increment(ref currentRunId);
            isConverting = false;
            if (!isShow)
            {
                Img_UploadPreview.Visibility = System.Windows.Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Visible;
                G_UploadButtons.Visibility = System.Windows.Visibility.Visible;
                Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Hidden;
                SP_Params.Visibility = System.Windows.Visibility.Hidden;
                Btn_OpenFolder.Visibility = System.Windows.Visibility.Hidden;
                TBL_Status.Text = "";

                selected_upfile = "";
                return;
            }

            Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Visible;
            // The image is loaded from the path each time; a new input replaces the previous
            // preview.
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = System.Windows.Visibility.Visible;
            TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Hidden;
            G_UploadButtons.Visibility = System.Windows.Visibility.Hidden;

            SP_Params.Visibility = System.Windows.Visibility.Visible;
            Btn_OpenFolder.Visibility = System.Windows.Visibility.Hidden;
            TBL_Status.Text = "";
        }

        public async void doGen()
        {
            // A repeat call while a current run is active is ignored.
            if (isConverting) return;
            // An empty path fails File.Exists, so no input gives the same error as a missing file.
            if (!File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.UCError(LanguageManager.GetString("Edit_PleaseSelectImage"), this);
                return;
            }

            // 工具可用性检查（区分单线中线 / 双线轮廓）
            if (!useCenterline && !PotraceUtils.IsToolsAvailable())
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.UCError(LanguageManager.GetString("Img2DXF_ToolsMissing"), this);
                return;
            }
            if (useCenterline && !OpenCvCenterlineUtils.IsAvailable())
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.UCError(LanguageManager.GetString("Img2DXF_OpenCvMissing"), this);
                return;
            }

            // Captures the new run id; the input path and mode are copied as well, so later UI
            // changes cannot alter this run.
            int submitRunId = Interlocked.Increment(ref currentRunId);
            string originalInput = selected_upfile;
            bool useCenterlineForRun = useCenterline;
            isConverting = true;
            moreDetail.Update_Btn_Run_Status(true);

            try
            {
                // Params
                int turdsize = (int)Slider_Turdsize.Value;
                int unit = (int)Slider_Unit.Value;
                double simplifyTolerance = Slider_Simplify.Value;

                // Output
                string outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outputs");
                FileUtils.CreateDirectory(outDir, false);

                // Picks a name that is not taken: photo.png gives photo.dxf, then photo_1.dxf,
                // photo_2.dxf and so on.
                string outName = Path.GetFileNameWithoutExtension(originalInput) + ".dxf";
                string outputDxf = Path.Combine(outDir, outName);
                int counter = 1;
                while (File.Exists(outputDxf))
                {
                    outputDxf = Path.Combine(outDir, $"{Path.GetFileNameWithoutExtension(originalInput)}_{counter}.dxf");
                    counter++;
                }

                // Posts the status through RunOnMain and applies it only if this run is still
                // current.
                SysUtils.RunOnMain(() =>
                {
                    if (IsCurrentRun(submitRunId))
                    {
                        TBL_Status.Text = LanguageManager.GetString("Img2DXF_Converting");
                        Btn_OpenFolder.Visibility = System.Windows.Visibility.Hidden;
                    }
                });

                int blockSize = (int)Slider_BlockSize.Value;
                // Forced odd: 10 becomes 11, while 11 stays 11.
                if (blockSize % 2 == 0) blockSize++;
                int dilateIterations = (int)Slider_Dilate.Value;

                // Progress messages from the converter come back through RunOnMain and are dropped
                // once the run is stale.
                string resultFile = await Task.Run(async () =>
                {
                    if (useCenterlineForRun)
                    {
                        return await OpenCvCenterlineUtils.ConvertToDxfCenterline(
                            originalInput, outputDxf,
                            Potrace.ColorType.BLACK,
                            simplifyTolerance, blockSize, dilateIterations,
                            (msg) => SysUtils.RunOnMain(() =>
                            {
                                if (IsCurrentRun(submitRunId))
                                    TBL_Status.Text = msg;
                            })
                        );
                    }
                    else
                    {
                        return await PotraceUtils.ConvertToDxf(
                            originalInput, outputDxf,
                            turdsize, 1.0, 0.2, unit, simplifyTolerance,
                            Potrace.ColorType.BLACK,
                            (msg) => SysUtils.RunOnMain(() =>
                            {
                                if (IsCurrentRun(submitRunId))
                                    TBL_Status.Text = msg;
                            })
                        );
                    }
                });

                // 完成
                SysUtils.RunOnMain(() =>
                {
                    if (!IsCurrentRun(submitRunId))
                        return;
                    outputDxfPath = resultFile;
                    TBL_Status.Text = "";
                    Btn_OpenFolder.Visibility = System.Windows.Visibility.Visible;
                    moreDetail.Update_Btn_Run_Status(false);

                    // The result is shown only if the host has a preview control.
                    if (moreDetail.C_MD_DxfPreview != null)
                    {
                        moreDetail.C_MD_DxfPreview.LoadDxf(resultFile);
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors are always logged, but the status text shows them only for the current
                // run.
                Trace.WriteLine("[MD_Img2DXF] Conversion error: " + ex.Message);
                SysUtils.RunOnMain(() =>
                {
                    if (IsCurrentRun(submitRunId))
                    {
                        TBL_Status.Text = $"{LanguageManager.GetString("Img2DXF_Failed")}: {ex.Message}";
                        moreDetail.Update_Btn_Run_Status(false);
                    }
                });
            }
            finally
            {
                // isConverting is cleared only when this is still the current run. A newer run may
                // have set the flag, and clearing it would allow a duplicate start.
                if (IsCurrentRun(submitRunId))
                    isConverting = false;
            }
        }

        public void CancelGen()
        {
            // Bumping the id orphans the running task: it keeps working, but none of its callbacks
            // update the UI and its result path is not kept.
            Interlocked.Increment(ref currentRunId);
            isConverting = false;
        }

        private bool IsCurrentRun(int submitRunId)
        {
            // Uses Volatile.Read so the check sees the latest value written by
            // Interlocked.Increment.
            return Volatile.Read(ref currentRunId) == submitRunId;
        }

        // ===== Line mode & params =====

        private void LineMode_Checked(object sender, RoutedEventArgs e)
        {
            useCenterline = RB_SingleLine?.IsChecked == true;

            // 切换参数面板显示
            if (SP_OutlineParams != null && SP_CenterlineParams != null)
            {
                SP_OutlineParams.Visibility = useCenterline ? Visibility.Collapsed : Visibility.Visible;
                SP_CenterlineParams.Visibility = useCenterline ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Btn_OpenFolder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenOutputFolder();
        }

        public void OpenOutputFolder()
        {
            if (!string.IsNullOrEmpty(outputDxfPath) && File.Exists(outputDxfPath))
            {
                try
                {
                    // Explorer's /select opens the output folder with the file highlighted; a
                    // failure to start it is only logged.
                    Process.Start("explorer.exe", "/select, \"" + outputDxfPath + "\"");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[MD_Img2DXF] OpenFolder error: " + ex.Message);
                }
            }
        }

        public void SaveDxfAs()
        {
            if (!string.IsNullOrEmpty(outputDxfPath) && File.Exists(outputDxfPath))
            {
                string suggestedName = Path.GetFileName(outputDxfPath);
                FileUtils.SaveFileSelect((isSelected, savePath) =>
                {
                    if (isSelected)
                    {
                        try
                        {
                            // Copies the generated file and overwrites the chosen target; a failed
                            // copy is only logged.
                            File.Copy(outputDxfPath, savePath, true);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("[MD_Img2DXF] Save error: " + ex.Message);
                        }
                    }
                }, "DXF Files (*.dxf)|*.dxf", suggestedName);
            }
            else
            {
                // The English text is shown only when the language is "en-US"; every other
                // language gets the Chinese text.
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Save failed. Please generate an image first." : "保存失败，请确认已生成", this);
            }
        }
    }
}
