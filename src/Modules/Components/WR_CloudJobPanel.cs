/*
 * Holds the image chosen for a single-image cloud panel and runs one job for it. A subclass builds
 * a form and calls Run with its service's submit, query, output-URL and download delegates. Run
 * chains these as nested callbacks, each moved to the UI thread with SysUtils.RunOnMain. Each step
 * compares the run number it captured with runVersion. A later Run or a Dispose raises that
 * counter, so the earlier job's replies stop at their next check. A doInit must come before Run,
 * since Run and UserPrompt use windowRender without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Base of the cloud render panels that take one image: the upload area (pick, drop, preview)
    /// and one run of a job: submit, wait (the API class polls), download into the cache, then show,
    /// save and list the result in the window. Replies that come after Dispose are dropped.
    /// </summary>
    public class WR_CloudJobPanel : UserControl
    {
        protected WindowRender windowRender;
        protected WR_CloudService wr_CloudService;
        protected string constraint_image = "";
        private readonly string promptHintKey;
        /// <summary>
        /// Counts started runs and disposals; a callback whose captured number differs belongs to
        /// an abandoned job and returns without touching the UI.
        /// </summary>
        private int runVersion = 0;

        protected WR_CloudJobPanel(string promptHintKey)
        {
            this.promptHintKey = promptHintKey;
        }

        public void doInit(WR_CloudService wr_CloudService)
        {
            this.wr_CloudService = wr_CloudService;
            windowRender = wr_CloudService.windowRender;
        }

        /// <summary>
        /// This overload leaves wr_CloudService null. Run, Dispose and the score tips all check for
        /// that, so such a panel still runs but never sets isGening.
        /// </summary>
        public void doInit(WindowRender windowRender)
        {
            this.windowRender = windowRender;
        }

        public virtual void RefreshLanguage()
        {
            updateScoreTips();
        }

        public void OnCloudExampleItem_MouseDownEvent()
        {
            wr_CloudService?.enablePromotInput(true, LanguageManager.GetString(promptHintKey));
            updateScoreTips();
        }

        /// <summary>
        /// The services have no cancel, so the running job's replies are dropped instead.
        /// </summary>
        public void Dispose()
        {
            // Raising the number makes every pending callback of the running job fail its run
            // check, for instance a download that finishes after the panel is closed.
            runVersion++;
            if (wr_CloudService != null)
            {
                wr_CloudService.isGening = false;
            }
        }

        /// <summary>
        /// The prompt box's text, or "" while it still shows this panel's hint.
        /// </summary>
        protected string UserPrompt()
        {
            string prompt = windowRender.TB_PosText.Text?.Trim() ?? "";
            // A prompt box that still shows exactly the localized hint sends an empty prompt, so
            // the hint is never sent as the user's text.
            return prompt == LanguageManager.GetString(promptHintKey) ? "" : prompt;
        }

        protected bool Run(Action action, Dictionary<string, object> form,
            Action<Dictionary<string, object>, HttpUtils.ResponseEvent> submit,
            Action<string, HttpUtils.ResponseEvent> query,
            Func<ResponseData, string> outputUrl,
            Action<string, string, HttpUtils.ResponseEvent> download)
        {
            // Checked before any state changes, so a missing image leaves runVersion, isGening and
            // the run button untouched.
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectSpaceImage"));
                return false;
            }
            // The first job gets 1. Starting a second before the first answers makes it 2, so the
            // first job's replies, still holding 1, stop at their checks.
            int run = ++runVersion;
            // done clears the busy flag on every outcome, but it invokes the caller's action only
            // on success.
            Action<bool> done = ok =>
            {
                if (wr_CloudService != null)
                {
                    wr_CloudService.isGening = false;
                }
                if (ok) action?.Invoke();
            };
            // fail resets the progress display and the run button before it shows the message. It
            // falls back to a generic task error when the service gave no text, then ends the job
            // through done(false).
            Action<string> fail = message =>
            {
                windowRender.stopSimGening();
                windowRender.update_Btn_Run_Status(false);
                MessageBoxUtils.Error(string.IsNullOrEmpty(message) ? LanguageManager.GetString("Cloud_TaskError") : message);
                done(false);
            };
            if (wr_CloudService != null)
            {
                wr_CloudService.isGening = true;
            }
            windowRender.startSimGening(new Dictionary<int, object> { { 1, 1 } });
            windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Uploading"));
            // Each reply is moved to the main thread before it reads or changes any control.
            submit(form, resp => SysUtils.RunOnMain(() =>
            {
                if (run != runVersion) return;
                string taskId = resp.GetString("msg.id");
                // A reply that is not an error but has no msg.id is still a failure, since there
                // is no task to query.
                if (resp.IsError() || string.IsNullOrEmpty(taskId))
                {
                    fail(resp.IsError() ? resp.GetErrorInfo() : LanguageManager.GetString("Cloud_TaskIdFailed"));
                    return;
                }
                windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Generating"));
                query(taskId, result => SysUtils.RunOnMain(() =>
                {
                    if (run != runVersion) return;
                    // An error result skips outputUrl, and an empty URL from a successful result
                    // is reported as no image generated.
                    string url = result.isError ? "" : outputUrl(result);
                    if (string.IsNullOrEmpty(url))
                    {
                        fail(result.isError ? result.ErrorInfo : LanguageManager.GetString("Cloud_NoImageGenerated"));
                        return;
                    }
                    // Each result gets its own file in the app's cache/images folder, named by a
                    // sixteen-character random number string, always with a .jpg extension.
                    string path = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images", ComUtils.GenRandNumString(16) + ".jpg");
                    FileUtils.CreateDirectory(path, true);
                    download(url, path, image => SysUtils.RunOnMain(() =>
                    {
                        if (run != runVersion) return;
                        if (image.isError)
                        {
                            fail(LanguageManager.GetString("Cloud_DownloadFailed"));
                            return;
                        }
                        // Only a finished download reaches here. The run button is reset, and the
                        // file becomes the preview, is saved and is added to CloudGenImages before
                        // the caller's action runs.
                        windowRender.stopSimGening();
                        windowRender.update_Btn_Run_Status(false);
                        windowRender.SetPreviewImageFromPath(path);
                        windowRender.doSaveImage(false);
                        windowRender.CloudGenImages.Add(path);
                        done(true);
                    }));
                }));
            }));
            // true only means the job started; its outcome arrives later through the callbacks and
            // the action.
            return true;
        }

        private void updateScoreTips()
        {
            // The score comes from the selected example when a cloud service is set; otherwise
            // null is passed.
            windowRender?.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(wr_CloudService?.curCloudExampleItem?.Score));
        }

        protected void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            showUploadPreview(true);
            updateScoreTips();
        }

        protected void G_UploadConstraintImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isOk, img_path) =>
            {
                if (isOk)
                {
                    constraint_image = img_path;
                    showUploadPreview(true);
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        protected void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                // Only the first dropped file is taken; a path that is not an existing file leaves
                // the preview empty.
                constraint_image = files[0];
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// Passing false forgets the image; a shown image is also the compare view's "before".
        /// </summary>
        protected void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                constraint_image = "";
            }
            bool exists = File.Exists(constraint_image);
            ((Image)FindName("Img_UploadConstraintPreview")).Source = exists ? ImageUtils.getImageSource(constraint_image) : null;
            // The compare view is updated only for an existing file, so clearing the image leaves
            // its earlier before image in place.
            if (exists)
            {
                windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }
        }
    }
}
