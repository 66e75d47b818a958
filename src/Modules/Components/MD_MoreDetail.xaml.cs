/*
 * A WPF user control that shows image-enhancement output, either as a before/after comparison
 * slider or as one full result image, and runs a remote upscale job from submission to saved
 * result. The control binds to itself: SourceImage, TargetImage and several computed visibility
 * properties are driven by three flags (isSingleResultMode, isProcessing,
 * isSingleResultProcessing), and every mode change goes through NotifyResultModeChanged, which
 * raises the bindings and schedules a deferred layout refresh. doGen shows the input with a
 * progress bar, preprocesses the image, submits it to WinFalEditAPI and then polls every 3 seconds
 * until the job ends; it then downloads, saves and binds the result and records history. A shared
 * generation counter makes callbacks from a cancelled or superseded job return without touching
 * the UI. doInit must run first, because the buttons and the poll callbacks call into the stored
 * MoreDetail host.
 */
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_MoreDetail : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Also raised by name from NotifyResultModeChanged for the computed visibility properties,
        /// which have no setters and cannot raise it themselves.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts as an empty BitmapImage rather than null. The setter compares by reference, so
        /// assigning the instance already held raises nothing; RefreshResultPresentationCore forces
        /// the image bindings to re-read in that case.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage _sourceImage = new System.Windows.Media.Imaging.BitmapImage();
        public System.Windows.Media.Imaging.BitmapImage SourceImage
        {
            get { return _sourceImage; }
            set
            {
                if (_sourceImage != value)
                {
                    _sourceImage = value;
                    OnPropertyChanged("SourceImage");
                }
            }
        }

        private System.Windows.Media.Imaging.BitmapImage _targetImage = new System.Windows.Media.Imaging.BitmapImage();
        public System.Windows.Media.Imaging.BitmapImage TargetImage
        {
            get { return _targetImage; }
            set
            {
                if (_targetImage != value)
                {
                    _targetImage = value;
                    OnPropertyChanged("TargetImage");
                }
            }
        }

        /// <summary>
        /// Path of the generated result now on screen. An empty string means no result, and then
        /// IsCompareModeActive is false and ToggleCompareMode refuses. ClearGeneratedResultState
        /// empties it.
        /// </summary>
        public string targetImagePath { get; set; } = "";
        /// <summary>
        /// Remembers the last result path per host component. The regenerate button uses it as a
        /// last fallback, keyed by moreDetail.CurrentComponentTop. ClearGeneratedResultState
        /// empties it.
        /// </summary>
        private Dictionary<UserControl, string> targetImgMaps = new Dictionary<UserControl, string>();
        private AIDesktopTools.Server.WinFalEditAPI winFalEditAPI;
        private float dstImgDpiX = 96f;
        private float dstImgDpiY = 96f;
        private string img1;
        private string img2;

        /// <summary>
        /// p1 holds the last loaded input bitmap and p2 the last result bitmap. getGenImage returns
        /// p2, and the poll callback writes p2 straight from the download, before the file is
        /// saved.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage p1;
        private System.Windows.Media.Imaging.BitmapImage p2;
        /// <summary>
        /// Created once, on the first startProgressTimer call, and reused afterwards, so its Tick
        /// handler is attached only once.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer progressTimer;
        private int progress;
        private int progress_max = 100;
        private bool isFirstInit = true;
        /// <summary>
        /// Input path of the most recent doGen call. The poll callback reads it to set the
        /// comparison source and to copy the input into history.
        /// </summary>
        private string img_file = "";
        /// <summary>
        /// Incremented by each doGen and each CancelGen. A callback compares its captured id with
        /// this value and stops when they differ.
        /// </summary>
        private int upscaleGenerationVersion = 0;
        private bool isSingleResultMode = false;
        private bool isProcessing = false;
        private bool isSingleResultProcessing = false;
        /// <summary>
        /// Each ScheduleResultPresentationRefresh call increments this counter, so only the most
        /// recently scheduled refresh callback does any work.
        /// </summary>
        private int resultPresentationRefreshVersion = 0;
        /// <summary>
        /// Set when a refresh could not run because the control was hidden, unloaded or had zero
        /// size. IsVisibleChanged, SizeChanged and RefreshCompareSliderTrack read it to retry.
        /// </summary>
        private bool resultPresentationRefreshPendingOnLoad = false;

        /// <summary>
        /// The slider shows only in compare mode: neither processing nor single-result mode. For
        /// example, isProcessing=false and isSingleResultMode=true gives Collapsed.
        /// </summary>
        public Visibility CompareSliderVisibility
        {
            get
            {
                if (isProcessing || isSingleResultMode)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The exact complement of CompareSliderVisibility, so exactly one of the slider and the
        /// single image is visible at any time.
        /// </summary>
        public Visibility SingleResultVisibility
        {
            get
            {
                if (!isSingleResultMode && !isProcessing)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The processing overlay on the single image depends only on isProcessing.
        /// startProgressTimer, ShowInputImageWhileProcessing and stopProgress change that flag.
        /// </summary>
        public Visibility SingleResultOverlayVisibility
        {
            get
            {
                if (!isProcessing)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Always Bottom. It is still raised in NotifyResultModeChanged along with the other layout
        /// properties.
        /// </summary>
        public VerticalAlignment ProgressVerticalAlignment
        {
            get
            {
                return VerticalAlignment.Bottom;
            }
        }

        /// <summary>
        /// True only when no job is running, the view is not in single-result mode, a result path
        /// exists and both images are non-null. These are the same conditions under which
        /// ToggleCompareMode would switch away from compare view.
        /// </summary>
        public bool IsCompareModeActive
        {
            get
            {
                return !isSingleResultMode && !isProcessing && !isSingleResultProcessing && !string.IsNullOrEmpty(targetImagePath) && SourceImage != null && TargetImage != null;
            }
        }

        /// <summary>
        /// Sets DataContext to itself so the XAML bindings resolve against this control's
        /// properties. The IsVisibleChanged hook replays refreshes that were skipped while the
        /// control was hidden.
        /// </summary>
        public MD_MoreDetail()
        {
            InitializeComponent();
            this.DataContext = this;
            this.IsVisibleChanged += MD_MoreDetail_IsVisibleChanged;
        }

        /// <summary>
        /// Tries up to 3 decodes and sleeps 60 ms between failures, so the worst case blocks the
        /// calling thread for about 120 ms before returning null. Decoding happens on the caller's
        /// thread, before any marshalling to the UI thread.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage? LoadImageWithRetry(string imagePath)
        {
            const int maxAttempts = 3;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                var image = ImageUtils.getImageSource(imagePath);
                if (image != null)
                {
                    return image;
                }

                if (attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(60);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes a trace line and shows the localized error on the main thread, so it can be
        /// called from the background threads that poll callbacks run on.
        /// </summary>
        private static void ReportImageDecodeFailure(string imagePath)
        {
            System.Diagnostics.Trace.WriteLine("Unable to decode generated image after retry: " + imagePath);
            SysUtils.RunOnMain(() =>
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Skills_ResultImageLoadFailed"));
            });
        }

        /// <summary>
        /// The decode runs on the calling thread and only the state changes are marshalled to the
        /// main thread. On a decode failure it reports the error, returns false and leaves all
        /// state as it was. On success it switches to single-result mode and leaves SourceImage
        /// unchanged.
        /// </summary>
        public bool setTargetImage(string img_path, UserControl from)
        {
            var loadedTargetImage = LoadImageWithRetry(img_path);
            if (loadedTargetImage == null)
            {
                ReportImageDecodeFailure(img_path);
                return false;
            }

            SysUtils.RunOnMain(() =>
            {
                targetImagePath = img_path;
                if (from != null)
                {
                    targetImgMaps[from] = img_path;
                }
                // A static field on MoreDetail that is shared with the host and with
                // B_RegenToTop_MouseLeftButtonDown as a fallback for the result path.
                MoreDetail.from_result_file = img_path;
                p2 = loadedTargetImage;
                TargetImage = loadedTargetImage;
                isSingleResultMode = true;
                isProcessing = false;
                isSingleResultProcessing = false;
                NotifyResultModeChanged();
                moreDetail?.NotifyHostedResultImageChanged(img_path);
            });
            return true;
        }

        /// <summary>
        /// Clears any stored result first, so ToggleCompareMode refuses afterwards until a new
        /// result is set. When enabled with an existing input file, both sides show that input;
        /// when enabled without one, both become null. When disabled, the images stay as they are
        /// and isProcessing is left untouched.
        /// </summary>
        public void SetSingleResultMode(bool enabled, string? inputImagePath = null)
        {
            SysUtils.RunOnMain(() =>
            {
                isSingleResultMode = enabled;
                ClearGeneratedResultState();
                if (!enabled)
                {
                    isSingleResultProcessing = false;
                }

                if (enabled && !string.IsNullOrEmpty(inputImagePath) && System.IO.File.Exists(inputImagePath))
                {
                    // Loads once, without LoadImageWithRetry, so a decode failure sets both images
                    // to null.
                    var inputImage = ImageUtils.getImageSource(inputImagePath);
                    SourceImage = inputImage;
                    TargetImage = inputImage;
                }
                else if (enabled)
                {
                    SourceImage = null;
                    TargetImage = null;
                }

                NotifyResultModeChanged();
            });
        }

        /// <summary>
        /// The result image must decode, otherwise nothing changes and the method returns false.
        /// The input image is optional: if it is missing or fails to decode, SourceImage keeps its
        /// previous value and no error is shown. On success the view ends in single-result mode.
        /// </summary>
        public bool SetSingleResultImage(string inputImagePath, string resultImagePath, UserControl from)
        {
            var resultImage = LoadImageWithRetry(resultImagePath);
            if (resultImage == null)
            {
                ReportImageDecodeFailure(resultImagePath);
                return false;
            }

            System.Windows.Media.Imaging.BitmapImage inputImage = null;
            if (!string.IsNullOrEmpty(inputImagePath) && System.IO.File.Exists(inputImagePath))
            {
                inputImage = LoadImageWithRetry(inputImagePath);
            }

            SysUtils.RunOnMain(() =>
            {
                targetImagePath = resultImagePath;
                if (from != null)
                {
                    targetImgMaps[from] = resultImagePath;
                }
                MoreDetail.from_result_file = resultImagePath;
                if (inputImage != null)
                {
                    p1 = inputImage;
                    SourceImage = inputImage;
                }
                p2 = resultImage;
                TargetImage = resultImage;
                isSingleResultMode = true;
                isProcessing = false;
                isSingleResultProcessing = false;
                NotifyResultModeChanged();
                moreDetail?.NotifyHostedResultImageChanged(resultImagePath);
            });
            return true;
        }

        /// <summary>
        /// Switches between the slider and the single image without reloading anything. It returns
        /// false and changes nothing while a job runs, when no result path is stored, or when
        /// either image is null. Example: with a result shown in single mode, one call shows the
        /// slider and a second call goes back.
        /// </summary>
        public bool ToggleCompareMode()
        {
            if (isProcessing || isSingleResultProcessing || string.IsNullOrEmpty(targetImagePath))
            {
                return false;
            }

            if (SourceImage == null || TargetImage == null)
            {
                return false;
            }

            isSingleResultMode = !isSingleResultMode;
            isSingleResultProcessing = false;
            NotifyResultModeChanged();
            return true;
        }

        /// <summary>
        /// Because the five properties are computed, any change to the mode flags or images must be
        /// followed by this call, or the bindings keep showing the old layout. It also queues the
        /// visual refresh.
        /// </summary>
        private void NotifyResultModeChanged()
        {
            this.OnPropertyChanged("CompareSliderVisibility");
            this.OnPropertyChanged("SingleResultVisibility");
            this.OnPropertyChanged("SingleResultOverlayVisibility");
            this.OnPropertyChanged("ProgressVerticalAlignment");
            this.OnPropertyChanged("IsCompareModeActive");
            ScheduleResultPresentationRefresh();
        }

        /// <summary>
        /// Only the latest call does any work: for example, if calls made version 4 and then 5, the
        /// queued version-4 callback sees 4 != 5 and returns. While the control is unloaded or
        /// hidden, the refresh is recorded as pending and is replayed by IsVisibleChanged,
        /// SizeChanged or Loaded.
        /// </summary>
        private void ScheduleResultPresentationRefresh()
        {
            int refreshVersion = ++resultPresentationRefreshVersion;
            if (!this.IsLoaded || !this.IsVisible)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            resultPresentationRefreshPendingOnLoad = false;
            // Loaded priority runs after the dispatcher's layout work, so the first pass sees
            // measured sizes.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (refreshVersion != resultPresentationRefreshVersion)
                {
                    return;
                }

                if (!this.IsLoaded || !this.IsVisible)
                {
                    resultPresentationRefreshPendingOnLoad = true;
                    return;
                }

                RefreshResultPresentationCore();
                // A second pass at the lower ContextIdle priority runs after the first pass's
                // invalidations and any render have been processed. This lets the slider track be
                // re-checked once it has a real size.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (refreshVersion == resultPresentationRefreshVersion && this.IsLoaded && this.IsVisible)
                    {
                        RefreshResultPresentationCore();
                    }
                    else if (refreshVersion == resultPresentationRefreshVersion)
                    {
                        resultPresentationRefreshPendingOnLoad = true;
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Becoming hidden does nothing. Becoming visible reschedules a refresh if one was
        /// deferred, or if an image is shown whose layout may have been computed while hidden.
        /// </summary>
        private void MD_MoreDetail_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (!this.IsVisible)
            {
                return;
            }

            if (resultPresentationRefreshPendingOnLoad || TargetImage != null)
            {
                ScheduleResultPresentationRefresh();
            }
        }

        /// <summary>
        /// Zero-sized surfaces and an empty TargetImage are ignored. Otherwise a resize triggers a
        /// refresh only when one is pending or the comparison slider is visible.
        /// </summary>
        private void G_ResultSurface_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0 || TargetImage == null)
            {
                return;
            }

            if (resultPresentationRefreshPendingOnLoad || CS_ResultCompare?.IsVisible == true)
            {
                ScheduleResultPresentationRefresh();
            }
        }

        /// <summary>
        /// Re-applies the templates so the named parts exist, forces the three Image bindings to
        /// re-read their sources, and invalidates measure and arrange on the surfaces. It then runs
        /// one synchronous layout pass before fixing up the slider track, and finally invalidates
        /// the visuals so everything repaints at the new size.
        /// </summary>
        private void RefreshResultPresentationCore()
        {
            this.ApplyTemplate();
            Img_ResultSource?.GetBindingExpression(System.Windows.Controls.Image.SourceProperty)?.UpdateTarget();
            Img_ResultTarget?.GetBindingExpression(System.Windows.Controls.Image.SourceProperty)?.UpdateTarget();
            Img_SingleResult?.GetBindingExpression(System.Windows.Controls.Image.SourceProperty)?.UpdateTarget();

            CS_ResultCompare?.ApplyTemplate();

            G_ResultSurface?.InvalidateMeasure();
            G_ResultSurface?.InvalidateArrange();
            CS_ResultCompare?.InvalidateMeasure();
            CS_ResultCompare?.InvalidateArrange();
            G_SingleResult?.InvalidateMeasure();
            G_SingleResult?.InvalidateArrange();

            // The synchronous layout here means RefreshCompareSliderTrack reads ActualWidth and
            // ActualHeight values from this pass rather than stale ones.
            G_ResultSurface?.UpdateLayout();
            RefreshCompareSliderTrack();

            Img_ResultSource?.InvalidateVisual();
            Img_ResultTarget?.InvalidateVisual();
            Img_SingleResult?.InvalidateMeasure();
            Img_SingleResult?.InvalidateArrange();
            Img_SingleResult?.InvalidateVisual();
            CS_ResultCompare?.InvalidateVisual();
            G_SingleResult?.InvalidateVisual();
            G_ResultSurface?.InvalidateVisual();
        }

        /// <summary>
        /// Does nothing when the slider is absent or hidden. If the slider or its PART_Track has no
        /// size yet, it marks the refresh as pending and returns, so a later size or visibility
        /// event retries. Otherwise it lays out the track and briefly moves Value away and back so
        /// the slider re-positions itself. The pending flag is cleared only when this path
        /// completes.
        /// </summary>
        private void RefreshCompareSliderTrack()
        {
            if (CS_ResultCompare == null || !CS_ResultCompare.IsVisible)
            {
                return;
            }

            if (CS_ResultCompare.ActualWidth <= 0 || CS_ResultCompare.ActualHeight <= 0)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            // PART_Track comes from the slider's own template, which is why
            // RefreshResultPresentationCore calls ApplyTemplate on the slider first.
            var track = CS_ResultCompare.Template?.FindName("PART_Track", CS_ResultCompare) as System.Windows.FrameworkElement;
            if (track == null || track.ActualWidth <= 0 || track.ActualHeight <= 0)
            {
                resultPresentationRefreshPendingOnLoad = true;
                CS_ResultCompare.InvalidateMeasure();
                CS_ResultCompare.InvalidateArrange();
                return;
            }

            track.InvalidateMeasure();
            track.InvalidateArrange();
            track.UpdateLayout();
            track.InvalidateVisual();

            double currentValue = CS_ResultCompare.Value;
            double range = CS_ResultCompare.Maximum - CS_ResultCompare.Minimum;
            if (range > 0)
            {
                // Example: Minimum 0, Maximum 100 and Value 50 give step = max(0.1, 0.001) = 0.1,
                // so Value goes to 50.1 and back to 50. At Value 100 it goes down to 99.9 instead.
                double step = Math.Max(range / 1000, 0.001);
                double nudgedValue = currentValue < CS_ResultCompare.Maximum
                    ? Math.Min(CS_ResultCompare.Maximum, currentValue + step)
                    : Math.Max(CS_ResultCompare.Minimum, currentValue - step);

                // Skips the nudge when clamping left the value unchanged, so Value is only written
                // when it actually moves.
                if (Math.Abs(nudgedValue - currentValue) > double.Epsilon)
                {
                    CS_ResultCompare.Value = nudgedValue;
                    CS_ResultCompare.Value = currentValue;
                }
            }

            resultPresentationRefreshPendingOnLoad = false;
        }

        /// <summary>
        /// A public way for the host to request the deferred refresh, for example after moving this
        /// control between containers.
        /// </summary>
        public void RefreshResultPresentation()
        {
            ScheduleResultPresentationRefresh();
        }

        /// <summary>
        /// Like SetSingleResultImage, but it ends in compare mode, and a "before" file that exists
        /// but cannot be decoded aborts with an error and returns false. If no "before" path is
        /// given, or the file is absent, SourceImage keeps whatever it already showed.
        /// </summary>
        public bool setCompareImages(string before_img_path, string after_img_path, UserControl from)
        {
            var targetImage = LoadImageWithRetry(after_img_path);
            if (targetImage == null)
            {
                ReportImageDecodeFailure(after_img_path);
                return false;
            }

            System.Windows.Media.Imaging.BitmapImage sourceImage = null;
            if (!string.IsNullOrEmpty(before_img_path) && System.IO.File.Exists(before_img_path))
            {
                sourceImage = LoadImageWithRetry(before_img_path);
                if (sourceImage == null)
                {
                    ReportImageDecodeFailure(before_img_path);
                    return false;
                }
            }

            SysUtils.RunOnMain(() =>
            {
                targetImagePath = after_img_path;
                if (from != null)
                {
                    targetImgMaps[from] = after_img_path;
                }
                MoreDetail.from_result_file = after_img_path;
                if (sourceImage != null)
                {
                    p1 = sourceImage;
                    SourceImage = sourceImage;
                }
                p2 = targetImage;
                TargetImage = targetImage;
                isSingleResultMode = false;
                isProcessing = false;
                isSingleResultProcessing = false;
                NotifyResultModeChanged();
                moreDetail?.NotifyHostedResultImageChanged(after_img_path);
            });
            return true;
        }

        /// <summary>
        /// Only the first call stores the host. Later calls just reset to the sample images.
        /// isFirstInit is cleared after the first call, so later calls take the reset path.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            // Several handlers and all poll callbacks call moreDetail directly, so this assignment
            // must happen before doGen or any button click.
            this.moreDetail = moreDetail;
            isFirstInit = false;
            init();
        }

        /// <summary>
        /// Sets only the sample theme images. The flags are still at their defaults here, so
        /// compare mode is already in effect without a notify.
        /// </summary>
        private void init()
        {
            SourceImage = ThemeUtils.getBitmapImage("upscale1_before");
            TargetImage = ThemeUtils.getBitmapImage("upscale1_after");
        }

        /// <summary>
        /// Returns to the default comparison of the two sample theme images. It drops any generated
        /// result, clears all mode flags and hides the navigation buttons.
        /// </summary>
        public void resetCompareImage()
        {
            ClearGeneratedResultState();
            isSingleResultMode = false;
            isProcessing = false;
            isSingleResultProcessing = false;
            SourceImage = ThemeUtils.getBitmapImage("upscale1_before");
            TargetImage = ThemeUtils.getBitmapImage("upscale1_after");
            ShowNavButtons(false);
            NotifyResultModeChanged();
        }

        /// <summary>
        /// Same reset as resetCompareImage but with theme keys from the caller, and it leaves the
        /// navigation buttons as they are.
        /// </summary>
        public void updateCompareImage(string src_key, string target_key)
        {
            ClearGeneratedResultState();
            isSingleResultMode = false;
            isProcessing = false;
            isSingleResultProcessing = false;
            SourceImage = ThemeUtils.getBitmapImage(src_key);
            TargetImage = ThemeUtils.getBitmapImage(target_key);
            NotifyResultModeChanged();
        }

        /// <summary>
        /// Clears all three places a result path is looked up: the field, the per-component map and
        /// the shared static. After this, the regenerate button has no file to use.
        /// </summary>
        private void ClearGeneratedResultState()
        {
            targetImagePath = "";
            targetImgMaps.Clear();
            MoreDetail.from_result_file = "";
        }

        /// <summary>
        /// Delegates cancellation to the host. The generation counter is not changed here;
        /// CancelGen does that.
        /// </summary>
        private void Btn_Cancel_Click(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.cancelCurrentTask();
        }

        public void ShowNavButtons(bool show)
        {
            var vis = show ? Visibility.Visible : Visibility.Collapsed;
            Btn_NavPrev.Visibility = vis;
            Btn_NavNext.Visibility = vis;
        }

        /// <summary>
        /// Navigation is handled by the host's top layout component. Nothing happens if that
        /// component is not set.
        /// </summary>
        private void Btn_NavPrev_Click(object sender, MouseButtonEventArgs e)
        {
            if (moreDetail?.C_MD_Top_LayoutRender != null)
            {
                moreDetail.C_MD_Top_LayoutRender.OnNavPrev();
            }
        }

        private void Btn_NavNext_Click(object sender, MouseButtonEventArgs e)
        {
            if (moreDetail?.C_MD_Top_LayoutRender != null)
            {
                moreDetail.C_MD_Top_LayoutRender.OnNavNext();
            }
        }

        /// <summary>
        /// Each call becomes the only live generation. The input is shown in processing mode, the
        /// progress bar starts over 360 s, the image is preprocessed on the calling thread, and the
        /// job is submitted. The submit callback then checks the generation, extracts a task id and
        /// starts polling at retry 0.
        /// </summary>
        public void doGen(string img_file)
        {
            int generationId = System.Threading.Interlocked.Increment(ref upscaleGenerationVersion);
            this.img_file = img_file;
            // The API client is created on first use and reused for later submits and queries.
            winFalEditAPI ??= new AIDesktopTools.Server.WinFalEditAPI();
            ShowInputImageWhileProcessing(img_file);
            startProgressTimer(360);

            string fixImg;
            try
            {
                // preprocessImage already returns the original path on its own errors, so this
                // handler only covers exceptions that escape it.
                fixImg = preprocessImage(img_file);
            }
            catch (Exception ex)
            {
                if (!IsCurrentUpscaleGeneration(generationId))
                {
                    return;
                }
                System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] preprocessImage 异常: " + ex.Message);
                stopProgress();
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.UCError("图片预处理失败，请稍后重试", this);
                return;
            }
            // A scale factor above 2 asks for 4k and anything else for 2k. For example, "2" gives
            // 2k, "2.5" gives 4k, and an unparsable value keeps 2k.
            string resolution = "2k";
            if (moreDetail?.C_MD_Params != null)
            {
                double factor;
                if (double.TryParse(moreDetail.C_MD_Params.getScale_Factor(), out factor) && factor > 2)
                {
                    resolution = "4k";
                }
            }

            winFalEditAPI.ImageUpscale(fixImg, resolution, (AIDesktopTools.DataItems.ResponseData responseData) =>
            {
                var typedResponse = responseData;
                if (!IsCurrentUpscaleGeneration(generationId))
                {
                    return;
                }

                System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] ImageUpscale response: " + typedResponse.RawData);

                // The predicate marks the response as failed when code is not 1 and msg.id is
                // empty. On failure the run button is reset, progress stops and the server's msg
                // text is shown.
                if (typedResponse.IsError((resp) => resp.GetInt("code") != 1 && resp.GetString("msg.id").Length == 0))
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    MessageBoxUtils.UCError(typedResponse.GetString("msg"), this);
                    return;
                }

                // msg.request_id is accepted as the task id when msg.id is absent. With neither,
                // the submission is reported as failed.
                string taskId = typedResponse.GetString("msg.id");
                if (string.IsNullOrEmpty(taskId))
                {
                    taskId = typedResponse.GetString("msg.request_id");
                }

                if (string.IsNullOrEmpty(taskId))
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    MessageBoxUtils.UCError("提交失败", this);
                    return;
                }

                // Raised only once a task id exists, after the submission was accepted.
                MsgBroadcaster.UpdateScoreEvent();
                PollUpscaleTask(taskId, generationId, 0);
            });
        }

        /// <summary>
        /// Enters single-result processing mode and shows the input on both sides. If the file does
        /// not exist, the previous images stay while the overlay is shown.
        /// </summary>
        private void ShowInputImageWhileProcessing(string inputImagePath)
        {
            SysUtils.RunOnMain(() =>
            {
                isSingleResultMode = true;
                isProcessing = true;
                isSingleResultProcessing = true;
                if (!string.IsNullOrEmpty(inputImagePath) && System.IO.File.Exists(inputImagePath))
                {
                    var inputImage = ImageUtils.getImageSource(inputImagePath);
                    SourceImage = inputImage;
                    TargetImage = inputImage;
                }
                NotifyResultModeChanged();
            });
        }

        /// <summary>
        /// Each call queries the task once. Success, failure and cancellation end the job; any
        /// other status schedules another call 3 seconds later with retry + 1. The limit of 180
        /// retries gives roughly 9 minutes of waiting plus query time. The generation check at the
        /// top stops the chain after CancelGen or a newer doGen.
        /// </summary>
        private void PollUpscaleTask(string taskId, int generationId, int retry = 0)
        {
            if (!IsCurrentUpscaleGeneration(generationId))
            {
                return;
            }

            // At the limit the user is told to check the history later; the task itself is not
            // cancelled here.
            if (retry >= 180)
            {
                HandleUpscaleError("生成超时，请稍后到历史记录中查看结果", generationId);
                return;
            }

            winFalEditAPI.Query(taskId, (responseData) =>
            {
                var typedResponse = (AIDesktopTools.DataItems.ResponseData)responseData;
                if (!IsCurrentUpscaleGeneration(generationId))
                {
                    return;
                }

                System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] Query response: " + typedResponse.RawData);

                // A status of 0 or a transport error ends polling with the error text, or a
                // generic query-failed message when there is none.
                if (typedResponse.GetInt("status") == 0 || typedResponse.isError)
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    MessageBoxUtils.UCError(typedResponse.GetErrorInfo() ?? "查询失败", this);
                    return;
                }

                // The status is lower-cased and a missing value becomes "", so "Succeeded" matches
                // and a missing status falls through to another poll.
                string taskStatus = typedResponse.GetString("msg.status")?.ToLower() ?? "";

                if (taskStatus == "succeeded" || taskStatus == "completed")
                {
                    string imageUrl = typedResponse.GetString("msg.output");
                    if (string.IsNullOrEmpty(imageUrl))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        MessageBoxUtils.UCError("生成失败：未获取到图片", this);
                        return;
                    }

                    try
                    {
                        // The download is synchronous on the callback's thread, and the bytes are
                        // decoded straight into p2.
                        using (var client = new System.Net.WebClient())
                        {
                            byte[] imgData = client.DownloadData(imageUrl);
                            p2 = ImageUtils.BytesToBitmapImage(imgData);
                        }
                    }
                    catch (Exception ex)
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        MessageBoxUtils.UCError("下载图片失败: " + ex.Message, this);
                        return;
                    }

                    if (p2 == null)
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        MessageBoxUtils.UCError("生成成功，但结果图片无法解码", this);
                        return;
                    }

                    // The result is saved under RenderImgPath with a newly generated .png name,
                    // and that file becomes the source for display and history.
                    string outputFileName = AIDesktopTools.Utils.FileUtils.genImageName(".png", "", "");
                    string outputPath = AIDesktopTools.Utils.Config.get().RenderImgPath + "\\" + outputFileName;

                    // If saving fails, the job ends silently: the run button is reset and progress
                    // stops, but no message is shown.
                    if (!AIDesktopTools.Utils.ImageUtils.saveImageFromBitmapImage(p2, outputPath))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        return;
                    }

                    // Reloads the saved file and binds it with img_file as the comparison source.
                    // On a decode failure SetSingleResultImage has already shown the error.
                    if (!SetSingleResultImage(img_file, outputPath, this))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        return;
                    }

                    System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] 4K result bound to output: " + outputPath);

                    // Progress stops only after the result is bound, so the overlay stays up until
                    // the image is on screen.
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();

                    // Copies the input into cache/MoreDetail under a random 16-digit .jpg name;
                    // the copy keeps the original bytes whatever their format. The result is
                    // recorded in both history stores, with the description pointing at that copy.
                    // Failures here are only traced, because the result is already shown.
                    try
                    {
                        string cachePath = System.IO.Path.Combine(AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache", "MoreDetail");
                        AIDesktopTools.Utils.FileUtils.CreateDirectory(cachePath, false);
                        cachePath = System.IO.Path.Combine(cachePath, AIDesktopTools.Utils.ComUtils.GenRandNumString(16) + ".jpg");
                        System.IO.File.Copy(img_file, cachePath, true);

                        Newtonsoft.Json.Linq.JObject desc = new Newtonsoft.Json.Linq.JObject();
                        desc["gen_type"] = "WinFalEditAPI";
                        desc["desc"] = "细节增强效果图\n\n原效果图:\n\n" + cachePath;
                        SaveImages.AddAndSaveImageItem(outputPath, desc.ToString());

                        AIDesktopTools.Utils.EditHistoryStore.AddHistory(img_file, outputPath, "", "WinFalEditAPI", "细节增强");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("保存本地历史记录失败: " + ex.Message);
                    }
                }
                else if (taskStatus == "failed" || taskStatus == "cancelled" || taskStatus == "canceled")
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    string errMsg = typedResponse.GetString("msg.error");
                    MessageBoxUtils.UCError(string.IsNullOrEmpty(errMsg) ? "生成失败，请重试" : errMsg, this);
                }
                else
                {
                    // Queued, running and unknown statuses all wait here. The delay runs on the
                    // thread pool, so the UI thread is not blocked between queries.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(3000);
                        PollUpscaleTask(taskId, generationId, retry + 1);
                    });
                }
            });
        }

        /// <summary>
        /// Only invalidates in-flight callbacks and queued polls. The progress bar, the flags and
        /// the run button are left for the caller to reset.
        /// </summary>
        public void CancelGen()
        {
            System.Threading.Interlocked.Increment(ref upscaleGenerationVersion);
        }

        /// <summary>
        /// Callbacks run on other threads, so the counter is read with Volatile to pair with the
        /// Interlocked increments.
        /// </summary>
        private bool IsCurrentUpscaleGeneration(int generationId)
        {
            return System.Threading.Volatile.Read(ref upscaleGenerationVersion) == generationId;
        }

        /// <summary>
        /// Reports only for the live generation, so a timeout from a cancelled job never shows a
        /// message.
        /// </summary>
        private void HandleUpscaleError(string message, int generationId)
        {
            if (!IsCurrentUpscaleGeneration(generationId))
            {
                return;
            }

            moreDetail.Update_Btn_Run_Status(false);
            stopProgress();
            MessageBoxUtils.UCError(message, this);
        }

        /// <summary>
        /// Takes parameters from the host's panel, or fixed defaults when the panel is absent.
        /// Calling it runs preprocessImage on img_file, which writes the temporary cache file.
        /// </summary>
        private Dictionary<string, object> buildRequestData()
        {
            Dictionary<string, object> requestData = new Dictionary<string, object>();

            if (moreDetail?.C_MD_Params != null)
            {
                requestData["seed"] = moreDetail.C_MD_Params.getSeed();
                requestData["scheduler"] = moreDetail.C_MD_Params.getScheduler();
                requestData["creativity"] = moreDetail.C_MD_Params.getCreativity();
                requestData["resemblance"] = moreDetail.C_MD_Params.getResemblance();
                requestData["scale_factor"] = moreDetail.C_MD_Params.getScale_Factor();
            }
            else
            {
                requestData["seed"] = 0;
                requestData["scheduler"] = "DDIM";
                requestData["creativity"] = 0.35;
                requestData["resemblance"] = 0.6;
                requestData["scale_factor"] = 2;
            }

            string fixImg = preprocessImage(img_file);
            requestData["_FILE_"] = new Dictionary<string, object>
            {
                { "img", fixImg }
            };

            return requestData;
        }

        /// <summary>
        /// Decodes the file fully and shrinks it so its longer side is at most 2048 pixels. It
        /// saves the result as a WebP at quality 90 when a WebP encoder is registered, otherwise as
        /// PNG, to a fixed name in the cache folder. Each call overwrites the previous temporary
        /// file. On any exception it returns the original path unchanged.
        /// </summary>
        private string preprocessImage(string imagePath)
        {
            try
            {
                string cachePath = AIDesktopTools.Utils.SysUtils.GetAppRootPath() + "cache";
                AIDesktopTools.Utils.FileUtils.CreateDirectory(cachePath, false);

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(imagePath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // A frozen bitmap can be used from the non-UI thread this may run on.
                bitmapImage.Freeze();

                int originalWidth = bitmapImage.PixelWidth;
                int originalHeight = bitmapImage.PixelHeight;

                int maxBaseSize = 2048;
                int maxDim = Math.Max(originalWidth, originalHeight);
                System.Windows.Media.Imaging.BitmapSource resizedSource;
                if (maxDim > maxBaseSize)
                {
                    // Example: 4000x3000 gives scale 2048/4000 = 0.512, so the new size is
                    // 2048x1536.
                    double scale = (double)maxBaseSize / maxDim;
                    int newW = (int)(originalWidth * scale);
                    int newH = (int)(originalHeight * scale);
                    // The crop uses truncated integer sizes, so the output never exceeds them.
                    // Example: 3000x2001 gives 1366.02 for the height, which is cropped to 1366.
                    resizedSource = new System.Windows.Media.Imaging.CroppedBitmap(
                        new System.Windows.Media.Imaging.TransformedBitmap(bitmapImage,
                            new System.Windows.Media.ScaleTransform(scale, scale)),
                        new System.Windows.Int32Rect(0, 0, newW, newH));
                    System.Diagnostics.Trace.WriteLine($"细节增强图片缩放: {originalWidth}x{originalHeight} -> {newW}x{newH}");
                }
                else
                {
                    resizedSource = bitmapImage;
                    System.Diagnostics.Trace.WriteLine($"细节增强图片无需缩放: {originalWidth}x{originalHeight}");
                }

                // The image is encoded as PNG in memory so that System.Drawing can load the WPF
                // pixels and reach the GDI+ encoders.
                using (var stream = new System.IO.MemoryStream())
                {
                    var bmpEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    bmpEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(resizedSource));
                    bmpEncoder.Save(stream);
                    stream.Position = 0;

                    using (var bitmap = new System.Drawing.Bitmap(stream))
                    {
                        // The encoder is looked up by MIME type. When no WebP codec is installed
                        // this finds nothing and the PNG branch below is used.
                        var webpEncoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                            .FirstOrDefault(c => c.MimeType == "image/webp");

                        if (webpEncoder != null)
                        {
                            string webpFile = cachePath + "\\temp_moredetail_img.webp";
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            bitmap.Save(webpFile, webpEncoder, encoderParams);
                            System.Diagnostics.Trace.WriteLine("细节增强图片预处理完成(WebP): " + imagePath + " -> " + webpFile);
                            return webpFile;
                        }

                        string pngFile = cachePath + "\\temp_moredetail_img.png";
                        bitmap.Save(pngFile, System.Drawing.Imaging.ImageFormat.Png);
                        System.Diagnostics.Trace.WriteLine("细节增强图片预处理完成(PNG降级): " + imagePath + " -> " + pngFile);
                        return pngFile;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("细节增强图片预处理失败: " + ex.Message + "，使用原图");
                return imagePath;
            }
        }

        /// <summary>
        /// Fills the bar, stops the timer, clears both processing flags while keeping single-result
        /// mode, and hides the cancel button. The processing panel is hidden 3 seconds later so the
        /// full bar stays visible briefly.
        /// </summary>
        public void stopProgress()
        {
            SysUtils.RunOnMain(() =>
            {
                PB_Status.Progress = 100;
                progressTimer?.Stop();
                isProcessing = false;
                isSingleResultProcessing = false;
                NotifyResultModeChanged();
                Btn_Cancel.Visibility = Visibility.Collapsed;
            });

            System.Threading.Tasks.Task.Run(() =>
            {
                System.Threading.Thread.Sleep(3000);
                SysUtils.RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Collapsed;
                });
            });
        }

        /// <summary>
        /// Uses duration/94 as the tick interval, so 94 ticks fill the bar in about the given time;
        /// the default 360 s gives about 3.83 s per tick. After reaching 94 the timer keeps ticking
        /// but the bar no longer changes until stopProgress. The preview input comes from
        /// MoreDetail.from_selected_upfile, not from doGen's argument.
        /// </summary>
        public void startProgressTimer(int durationSeconds = 360)
        {
            double interval = durationSeconds / 94.0;
            if (progressTimer == null)
            {
                progressTimer = new System.Windows.Threading.DispatcherTimer();
                progressTimer.Tick += (ss, ee) =>
                {
                    progress++;
                    if (progress < 95)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = progress;
                            // The cancel button appears only once the bar reaches 94, meaning the
                            // expected duration has passed.
                            if(progress>=94){
                                Btn_Cancel.Visibility = Visibility.Visible;
                            }
                        });
                    }
                };
            }
            progressTimer.Interval = TimeSpan.FromSeconds(interval);
            // The timer is stopped before progress resets, so a restart always begins from 0 with
            // the new interval.
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            G_Processing.Visibility = Visibility.Visible;
            Btn_Cancel.Visibility = Visibility.Collapsed;
            isProcessing = true;
            isSingleResultMode = true;
            isSingleResultProcessing = true;
            string inputImagePath = MoreDetail.from_selected_upfile;
            if (!string.IsNullOrEmpty(inputImagePath) && System.IO.File.Exists(inputImagePath))
            {
                var inputImage = ImageUtils.getImageSource(inputImagePath);
                SourceImage = inputImage;
                TargetImage = inputImage;
            }
            NotifyResultModeChanged();
            progress = 0;
            progressTimer.Start();
        }

        /// <summary>效果图全屏时隐藏再生 / 复制下载操作栏及全屏按钮</summary>
        public void ApplyHostedResultChrome(bool hosted)
        {
            var vis = hosted ? Visibility.Collapsed : Visibility.Visible;
            if (SP_HostedResultBar != null)
                SP_HostedResultBar.Visibility = vis;
            if (Img_HostedFullScreen != null)
                Img_HostedFullScreen.Visibility = vis;
        }

        /// <summary>
        /// Looks for the result file in order: targetImagePath, then the shared from_result_file,
        /// then the map entry for the current top component. Each candidate must exist on disk. The
        /// file found becomes the selected upload and is passed to the current top component when
        /// it is one of the listed types; any other type does nothing.
        /// </summary>
        private void B_RegenToTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string resultFile = targetImagePath;
            if (string.IsNullOrEmpty(resultFile) || !System.IO.File.Exists(resultFile))
                resultFile = MoreDetail.from_result_file;
            if (string.IsNullOrEmpty(resultFile) || !System.IO.File.Exists(resultFile))
            {
                if (targetImgMaps.ContainsKey(moreDetail.CurrentComponentTop))
                    resultFile = targetImgMaps[moreDetail.CurrentComponentTop];
            }
            if (string.IsNullOrEmpty(resultFile) || !System.IO.File.Exists(resultFile))
            {
                MessageBoxUtils.Error(
                    LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first" : "请先生成图片"
                );
                return;
            }
            string img = resultFile;
            MoreDetail.from_selected_upfile = img;
            if (moreDetail.CurrentComponentTop is MD_Top_ReplicateAIRedraw rarms)
            {
                rarms.renGenToTop(img);
            }
            else if (moreDetail.CurrentComponentTop is MD_Top_ReplaceBg rrbgs)
            {
                rrbgs.renGenToTop(img);
            }
            else if (moreDetail.CurrentComponentTop is MD_Top_Default rds)
            {
                rds.renGenToTop(img);
            }
            else if (moreDetail.CurrentComponentTop is MD_RoomFurnRemove rfr)
            {
                rfr.renGenToTop(img);
            }
            else if (moreDetail.CurrentComponentTop is MD_NanoBananaPro rnbp)
            {
                rnbp.renGenToTop(img);
            }
            else if (moreDetail.CurrentComponentTop is MD_SoftDecoration rsd)
            {
                rsd.renGenToTop(img);
            }
        }

        /// <summary>
        /// Shows the three action buttons by default, then schedules a refresh, which also replays
        /// one deferred before loading.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;

            B_RegenToTop.Visibility = Visibility.Visible;
            B_CopyImg.Visibility = Visibility.Visible;
            B_DownloadImg.Visibility = Visibility.Visible;
            ScheduleResultPresentationRefresh();
        }

        /// <summary>
        /// Only the ShowGoEdit action is handled. Its ObjectData is cast to bool, and true shows
        /// all three buttons while false hides them.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.MD_MoreDetail_ShowGoEdit))
            {
                SysUtils.RunOnMain(() =>
                {
                    B_RegenToTop.Visibility = (bool)e.Data.ObjectData == true ? Visibility.Visible : Visibility.Collapsed;
                    B_CopyImg.Visibility = (bool)e.Data.ObjectData == true ? Visibility.Visible : Visibility.Collapsed;
                    B_DownloadImg.Visibility = (bool)e.Data.ObjectData == true ? Visibility.Visible : Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// Saves whatever TargetImage currently holds, not the file at targetImagePath, to the path
        /// the user picks. Success and failure messages follow the current language.
        /// </summary>
        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TargetImage == null)
            {
                MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before downloading" : "请先生成图片后再下载", "错误");
                return;
            }

            string fileName = AIDesktopTools.Utils.FileUtils.genImageName(".png", "", "");
            string filter = LanguageManager.CurrentLanguage == "en-US" ? "PNG Image|*.png|JPG Image|*.jpg" : "PNG图片|*.png|JPG图片|*.jpg";

            AIDesktopTools.Utils.FileUtils.SaveFileSelect((isOK, savePath) =>
            {
                if (isOK)
                {
                    try
                    {
                        bool en = LanguageManager.CurrentLanguage == "en-US";
                        bool success = AIDesktopTools.Utils.ImageUtils.saveImageFromBitmapImage(TargetImage, savePath);
                        if (success)
                        {
                            MessageBoxUtils.Success(en ? "Saved successfully" : "保存成功");
                        }
                        else
                        {
                            MessageBoxUtils.HCError(en ? "Save failed" : "保存失败", "错误");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.HCError((LanguageManager.CurrentLanguage == "en-US" ? "Save failed: " : "保存失败:") + ex.Message, "错误");
                    }
                }
            }, filter, fileName);
        }

        /// <summary>
        /// Copies the TargetImage bitmap to the clipboard. A false return and an exception are
        /// reported separately.
        /// </summary>
        private void B_CopyImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TargetImage == null)
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before copying" : "请先生成图片后再复制", this);
                return;
            }

            try
            {
                bool en = LanguageManager.CurrentLanguage == "en-US";
                if (AIDesktopTools.Utils.SysUtils.TrySetImageToClipboard(TargetImage))
                {
                    MessageBoxUtils.UCSuccess(en ? "Image copied to clipboard" : "图像已复制到剪贴板", this);
                }
                else
                {
                    MessageBoxUtils.UCError(en ? "Failed to copy image, please retry" : "复制图片失败，请重试", this);
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError("复制图片失败: " + ex.Message, this);
            }
        }

        /// <summary>
        /// True once both an input bitmap and a result bitmap have been loaded into p1 and p2.
        /// </summary>
        private bool isImgExists()
        {
            return p1 != null && p2 != null;
        }

        /// <summary>
        /// Replaces only the left-hand image and p1. It does not change the mode flags or raise the
        /// layout notifications, and it makes a single load attempt.
        /// </summary>
        public void handleUploadPreview(string img_file)
        {
            p1 = AIDesktopTools.Utils.ImageUtils.getImageSource(img_file);
            SourceImage = p1;
        }

        /// <summary>
        /// Full-screen switching is handled entirely by the host.
        /// </summary>
        private void TBL_FullScreen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.toggleFullScreen();
        }

        /// <summary>
        /// Set once by the first doInit call and not changed afterwards.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Returns p2, which can be null, a result from an earlier job, or a downloaded bitmap
        /// whose save then failed.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource getGenImage()
        {
            return p2;
        }
    }
}
