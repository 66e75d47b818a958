/*
 * Binds one image entry in a selectable list, either a local file (Path) or a cloud result
 * (CloudUrl, TaskId, AddTime, IsVideo). Every settable property except SelectedIdx raises
 * PropertyChanged only when its value actually changes, and Source also notifies IsCloudImage
 * since that value is computed from it. Selection is shown purely through BorderThickness and
 * BorderColor, which SetSelected switches between two theme styles; passing the list makes it
 * single-select.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class ImageItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private string path { get; set; }

        /// <summary>
        /// Plain property with no change notification.
        /// </summary>
        public int SelectedIdx { get; set; }
        public string Path
        {
            get { return path; }
            set
            {
                if (path != value)
                {
                    path = value;
                    OnPropertyChanged();
                }
            }
        }

        private string originalPath { get; set; }
        public string OriginalPath
        {
            get { return originalPath; }
            set
            {
                if (originalPath != value)
                {
                    originalPath = value;
                    OnPropertyChanged();
                }
            }
        }

        private string source { get; set; } = "local";
        public string Source
        {
            get { return source; }
            set
            {
                if (source != value)
                {
                    source = value;
                    OnPropertyChanged();
                    // IsCloudImage has no setter of its own, so its change must be announced here
                    // for bindings to refresh.
                    OnPropertyChanged("IsCloudImage");
                }
            }
        }

        /// <summary>
        /// True only for the exact string "cloud"; the constructors set either "local" or "cloud".
        /// </summary>
        public bool IsCloudImage => Source == "cloud";

        private string cloudUrl { get; set; }
        public string CloudUrl
        {
            get { return cloudUrl; }
            set
            {
                if (cloudUrl != value)
                {
                    cloudUrl = value;
                    OnPropertyChanged();
                }
            }
        }

        private string taskId { get; set; }
        public string TaskId
        {
            get { return taskId; }
            set
            {
                if (taskId != value)
                {
                    taskId = value;
                    OnPropertyChanged();
                }
            }
        }

        private long addTime { get; set; }
        public long AddTime
        {
            get { return addTime; }
            set
            {
                if (addTime != value)
                {
                    addTime = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool isVideo { get; set; }
        public bool IsVideo
        {
            get { return isVideo; }
            set
            {
                if (isVideo != value)
                {
                    isVideo = value;
                    OnPropertyChanged();
                }
            }
        }

        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush borderColor { get; set; }

        public SolidColorBrush BorderColor
        {
            get { return borderColor; }
            set
            {
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Local entry: Source is "local" while CloudUrl and TaskId stay null. The border starts in
        /// the same unselected style that SetSelected(false) applies.
        /// </summary>
        public ImageItem(string path = "", int selectedIdx = 0)
        {
            this.Path = path;
            this.SelectedIdx = selectedIdx;
            Source = "local";
            this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            this.BorderThickness = ThemeUtils.getThickness("THI_2");
        }

        /// <summary>
        /// Cloud entry: Path and OriginalPath stay null, so getFileName returns null for it.
        /// </summary>
        public ImageItem(string cloudUrl, string taskId, long addTime, bool isVideo = false, int selectedIdx = 0)
        {
            this.CloudUrl = cloudUrl;
            this.TaskId = taskId;
            this.AddTime = addTime;
            this.IsVideo = isVideo;
            this.Source = "cloud";
            this.SelectedIdx = selectedIdx;
            BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            BorderThickness = ThemeUtils.getThickness("THI_2");
        }

        public string getFileName()
        {
            return System.IO.Path.GetFileName(Path);
        }

        /// <summary>
        /// Resets every item in imageItems, this one included if present, to the unselected style
        /// and then applies this item's own state, leaving at most this one selected. The inner
        /// calls pass null so they do not loop over the list again.
        /// </summary>
        public void SetSelected(bool isSelected, ObservableCollection<ImageItem> imageItems = null)
        {
            if (imageItems != null)
            {
                foreach (var item in imageItems)
                {
                    item.SetSelected(false, null);
                }
            }
            if (isSelected)
            {
                // The selected width is a fixed 3 on all sides, not a theme value.
                BorderThickness = new Thickness(3);
                BorderColor = ThemeUtils.getSolidColorBrush("SCB_17");
            }
            else
            {
                BorderThickness = ThemeUtils.getThickness("THI_2");
                BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            }
        }
    }
}
