using System;
using System.Collections.Generic;
using System.IO;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// How an image is shrunk and encoded before it is uploaded.
    /// </summary>
    public class ImageUploadPolicy
    {
        /// <summary>
        /// Pixel target for the image's longer side; ScaleMode decides how it is applied. It is
        /// zero unless set, and every named policy sets it.
        /// </summary>
        public int LongSide { get; set; }
        public ImageUploadScaleMode ScaleMode { get; set; } = ImageUploadScaleMode.MaximumLongSide;
        public ImageUploadFileFormat FileFormat { get; set; } = ImageUploadFileFormat.Jpeg;
        /// <summary>
        /// A limit in bytes; 10 * MB is 10,485,760.
        /// </summary>
        public long MaxBytes { get; set; }
        /// <summary>
        /// No named policy changes this, so all of them encode JPEG at quality 90.
        /// </summary>
        public int JpegQuality { get; set; } = 90;
    }

    /// <summary>
    /// The named policies; the name tells the long side and the format.
    /// </summary>
    public static class ImageUploadPolicies
    {
        /// <summary>
        /// 1024 * 1024 = 1,048,576. Because MB is a long, products like 10 * MB are worked out in
        /// long.
        /// </summary>
        private const long MB = 1024 * 1024;

        /// <summary>
        /// No named policy passes a mode, so every one of them uses MaximumLongSide.
        /// </summary>
        private static ImageUploadPolicy Make(int longSide, ImageUploadFileFormat format, long maxBytes, ImageUploadScaleMode mode = ImageUploadScaleMode.MaximumLongSide)
        {
            return new ImageUploadPolicy { LongSide = longSide, FileFormat = format, MaxBytes = maxBytes, ScaleMode = mode };
        }

        /// <summary>
        /// Default, ThreeD and Nano hold equal values but are separate objects. Changing one leaves
        /// the others alone, and comparing them by reference gives false.
        /// </summary>
        public static readonly ImageUploadPolicy Default = Make(2048, ImageUploadFileFormat.PreserveJpegOrPng, 10 * MB);
        public static readonly ImageUploadPolicy ThreeD = Make(2048, ImageUploadFileFormat.PreserveJpegOrPng, 10 * MB);
        public static readonly ImageUploadPolicy MaximumPreserve2048 = Make(2048, ImageUploadFileFormat.PreserveSourceWhenPossible, 10 * MB);
        public static readonly ImageUploadPolicy EditJpeg1024 = Make(1024, ImageUploadFileFormat.Jpeg, 5 * MB);
        public static readonly ImageUploadPolicy EditJpeg1536 = Make(1536, ImageUploadFileFormat.Jpeg, 5 * MB);
        public static readonly ImageUploadPolicy EditPng1024 = Make(1024, ImageUploadFileFormat.Png, 8 * MB);
        public static readonly ImageUploadPolicy EditPng1536 = Make(1536, ImageUploadFileFormat.Png, 8 * MB);
        public static readonly ImageUploadPolicy RenderJpeg2048 = Make(2048, ImageUploadFileFormat.Jpeg, 8 * MB);
        public static readonly ImageUploadPolicy Render1204 = Make(1204, ImageUploadFileFormat.Jpeg, 5 * MB);
        public static readonly ImageUploadPolicy WindowRender = Make(1536, ImageUploadFileFormat.Jpeg, 5 * MB);
        public static readonly ImageUploadPolicy Video = Make(1920, ImageUploadFileFormat.Jpeg, 8 * MB);
        public static readonly ImageUploadPolicy Nano = Make(2048, ImageUploadFileFormat.PreserveJpegOrPng, 10 * MB);
        public static readonly ImageUploadPolicy Analysis = Make(1024, ImageUploadFileFormat.Jpeg, 4 * MB);
        public static readonly ImageUploadPolicy AgentAttachment = Make(1536, ImageUploadFileFormat.Jpeg, 5 * MB);
    }

    /// <summary>
    /// An image ready to upload; a file made for the upload is deleted on Dispose, the user's own never.
    /// </summary>
    public sealed class PreparedUploadImage : IDisposable
    {
        public string FilePath { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsTemporary { get; private set; }

        public PreparedUploadImage(string filePath, int width, int height, bool isTemporary)
        {
            FilePath = filePath;
            Width = width;
            Height = height;
            IsTemporary = isTemporary;
        }

        /// <summary>
        /// A failed delete is swallowed and the file stays on disk. IsTemporary is cleared either
        /// way, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (IsTemporary)
            {
                try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
                IsTemporary = false;
            }
        }
    }

    /// <summary>
    /// A form whose image fields point at prepared files; Dispose removes those files.
    /// </summary>
    public sealed class PreparedImageUploadForm : IDisposable
    {
        public Dictionary<string, object> FormData { get; private set; }
        public List<PreparedUploadImage> Images { get; private set; }

        public PreparedImageUploadForm(Dictionary<string, object> formData, List<PreparedUploadImage> images)
        {
            FormData = formData;
            Images = images;
        }

        /// <summary>
        /// Only the image files are released; FormData is left as it is.
        /// </summary>
        public void Dispose()
        {
            foreach (PreparedUploadImage image in Images)
            {
                image.Dispose();
            }
        }
    }
}
