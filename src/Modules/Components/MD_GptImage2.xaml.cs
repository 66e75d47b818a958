/*
 * Sends a prompt, the chosen ratio, the mid-right bar's resolution and quality, and up to four
 * images as numbered file fields. It then follows a chain of callbacks: create a task, poll it for
 * an output url, download the image into the cache folder, and show it against the first input.
 * Every outcome ends in endRun, which resets the run button and progress. currentRunId is bumped
 * by each run and by each cancel, and each callback compares it with the id it captured, so
 * results of a superseded run are dropped. The picker, paste, drop and the skills composer all
 * feed images through SetSkillInputImages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// GPT Image 2: a prompt and up to four optional reference images; resolution and quality come
    /// from the mid-right bar. The result is shown in the module's result view and kept in the edit history.
    /// </summary>
    public partial class MD_GptImage2 : UserControl
    {
        private MoreDetail moreDetail;
        private GptImage2API gptImage2API;
        /// <summary>
        /// Cap applied by SetSkillInputImages; any extra images are cut off.
        /// </summary>
        private const int MAX_IMAGES = 4;
        /// <summary>
        /// Empty when no image is chosen. It drives the preview and is reset together with the
        /// list.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Every input image, sent in order; selected_upfile mirrors the first one.
        /// </summary>
        private List<string> selectedImageFiles = new List<string>();
        /// <summary>
        /// The last successful result, returned by getGenImage; it stays null until a run succeeds.
        /// </summary>
        private BitmapSource genImageCache;
        /// <summary>
        /// Each run and each cancel bumps it; callbacks of an older run are dropped.
        /// </summary>
        private int currentRunId = 0;

        public MD_GptImage2()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
        }

        public void doGen()
        {
            if (string.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                // The run button is reset here because the caller has already put it into its
                // running state.
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_PleaseEnterPrompt"));
                return;
            }
            int runId = Interlocked.Increment(ref currentRunId);
            // Stops the polling of any earlier run before the new API object replaces it.
            gptImage2API?.CancelQuery();
            // Held in a local variable so this run's callbacks keep using their own instance even
            // after a later run replaces the field.
            var api = gptImage2API = new GptImage2API();
            // Files deleted since they were picked are skipped here.
            var images = selectedImageFiles.Where(File.Exists).ToList();
            // With no images the input is an empty string, and the result view, comparison and
            // history all receive that.
            string input = images.FirstOrDefault() ?? "";
            string prompt = TB_Prompt.Text.Trim();
            var data = new Dictionary<string, object>
            {
                ["prompt"] = prompt,
                ["resolution"] = moreDetail.GetGptImage2Resolution(),
                ["quality"] = moreDetail.GetGptImage2Quality(),
                ["aspect_ratio"] = (CB_AspectRatio.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto"
            };
            if (images.Count > 0)
            {
                // For a.png and b.png this yields input_image[0] = a.png and input_image[1] =
                // b.png, keeping the selection order.
                data["_FILE_"] = images.Select((path, i) => (path, i)).ToDictionary(p => $"input_image[{p.i}]", p => (object)p.path);
            }
            moreDetail.C_MD_MoreDetail.SetSingleResultMode(true, input);
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);
            // Polling is counted from zero for each run.
            api.resetQueryCount();
            api.predictions(data, resp =>
            {
                if (runId != Volatile.Read(ref currentRunId)) return;
                // The task id is read from msg.id. A missing id counts as a failed task, just as
                // an error does.
                string taskId = resp.IsError() ? "" : resp.GetString("msg.id");
                if (string.IsNullOrEmpty(taskId))
                {
                    endRun(resp.IsError() ? resp.GetErrorInfo() : LanguageManager.GetString("Edit_TaskError"));
                    return;
                }
                // Failures of the poll have been shown by the API already.
                api.query(taskId, queryResp =>
                {
                    if (runId != Volatile.Read(ref currentRunId)) return;
                    string url = queryResp.IsError() ? "" : queryResp.GetString("msg.output");
                    if (string.IsNullOrEmpty(url))
                    {
                        // A null error only resets the run state and shows no message box.
                        endRun(queryResp.IsError() ? null : LanguageManager.GetString("Cloud_NoImageGenerated"));
                        return;
                    }
                    string dir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
                    FileUtils.CreateDirectory(dir);
                    // Each result is saved under a new 16-digit random name as a .jpg in the
                    // shared cache folder.
                    string file_path = Path.Combine(dir, ComUtils.GenRandNumString(16) + ".jpg");
                    api.downloadImg(url, file_path, downResp =>
                    {
                        if (runId != Volatile.Read(ref currentRunId)) return;
                        // A comparison view that rejects the file is reported the same way as a
                        // failed download.
                        if (downResp.IsError() || !moreDetail.C_MD_MoreDetail.setCompareImages(input, file_path, this))
                        {
                            endRun(LanguageManager.GetString("Edit_DownloadFailed"));
                            return;
                        }
                        // The bitmap is cached only after the view accepted the file, so
                        // getGenImage never returns an image that wasn't shown.
                        genImageCache = ImageUtils.getImageSource(file_path);
                        endRun(null);
                        // Logged to the edit history under the API name and label, with the prompt
                        // as its description.
                        EditHistoryStore.AddHistory(input, file_path, prompt, "GptImage2API", "GPT Image 2");
                    });
                });
            });
        }

        private void endRun(string error)
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
            if (error != null)
            {
                // Only the message box is sent to the UI thread; null means the run ended without
                // an error to show.
                SysUtils.RunOnMain(() => MessageBoxUtils.Error(error));
            }
        }

        public void CancelGen()
        {
            // Every in-flight callback sees a newer id and returns early, and polling is
            // cancelled.
            Interlocked.Increment(ref currentRunId);
            gptImage2API?.CancelQuery();
        }

        public BitmapSource getGenImage()
        {
            return genImageCache;
        }

        /// <summary>
        /// An unknown ratio leaves the selection as it is; a blank one selects auto.
        /// </summary>
        public void SetSkillAspectRatio(string aspectRatio)
        {
            string target = string.IsNullOrWhiteSpace(aspectRatio) ? "auto" : aspectRatio;
            foreach (var item in CB_AspectRatio.Items)
            {
                // Matches on the item's Tag, not its displayed text, ignoring case.
                if (item is ComboBoxItem combo && string.Equals(combo.Tag?.ToString(), target, System.StringComparison.OrdinalIgnoreCase))
                {
                    CB_AspectRatio.SelectedItem = combo;
                    return;
                }
            }
        }

        private void showUploadPreview(bool isShow = true)
        {
            // The preview is shown only if the first file still exists. Otherwise the whole
            // selection is cleared, not just the preview.
            isShow = isShow && File.Exists(selected_upfile);
            if (!isShow)
            {
                selected_upfile = "";
                selectedImageFiles.Clear();
            }
            Img_UploadPreview.Source = isShow ? ImageUtils.getImageSource(selected_upfile) : null;
            Img_UploadPreview.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
            // The clear button shows exactly when the preview does, and the select prompt shows
            // when it doesn't.
            Btn_ClearImage.Visibility = Img_UploadPreview.Visibility;
            SP_Select.Visibility = isShow ? Visibility.Hidden : Visibility.Visible;
        }

        private void setImage(string img_file)
        {
            // A single pick replaces every previously selected image.
            SetSkillInputImages(new[] { img_file });
        }

        /// <summary>
        /// The skills composer's images: existing files, up to four; the first is previewed.
        /// </summary>
        public void SetSkillInputImages(IEnumerable<string> imagePaths)
        {
            // Missing files go first, then case-insensitive duplicates, then everything past four.
            // For a.png, A.PNG, gone.png, b, c, d this keeps a.png, b, c, d.
            selectedImageFiles = imagePaths.Where(File.Exists).Distinct(System.StringComparer.OrdinalIgnoreCase).Take(MAX_IMAGES).ToList();
            selected_upfile = selectedImageFiles.FirstOrDefault() ?? "";
            showUploadPreview();
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected) setImage(filename);
            });
        }

        private void Btn_Paste_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string imgPath = SysUtils.PasteImage();
            // A null path means the clipboard gave no image, and the selection stays as it is.
            if (imgPath != null) setImage(imgPath);
        }

        private void Btn_ClearImage_Click(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted as a copy.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is used, and setImage discards it if it doesn't
                // exist.
                setImage(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
            }
        }
    }
}
