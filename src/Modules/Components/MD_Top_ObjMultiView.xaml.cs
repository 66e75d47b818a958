/*
 * A WPF control takes one input image, uploads a resized copy to a remote multi-view generation
 * service, polls the returned task until it ends, downloads the result and hands it to the owner's
 * comparison view. The picker, paste, drag-drop and host skill lists all funnel into
 * SetSelectedInputImage, which also copies the path into MoreDetail.from_selected_upfile so a
 * later doInit can restore it. The generationVersion counter ties the async stages together: doGen
 * and CancelGen each take a new id, and every callback compares its captured id with the counter,
 * so work from an older run is dropped silently. doInit must run first, since doGen calls
 * moreDetail members without null checks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_ObjMultiView : UserControl
    {
        /// <summary>
        /// Passed to EditHistoryStore.AddHistory as the source tag of each history entry this
        /// control creates.
        /// </summary>
        private const string ApiName = "ObjMultiViewAPI";
        /// <summary>
        /// Path of the current input image; an empty string means no input is selected.
        /// </summary>
        private string selected_upfile = "";
        private MoreDetail moreDetail;
        /// <summary>
        /// Written only through Interlocked.Increment and read through Volatile.Read, because the
        /// delayed polling and release steps run on thread-pool tasks rather than the UI thread.
        /// </summary>
        private int generationVersion;

        public MD_Top_ObjMultiView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binds the owner and resets the comparison view, then restores the previous input only if
        /// that file still exists; with no input, skills-hosted mode hides the empty-state prompt
        /// instead of showing it.
        /// </summary>
        public void doInit(MoreDetail owner)
        {
            moreDetail = owner;
            resetCompareImage();
            if (!string.IsNullOrEmpty(MoreDetail.from_selected_upfile) && File.Exists(MoreDetail.from_selected_upfile))
                SetSelectedInputImage(MoreDetail.from_selected_upfile, false);
            else if (moreDetail?.IsHostedInSkills == true)
                SP_EmptyState.Visibility = Visibility.Collapsed;
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);
        }

        public void resetCompareImage()
        {
            // Shows the placeholder before/after images and switches to single-result mode for the
            // current selection, which may be empty.
            moreDetail?.C_MD_MoreDetail?.updateCompareImage("multiview_before", "multiview_after");
            moreDetail?.C_MD_MoreDetail?.SetSingleResultMode(true, selected_upfile);
        }

        public void SetSkillInputImages(List<string> imagePaths)
        {
            // Takes the first entry that is non-empty and exists on disk, so ["", "gone.png",
            // "a.jpg"] yields "a.jpg"; notify is false because the list came from the host and
            // should not be echoed back to it.
            string path = imagePaths?.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
            if (string.IsNullOrEmpty(path))
            {
                ClearSkillInputImage();
                return;
            }
            SetSelectedInputImage(path, false);
        }

        public void ClearSkillInputImage()
        {
            // Cancelling first stops a result that is still pending from landing after its input
            // has been cleared.
            CancelGen();
            selected_upfile = "";
            // Clearing the shared static as well keeps a later doInit from restoring the removed
            // image.
            MoreDetail.from_selected_upfile = "";
            Img_UploadPreview.Source = null;
            Img_UploadPreview.Visibility = Visibility.Collapsed;
            B_ClearUploadPreview.Visibility = Visibility.Collapsed;
            SP_EmptyState.Visibility = moreDetail?.IsHostedInSkills == true ? Visibility.Collapsed : Visibility.Visible;
            resetCompareImage();
        }

        public void doGen()
        {
            if (string.IsNullOrEmpty(selected_upfile) || !File.Exists(selected_upfile))
            {
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return;
            }

            // Taking a new id makes every callback from an earlier run stale, so only this run can
            // update the UI.
            int generationId = Interlocked.Increment(ref generationVersion);
            string cache = Path.Combine(SysUtils.GetAppRootPath(), "cache");
            FileUtils.CreateDirectory(cache);
            // The generation id plus a random suffix keeps temp file names distinct across runs.
            string processedPath = Path.Combine(cache, "temp_obj_multiview_" + generationId + "_" + ComUtils.GenRandNumString(8) + ".jpg");
            // The resized copy, not the original, is what gets uploaded; if resizing fails, the
            // Run button is released and nothing is sent.
            bool prepared = ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1536, processedPath);
            if (!prepared || !File.Exists(processedPath))
            {
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(GetText("Skills_ObjectMultiViewsPreprocessFailed", "Unable to process this image. Please try another JPG or PNG file."));
                return;
            }

            var data = new Dictionary<string, object>();
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                data["token"] = token;
            // The file entry and its upload policy use the same form field name, input_image.
            data["_FILE_"] = new Dictionary<string, object>
            {
                { "input_image", processedPath }
            };
            data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.EditJpeg1536 }
            };

            // The button is set busy and progress starts before the post, so failures must release
            // both, as HandleGenerationError does.
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail?.SetSingleResultMode(true, selected_upfile);
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);
            CreateApiClient().PostForm("/obj_multiview", data, (ResponseData resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                    return;
                if (resp.IsError())
                {
                    HandleGenerationError(resp.GetErrorInfo(), generationId);
                    return;
                }
                // The submit response may carry the task id under any of these paths; the first
                // non-empty one wins.
                string taskId = GetRespValue(resp, "msg.id", "msg.request_id", "data.id", "data.request_id");
                if (string.IsNullOrEmpty(taskId))
                {
                    HandleGenerationError(GetText("Skills_Object6ViewSubmitFailed", "Task submission failed"), generationId);
                    return;
                }
                PollTask(taskId, generationId);
            });
        }

        public void CancelGen()
        {
            // Bumping the counter lets in-flight HTTP calls complete while their callbacks see a
            // stale id and return without touching the UI, so the Run button and progress are
            // released here.
            int cancelledId = Interlocked.Increment(ref generationVersion);
            // The id check inside the main-thread action skips the reset if a new doGen starts
            // between the increment and this action running.
            SysUtils.RunOnMain(() =>
            {
                if (!IsCurrentGeneration(cancelledId))
                    return;
                moreDetail?.Update_Btn_Run_Status(false);
                moreDetail?.C_MD_MoreDetail?.stopProgress();
            });
        }

        /// <summary>
        /// Queries the task every 3 seconds; retry runs from 0 to 180, so at most 181 queries,
        /// about nine minutes of delays alone, before giving up. Error responses and unknown
        /// statuses both fall through to the next retry.
        /// </summary>
        private void PollTask(string taskId, int generationId, int retry = 0)
        {
            if (!IsCurrentGeneration(generationId))
                return;

            var q = new Dictionary<string, string>
            {
                { "id", taskId }
            };
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                q["token"] = token;

            CreateApiClient().Post("/query", q, (ResponseData resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                    return;
                if (!resp.IsError())
                {
                    // Lowercasing lets "Succeeded" or "COMPLETED" match; GetRespValue never
                    // returns null, so the call cannot throw here.
                    string status = GetRespValue(resp, "msg.status", "data.status").ToLowerInvariant();
                    if (status == "succeeded" || status == "completed")
                    {
                        string imageUrl = GetRespValue(resp, "msg.output", "msg.oss_url", "data.output", "data.oss_url");
                        DownloadResult(imageUrl, generationId);
                        return;
                    }
                    if (status == "failed" || status == "canceled" || status == "cancelled")
                    {
                        string message = GetRespValue(resp, "msg.error", "data.error");
                        HandleGenerationError(string.IsNullOrEmpty(message) ? GetText("Skills_Object6ViewGenerationFailed", "Generation failed. Please try again.") : message, generationId);
                        return;
                    }
                }
                // Reached on the 181st query without a final status.
                if (retry >= 180)
                {
                    HandleGenerationError(GetText("Skills_Object6ViewTimeout", "Generation timed out. Check History later."), generationId);
                    return;
                }
                // The next poll runs on a thread-pool task; the id check at the top of PollTask
                // ends the chain once the run is cancelled or superseded.
                Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    PollTask(taskId, generationId, retry + 1);
                });
            });
        }

        /// <summary>
        /// Allows up to four attempts, retry 0 through 3, each saved under a new random file name.
        /// </summary>
        private void DownloadResult(string imageUrl, int generationId, int retry = 0)
        {
            if (!IsCurrentGeneration(generationId))
                return;
            if (string.IsNullOrEmpty(imageUrl))
            {
                HandleGenerationError(GetText("Skills_Object6ViewNoResult", "No result image was returned."), generationId);
                return;
            }

            string tempPath = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
            FileUtils.CreateDirectory(tempPath);
            string resultPath = Path.Combine(tempPath, "obj_multiview_" + ComUtils.GenRandNumString(16) + ".jpg");
            new HttpUtils("").DownloadFile(imageUrl, resultPath, (ResponseData resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                    return;
                if (resp.IsError())
                {
                    if (retry < 3)
                    {
                        DownloadResult(imageUrl, generationId, retry + 1);
                        return;
                    }
                    HandleGenerationError(GetText("Skills_Object6ViewDownloadFailed", "Failed to download the result image."), generationId);
                    return;
                }

                // If the comparison view is missing or rejects the image, progress stops and the
                // button is released with no history entry; on success the button is released
                // later by ReleaseRunWhenSettled.
                SysUtils.RunOnMain(() =>
                {
                    if (moreDetail.C_MD_MoreDetail is null ||
                        !moreDetail.C_MD_MoreDetail.SetSingleResultImage(selected_upfile, resultPath, this))
                    {
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                        moreDetail.Update_Btn_Run_Status(false);
                        return;
                    }
                    moreDetail.C_MD_MoreDetail?.stopProgress();
                    EditHistoryStore.AddHistory(selected_upfile, resultPath, "", ApiName, GetText("Skills_Object6View", "Object Multi-Views"));
                });
                // Called on every non-error download, even when the main-thread step rejects the
                // image.
                ReleaseRunWhenSettled(generationId);
            });
        }

        /// <summary>
        /// Checks the id both before and after moving to the main thread, since a cancel can land
        /// in between; a stale error shows no message box.
        /// </summary>
        private void HandleGenerationError(string message, int generationId)
        {
            if (!IsCurrentGeneration(generationId))
                return;
            SysUtils.RunOnMain(() =>
            {
                if (!IsCurrentGeneration(generationId))
                    return;
                moreDetail?.C_MD_MoreDetail?.stopProgress();
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(message);
            });
        }

        /// <summary>
        /// Waits 2 seconds, then frees the Run button only if no newer generation or cancel has
        /// taken the id.
        /// </summary>
        private void ReleaseRunWhenSettled(int generationId)
        {
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                if (IsCurrentGeneration(generationId))
                    moreDetail?.Update_Btn_Run_Status(false);
            });
        }

        /// <summary>
        /// Paths that are empty or missing are ignored, leaving the current input in place. notify
        /// is true only for user actions, so the host's input list stays in step.
        /// </summary>
        private void SetSelectedInputImage(string imagePath, bool notify)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return;

            selected_upfile = imagePath;
            MoreDetail.from_selected_upfile = imagePath;
            Img_UploadPreview.Source = ImageUtils.getImageSource(imagePath);
            Img_UploadPreview.Visibility = Visibility.Visible;
            B_ClearUploadPreview.Visibility = Visibility.Visible;
            SP_EmptyState.Visibility = Visibility.Collapsed;
            moreDetail?.C_MD_MoreDetail?.SetSingleResultMode(true, imagePath);
            if (notify)
                moreDetail?.NotifyHostedInputImagesChanged(new[] { imagePath });
        }

        private void Btn_SelectImage_Click(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                    SetSelectedInputImage(filename, true);
            }, "*.png,*.jpg,*.jpeg,*.webp|*.png;*.jpg;*.jpeg;*.webp");
            e.Handled = true;
        }

        private void Btn_PasteImage_Click(object sender, MouseButtonEventArgs e)
        {
            string filename = SysUtils.PasteImage();
            if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                SetSelectedInputImage(filename, true);
            e.Handled = true;
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            string filename = SysUtils.PasteImage();
            if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                SetSelectedInputImage(filename, true);
            e.Handled = true;
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // The Copy effect is shown only for file drops, so other dragged data shows as not
            // accepted.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is used; a missing path is ignored by
                // SetSelectedInputImage.
                SetSelectedInputImage(files?.FirstOrDefault(), true);
            }
            e.Handled = true;
        }

        private void B_ClearUploadPreview_Click(object sender, MouseButtonEventArgs e)
        {
            ClearSkillInputImage();
            // Passing an empty array tells the host that the input list is now empty.
            moreDetail?.NotifyHostedInputImagesChanged(System.Array.Empty<string>());
            e.Handled = true;
        }

        private static HttpUtils CreateApiClient() => new HttpUtils("https://service.example/api/winfaleditfunctions");

        /// <summary>
        /// Tries each path in order and returns the first non-empty value, or "" if none has one.
        /// </summary>
        private static string GetRespValue(ResponseData resp, params string[] paths)
        {
            foreach (string path in paths)
            {
                string value = resp.GetString(path);
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            return "";
        }

        private bool IsCurrentGeneration(int generationId) => Volatile.Read(ref generationVersion) == generationId;

        private static string GetText(string key, string fallback)
        {
            string value = LanguageManager.GetString(key);
            // A lookup that returns the key itself counts as a missing translation, so the English
            // fallback is used.
            return string.Equals(value, key, System.StringComparison.Ordinal) ? fallback : value;
        }
    }
}
