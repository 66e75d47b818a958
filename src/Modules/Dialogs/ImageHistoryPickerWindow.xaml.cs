/*
 * Shows a dialog that lets the user pick one image from several history sources, filtered by a
 * file filter, and returns its path in SelectedImagePath with a true DialogResult. On load it
 * snapshots the main window's live image list, then builds the choices on a background task from
 * that snapshot, two history stores and two folder scans. AddChoice is the single gate every
 * source passes through, dropping missing or disallowed files. The merged list is de-duplicated by
 * path, sorted newest first, capped at 200 and copied into the bound HistoryImages collection.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Dialogs
{
    public partial class ImageHistoryPickerWindow : Window
    {
        /// <summary>
        /// Filter string handed to ImageInputSourcePicker.IsAllowedImage for every candidate, so it
        /// decides which file types reach the list.
        /// </summary>
        private readonly string fileFilter;

        public string SelectedImagePath { get; private set; }

        /// <summary>
        /// Bound through DataContext = this; it is filled only once, after the background load
        /// returns.
        /// </summary>
        public ObservableCollection<ImageHistoryChoice> HistoryImages { get; } = new();

        public ImageHistoryPickerWindow(string fileFilter)
        {
            InitializeComponent();
            this.fileFilter = fileFilter;
            DataContext = this;
            // Choices are loaded on Loaded rather than in the constructor, so the window can
            // appear with its loading panel first.
            Loaded += ImageHistoryPickerWindow_Loaded;
        }

        private async void ImageHistoryPickerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the load run at most once, even if the window raises Loaded
            // again.
            Loaded -= ImageHistoryPickerWindow_Loaded;
            // The snapshot is taken before Task.Run, so the background work reads plain copies
            // rather than the live ImageItems collection.
            var activeHistory = CaptureActiveHistory();
            IReadOnlyList<ImageHistoryChoice> items;
            try
            {
                items = await Task.Run(() => LoadHistoryChoices(activeHistory));
            }
            catch (Exception ex)
            {
                // Any load failure is only traced, and the dialog then shows its empty panel
                // instead of an error.
                Trace.WriteLine("[ImageInput] History load failed: " + ex.Message);
                items = Array.Empty<ImageHistoryChoice>();
            }

            // This runs after the await on the window's context, so adding to the bound collection
            // happens where the ListBox expects it.
            foreach (var item in items)
            {
                HistoryImages.Add(item);
            }

            LoadingPanel.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = HistoryImages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static IReadOnlyList<HistoryImageSnapshot> CaptureActiveHistory()
        {
            try
            {
                var saveImages = MainWindow.Instance?.M_SaveImages;
                if (saveImages == null)
                {
                    return Array.Empty<HistoryImageSnapshot>();
                }

                // Video items are skipped. The original file is preferred over the item's own path
                // when it still exists, while the item's path is kept as the preview.
                return saveImages.ImageItems
                    .Where(item => item != null && !item.IsVideo)
                    .Select(item => new HistoryImageSnapshot
                    {
                        ImagePath = !string.IsNullOrWhiteSpace(item.OriginalPath) && File.Exists(item.OriginalPath)
                            ? item.OriginalPath
                            : item.Path,
                        PreviewPath = item.Path,
                        Title = string.IsNullOrWhiteSpace(item.TaskId)
                            ? Path.GetFileNameWithoutExtension(item.Path)
                            : item.TaskId,
                        Timestamp = item.AddTime
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                // A failed snapshot yields an empty list, so the other history sources still load.
                Trace.WriteLine("[ImageInput] Active History snapshot failed: " + ex.Message);
                return Array.Empty<HistoryImageSnapshot>();
            }
        }

        /// <summary>
        /// The five sources are added in a fixed order: active history, edit history, render
        /// history, the save folder, then its cloud_cache subfolder.
        /// </summary>
        private IReadOnlyList<ImageHistoryChoice> LoadHistoryChoices(IReadOnlyList<HistoryImageSnapshot> activeHistory)
        {
            var choices = new List<ImageHistoryChoice>();

            foreach (var item in activeHistory ?? Array.Empty<HistoryImageSnapshot>())
            {
                AddChoice(choices, item.ImagePath, item.PreviewPath, item.Title, string.Empty, item.Timestamp);
            }

            foreach (var item in EditHistoryStore.GetHistoryItems())
            {
                AddChoice(choices, item.OutputImagePath, item.PreviewImagePath, item.ToolTitle, item.PromptPreview, item.Timestamp);
            }

            foreach (var item in RenderHistoryStore.GetHistoryItems())
            {
                AddChoice(choices, item.OutputImagePath, item.ThumbnailPath, item.ModelName, item.PromptPreview, item.Timestamp);
            }

            string historyDirectory = Config.get().SaveImgPath;
            AddDirectoryChoices(choices, historyDirectory);
            AddDirectoryChoices(choices, Path.Combine(historyDirectory, "cloud_cache"));

            // The GroupBy ignores path case and keeps the newest entry per path. For example, the
            // same file at timestamp 100 from active history and 150 from a folder scan keeps the
            // 150 entry. On equal timestamps the stable sort keeps whichever source was added
            // first.
            return choices
                .GroupBy(item => item.ImagePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.Timestamp).First())
                .OrderByDescending(item => item.Timestamp)
                .Take(200)
                .ToList();
        }

        /// <summary>
        /// Scanned files have no metadata, so the file name serves as the title and the file's last
        /// write time as the timestamp.
        /// </summary>
        private void AddDirectoryChoices(ICollection<ImageHistoryChoice> choices, string historyDirectory)
        {
            foreach (var imagePath in ImageUtils.ScanImageFiles(historyDirectory))
            {
                AddChoice(choices, imagePath, imagePath, Path.GetFileNameWithoutExtension(imagePath), string.Empty, GetFileTimestamp(imagePath));
            }
        }

        /// <summary>
        /// Returns Unix seconds of the last write time, or 0 if the time can't be read. With 0,
        /// such a file sorts last and DisplayTime shows empty.
        /// </summary>
        private static long GetFileTimestamp(string imagePath)
        {
            try
            {
                return ((DateTimeOffset)File.GetLastWriteTimeUtc(imagePath)).ToUnixTimeSeconds();
            }
            catch
            {
                return 0;
            }
        }

        private void AddChoice(ICollection<ImageHistoryChoice> choices, string imagePath, string previewPath, string title, string promptPreview, long timestamp)
        {
            // Missing files and types rejected by fileFilter are dropped here, so no source can
            // add them.
            if (!File.Exists(imagePath) || !ImageInputSourcePicker.IsAllowedImage(imagePath, fileFilter))
            {
                return;
            }

            // A missing preview falls back to the image itself, and a blank title falls back to
            // the file name with its extension.
            choices.Add(new ImageHistoryChoice
            {
                ImagePath = imagePath,
                PreviewPath = File.Exists(previewPath) ? previewPath : imagePath,
                Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileName(imagePath) : title,
                PromptPreview = promptPreview ?? string.Empty,
                Timestamp = timestamp
            });
        }

        private void LB_HistoryImages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConfirmSelection();
        }

        private void LB_HistoryImages_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SelectButton.IsEnabled = LB_HistoryImages.SelectedItem is ImageHistoryChoice;
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is not held, so that case
        /// is checked first and also caught.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                DragMove();
            }
            catch (InvalidOperationException) { }
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ConfirmSelection()
        {
            // The file is checked again because it may have been removed since the list loaded. If
            // the check fails, the dialog simply stays open.
            if (LB_HistoryImages.SelectedItem is not ImageHistoryChoice choice || !File.Exists(choice.ImagePath))
            {
                return;
            }

            SelectedImagePath = choice.ImagePath;
            DialogResult = true;
        }
    }

    /// <summary>
    /// A plain copy of one active history entry, made before the background load.
    /// </summary>
    internal sealed class HistoryImageSnapshot
    {
        public string ImagePath { get; set; }
        public string PreviewPath { get; set; }
        public string Title { get; set; }
        public long Timestamp { get; set; }
    }

    public sealed class ImageHistoryChoice
    {
        public string ImagePath { get; set; }
        public string PreviewPath { get; set; }
        public string Title { get; set; }
        public string PromptPreview { get; set; }
        public long Timestamp { get; set; }

        /// <summary>
        /// Formats Unix seconds as local MM-dd HH:mm. Zero or negative values give empty text, and
        /// values past the DateTimeOffset range also give empty text instead of throwing.
        /// </summary>
        public string DisplayTime
        {
            get
            {
                try
                {
                    return Timestamp > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime.ToString("MM-dd HH:mm")
                        : string.Empty;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return string.Empty;
                }
            }
        }
    }
}
