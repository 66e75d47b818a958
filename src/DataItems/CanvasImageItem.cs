/*
 * Represents one image placed on a canvas for WPF binding: its position, size, file path or
 * bitmap, prompt, selection and loading state, each raising PropertyChanged when changed to a
 * different value. Items are either uploads or generated results, and a generated item keeps the
 * Id of the item it came from in ParentId. CreateUpload and CreateGenerating build the two kinds;
 * the second starts as a loading placeholder with no image path or bitmap.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    public class CanvasImageItem : INotifyPropertyChanged
    {
        private System.Windows.Point location;
        private string imagePath;
        private BitmapSource imageSource;
        private string prompt;
        private bool isSelected;
        private bool isLoading;
        private string loadingStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each instance gets a fresh GUID string at construction. Id and ParentId raise no change
        /// notification, so bindings to them do not refresh if they are reassigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public System.Windows.Point Location
        {
            get { return location; }
            // Point is a struct, so the guard compares coordinates, and moving to the same X and Y
            // raises nothing.
            set { if (location != value) { location = value; OnPropertyChanged(nameof(Location)); } }
        }

        /// <summary>
        /// New items measure 300 by 300 until resized.
        /// </summary>
        private double width = 300;
        public double Width
        {
            get { return width; }
            set { if (width != value) { width = value; OnPropertyChanged(nameof(Width)); } }
        }

        private double height = 300;
        public double Height
        {
            get { return height; }
            set { if (height != value) { height = value; OnPropertyChanged(nameof(Height)); } }
        }

        public string ImagePath
        {
            get { return imagePath; }
            set { if (imagePath != value) { imagePath = value; OnPropertyChanged(nameof(ImagePath)); } }
        }

        public BitmapSource ImageSource
        {
            get { return imageSource; }
            set { if (imageSource != value) { imageSource = value; OnPropertyChanged(nameof(ImageSource)); } }
        }

        public string Prompt
        {
            get { return prompt; }
            set { if (prompt != value) { prompt = value; OnPropertyChanged(nameof(Prompt)); } }
        }

        private string sourceType = "upload";
        public string SourceType
        {
            get { return sourceType; }
            // IsGenerated is computed from SourceType, so its change is announced here as well;
            // without the second call, a binding to IsGenerated would keep its old value.
            set { if (sourceType != value) { sourceType = value; OnPropertyChanged(nameof(SourceType)); OnPropertyChanged(nameof(IsGenerated)); } }
        }

        /// <summary>
        /// Only the exact text "generated" counts; "upload" and any other value read as false.
        /// </summary>
        public bool IsGenerated => SourceType == "generated";

        public string ParentId { get; set; }

        private DateTime createTime = DateTime.Now;
        public DateTime CreateTime
        {
            get { return createTime; }
            set { if (createTime != value) { createTime = value; OnPropertyChanged(nameof(CreateTime)); } }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { if (isSelected != value) { isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        public bool IsLoading
        {
            get { return isLoading; }
            set { if (isLoading != value) { isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
        }

        public string LoadingStatus
        {
            get { return loadingStatus; }
            set { if (loadingStatus != value) { loadingStatus = value; OnPropertyChanged(nameof(LoadingStatus)); } }
        }

        /// <summary>
        /// The object initializer runs the setters, but no handler can be attached yet, so these
        /// notifications reach no one.
        /// </summary>
        public static CanvasImageItem CreateUpload(string imagePath, System.Windows.Point location)
        {
            return new CanvasImageItem
            {
                ImagePath = imagePath,
                Location = location,
                SourceType = "upload",
                CreateTime = DateTime.Now
            };
        }

        /// <summary>
        /// Builds a placeholder in which IsLoading is true and LoadingStatus holds the Chinese
        /// "generating" text, while ImagePath and ImageSource stay null.
        /// </summary>
        public static CanvasImageItem CreateGenerating(System.Windows.Point location, string parentId, string prompt)
        {
            return new CanvasImageItem
            {
                Location = location,
                SourceType = "generated",
                ParentId = parentId,
                Prompt = prompt,
                IsLoading = true,
                LoadingStatus = "生成中...",
                CreateTime = DateTime.Now
            };
        }
    }
}
