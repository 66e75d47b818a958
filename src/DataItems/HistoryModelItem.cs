/*
 * Represents one saved 3D model file in a history list, with a display title for its model type
 * and an optional preview picture found next to the file. The constructor does all the work: it
 * reads the file name, folder and last write time from disk, picks a preview path by model type,
 * and loads the image only when that file exists. Only PreviewImagePath and PreviewImage raise
 * PropertyChanged, so bindings update when either is replaced later; the other properties are
 * plain.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class HistoryModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string previewImagePath { get; set; } = "";
        public string PreviewImagePath
        {
            get { return previewImagePath; }
            set
            {
                if (previewImagePath != value)
                {
                    previewImagePath = value;
                    OnPropertyChanged();
                }
            }
        }

        public BitmapImage? previewImage { get; set; }
        public BitmapImage? PreviewImage
        {
            get { return previewImage; }
            set
            {
                if (previewImage != value)
                {
                    previewImage = value;
                    OnPropertyChanged();
                }
            }
        }

        public string? FileName { get; set; }

        public string? FileNameNoExt { get; set; }

        public string? FilePath { get; set; }

        public string? ModelType { get; set; }
        public string ModelTypeTitle { get; set; } = "";

        /// <summary>
        /// The DateTime.Now default is overwritten in the constructor by the file's last write
        /// time.
        /// </summary>
        public DateTime ModifyTime { get; set; } = DateTime.Now;

        public HistoryModelItem(string file, string modelType)
        {
            this.FilePath = file;
            this.FileName = Path.GetFileName(file);
            this.FileNameNoExt = Path.GetFileNameWithoutExtension(file);
            this.ModelType = modelType;
            this.ModelTypeTitle = GetModelTypeTitle(modelType);
            this.ModifyTime = File.GetLastWriteTime(file);

            // For these seven types the preview sits beside the model and shares its name without
            // extension, e.g. C:\out\car.glb gives C:\out\car.png. A null from GetDirectoryName,
            // for a path with no folder part, falls back to "" so Combine yields just the png
            // name.
            if (ModelType.Equals(ThreeDModelTypes.Tripo3D)
                || ModelType.Equals(ThreeDModelTypes.Runpod)
                || ModelType.Equals(ThreeDModelTypes.FalTrellis)
                || ModelType.Equals(ThreeDModelTypes.SamBody)
                || ModelType.Equals(ThreeDModelTypes.HunyuanTurbo)
                || ModelType.Equals(ThreeDModelTypes.FalTrellisMulti)
                || ModelType.Equals(ThreeDModelTypes.MultiObjects)
                )
            {
                PreviewImagePath = Path.Combine(Path.GetDirectoryName(file) ?? "", FileNameNoExt + ".png");
            }
            else if (ModelType.Equals(ThreeDModelTypes.RelicateMesh)
                || ModelType.Equals(ThreeDModelTypes.StableFast3D))
            {
                // These two types keep the extension in the preview name: car.glb first tries
                // car.glb_thumb.png, then falls back to car.glb.png if the thumbnail is absent.
                // Any other model type leaves PreviewImagePath as "", which File.Exists rejects,
                // so no preview is loaded.
                PreviewImagePath = Path.Combine(Path.GetDirectoryName(file) ?? "", FileName + "_thumb.png");
                if (!File.Exists(PreviewImagePath))
                {
                    PreviewImagePath = Path.Combine(Path.GetDirectoryName(file) ?? "", FileName + ".png");
                }
            }

            // Loading only when the file exists leaves PreviewImage null for a missing preview
            // instead of handing a bad path to ImageUtils.getImageSource.
            if (File.Exists(PreviewImagePath))
            {
                PreviewImage = ImageUtils.getImageSource(PreviewImagePath);
            }
        }

        /// <summary>
        /// Maps each ThreeDModelTypes key to its display title by exact string comparison; an
        /// unknown key is returned unchanged as its own title, and null becomes "".
        /// </summary>
        private static string GetModelTypeTitle(string modelType)
        {
            if (modelType == ThreeDModelTypes.RelicateMesh)
                return ThreeDModelTypes.RelicateMeshTitle;
            if (modelType == ThreeDModelTypes.Tripo3D)
                return ThreeDModelTypes.Tripo3DTitle;
            if (modelType == ThreeDModelTypes.StableFast3D)
                return ThreeDModelTypes.StableFast3DTitle;
            if (modelType == ThreeDModelTypes.Runpod)
                return ThreeDModelTypes.RunpodTitle;
            if (modelType == ThreeDModelTypes.SamBody)
                return ThreeDModelTypes.SamBodyTitle;
            if (modelType == ThreeDModelTypes.FalTrellis)
                return ThreeDModelTypes.FalTrellisTitle;
            if (modelType == ThreeDModelTypes.HunyuanTurbo)
                return ThreeDModelTypes.HunyuanTurboTitle;
            if (modelType == ThreeDModelTypes.FalTrellisMulti)
                return ThreeDModelTypes.FalTrellisMultiTitle;
            if (modelType == ThreeDModelTypes.MultiObjects)
                return ThreeDModelTypes.MultiObjectsTitle;
            return modelType ?? "";
        }
    }
}
