/*
 * Turns image files chosen for upload into files that fit an ImageUploadPolicy. Prepare decodes
 * the source and works out a target size from the policy's long side. It then either hands back
 * the original path or writes a scaled JPEG or PNG copy into a cache folder, retrying until the
 * copy fits MaxBytes. PrepareForm runs Prepare on each file entry of a request's form dictionary,
 * picking a policy per field from an optional policy map or a default for image-like paths, and
 * swaps in the prepared paths. Output format is chosen from the file's leading bytes, while
 * LooksLikeImage looks only at the extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Utils
{
    internal static class RequestImagePreprocessor
    {
        /// <summary>
        /// Floor for the long side while EncodeWithinLimits keeps shrinking; once the long side is
        /// at or below it, the loop stops and the call fails.
        /// </summary>
        private const int MinimumLongSide = 128;

        /// <summary>
        /// Decides by extension only, ignoring case; a null, empty or whitespace path, or one with
        /// no listed extension, gives false. PrepareForm uses this to give unlisted files the
        /// default policy.
        /// </summary>
        internal static bool LooksLikeImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg":
                case ".png":
                case ".gif":
                case ".bmp":
                case ".tif":
                case ".jpeg":
                case ".jfif":
                case ".webp":
                case ".avif":
                case ".tiff":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the source path unchanged, with the last flag false, when no resizing is needed
        /// and the file already fits; otherwise it writes a new file and returns that with the flag
        /// true. A blank cacheDirectory falls back to a folder under the system temp path. Throws
        /// on a null policy, a missing or empty file, an image that cannot be decoded, or when no
        /// encoding fits the limit.
        /// </summary>
        internal static PreparedUploadImage Prepare(string sourcePath, ImageUploadPolicy policy, string cacheDirectory = null)
        {
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new FileNotFoundException("图片文件不存在，请重新选择图片", sourcePath);
            }

            FileInfo sourceInfo = new FileInfo(sourcePath);
            if (sourceInfo.Length <= 0)
            {
                throw new InvalidOperationException("图片文件为空，请重新选择图片");
            }

            BitmapSource source = ImageUtils.getImageSource(sourcePath);
            if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0)
            {
                throw new InvalidOperationException("无法读取图片，请选择有效的图片文件");
            }

            // The scale maps the longer side onto policy.LongSide: a 4000x3000 image with LongSide
            // 2000 gives 0.5 and 2000x1500. Under any other scale mode the scale may exceed 1, so
            // a 1000x500 image with LongSide 2000 becomes 2000x1000.
            int sourceLongSide = Math.Max(source.PixelWidth, source.PixelHeight);
            double scale = (double)policy.LongSide / sourceLongSide;
            // MaximumLongSide caps the scale at 1 so small images are never enlarged.
            if (policy.ScaleMode == ImageUploadScaleMode.MaximumLongSide)
            {
                scale = Math.Min(1d, scale);
            }

            // Rounded, with a floor of one pixel, so a very thin image never gets a zero
            // dimension; comparing these sizes with the source tells whether any scaling is
            // needed.
            int initialWidth = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
            int initialHeight = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));

            // First shortcut: under PreserveSourceWhenPossible, any decodable format passes
            // through untouched when the size is unchanged and the file is within MaxBytes, even
            // one that is neither JPEG nor PNG.
            if (policy.FileFormat == ImageUploadFileFormat.PreserveSourceWhenPossible &&
                source.PixelWidth == initialWidth &&
                source.PixelHeight == initialHeight &&
                sourceInfo.Length <= policy.MaxBytes)
            {
                return new PreparedUploadImage(sourcePath, source.PixelWidth, source.PixelHeight, false);
            }

            ImageUploadFileFormat outputFormat = ResolveOutputFormat(sourcePath, policy.FileFormat);
            // Second shortcut: the source is reused only if its bytes already match the resolved
            // JPEG or PNG output, so a PNG under a Jpeg policy is still re-encoded even when it is
            // small enough.
            if (SourceMatchesFormat(sourcePath, outputFormat) &&
                source.PixelWidth == initialWidth &&
                source.PixelHeight == initialHeight &&
                sourceInfo.Length <= policy.MaxBytes)
            {
                return new PreparedUploadImage(sourcePath, source.PixelWidth, source.PixelHeight, false);
            }

            string outputDirectory = string.IsNullOrWhiteSpace(cacheDirectory)
                ? Path.Combine(Path.GetTempPath(), "designtoolbox-image-upload")
                : cacheDirectory;
            Directory.CreateDirectory(outputDirectory);
            string extension = outputFormat == ImageUploadFileFormat.Jpeg ? ".jpg" : ".png";
            // A fresh GUID name on each call keeps repeated or concurrent preparations from
            // writing to the same file.
            string outputPath = Path.Combine(outputDirectory, "upload_" + Guid.NewGuid().ToString("N") + extension);

            try
            {
                return EncodeWithinLimits(source, initialWidth, initialHeight, outputPath, outputFormat, policy);
            }
            catch
            {
                // Any failure while encoding triggers an attempt to remove the partial output
                // before the exception is rethrown.
                TryDelete(outputPath);
                throw;
            }
        }

        /// <summary>
        /// Works on a shallow copy of the form, so the caller's dictionary keeps its entries; the
        /// returned form has the policy entry removed and the file entry replaced. If present, the
        /// policy entry must be a Dictionary&lt;string, ImageUploadPolicy&gt;, and the file entry
        /// must be a Dictionary&lt;string, object&gt; of field name to path; any other type throws.
        /// </summary>
        internal static PreparedImageUploadForm PrepareForm(Dictionary<string, object> formData)
        {
            if (formData == null)
            {
                throw new ArgumentNullException(nameof(formData));
            }

            Dictionary<string, object> preparedForm = new Dictionary<string, object>(formData);
            List<PreparedUploadImage> preparedImages = new List<PreparedUploadImage>();

            try
            {
                Dictionary<string, ImageUploadPolicy> policies = null;
                // The policy map is a control entry, not form data, so it is removed before the
                // form is returned.
                if (preparedForm.TryGetValue("_IMAGE_POLICIES_", out object policyPayload))
                {
                    policies = policyPayload as Dictionary<string, ImageUploadPolicy>;
                    if (policies == null)
                    {
                        throw new InvalidOperationException("图片上传策略格式无效");
                    }
                    preparedForm.Remove("_IMAGE_POLICIES_");
                }

                // Without a file entry there is nothing to prepare, and the form comes back with
                // only the policy entry removed.
                if (!preparedForm.TryGetValue("_FILE_", out object filePayload))
                {
                    return new PreparedImageUploadForm(preparedForm, preparedImages);
                }

                Dictionary<string, object> originalFiles = filePayload as Dictionary<string, object>;
                if (originalFiles == null)
                {
                    throw new InvalidOperationException("上传文件参数格式无效");
                }

                Dictionary<string, object> preparedFiles = new Dictionary<string, object>(originalFiles);
                foreach (KeyValuePair<string, object> file in originalFiles)
                {
                    // A null value becomes an empty path, which LooksLikeImage rejects; that field
                    // is skipped unless a policy names it, in which case Prepare throws
                    // FileNotFoundException.
                    string path = file.Value == null ? "" : file.Value.ToString();
                    ImageUploadPolicy policy = FindPolicy(policies, file.Key);
                    // A field with no explicit or wildcard policy is prepared only if its
                    // extension looks like an image; other files pass through with their original
                    // path.
                    if (policy == null && LooksLikeImage(path))
                    {
                        policy = ImageUploadPolicies.Default;
                    }
                    if (policy == null)
                    {
                        continue;
                    }

                    PreparedUploadImage preparedImage = Prepare(path, policy);
                    preparedImages.Add(preparedImage);
                    // The loop enumerates originalFiles but writes into the copy, so the
                    // dictionary being enumerated is not modified during the loop.
                    preparedFiles[file.Key] = preparedImage.FilePath;
                }

                preparedForm["_FILE_"] = preparedFiles;
                return new PreparedImageUploadForm(preparedForm, preparedImages);
            }
            catch
            {
                // If any file fails, the images already prepared are disposed in reverse order
                // before the exception propagates, so the caller never receives a partial set.
                for (int i = preparedImages.Count - 1; i >= 0; i--)
                {
                    preparedImages[i].Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// An exact field-name match wins over the "*" wildcard entry. With no map, or with neither
        /// key present, the result is null and the caller falls back to the extension check.
        /// </summary>
        private static ImageUploadPolicy FindPolicy(Dictionary<string, ImageUploadPolicy> policies, string fieldName)
        {
            if (policies == null)
            {
                return null;
            }

            if (policies.TryGetValue(fieldName, out ImageUploadPolicy policy))
            {
                return policy;
            }

            if (policies.TryGetValue("*", out policy))
            {
                return policy;
            }

            return null;
        }

        /// <summary>
        /// Makes at most 24 encode attempts. After a failed JPEG attempt, quality first drops by
        /// 10, down to 55. Once quality can drop no further, or always for PNG, the size shrinks
        /// and quality resets to max(70, JpegQuality - 10). Example: with JpegQuality 85 the
        /// attempts use 85, 75, 65 and 55, then the image shrinks and encoding restarts at 75.
        /// </summary>
        private static PreparedUploadImage EncodeWithinLimits(
            BitmapSource source,
            int initialWidth,
            int initialHeight,
            string outputPath,
            ImageUploadFileFormat outputFormat,
            ImageUploadPolicy policy)
        {
            int width = initialWidth;
            int height = initialHeight;
            int quality = policy.JpegQuality;

            for (int attempt = 0; attempt < 24; attempt++)
            {
                BitmapSource currentBitmap = CreateScaledBitmap(source, width, height);
                SaveBitmap(currentBitmap, outputPath, outputFormat, quality);
                FileInfo outputInfo = new FileInfo(outputPath);
                // A zero-length output counts as a failure even though it is under the limit.
                if (outputInfo.Length > 0 && outputInfo.Length <= policy.MaxBytes)
                {
                    return new PreparedUploadImage(outputPath, width, height, true);
                }

                if (outputFormat == ImageUploadFileFormat.Jpeg && quality > 55)
                {
                    quality = Math.Max(55, quality - 10);
                    continue;
                }

                int currentLongSide = Math.Max(width, height);
                if (currentLongSide <= MinimumLongSide)
                {
                    break;
                }

                // Each shrink uses 0.85, or a gentler factor near the floor, so the long side
                // lands at about 128 rather than far below it. Examples: 2000x1500 becomes
                // 1700x1275, while a long side of 140 uses 128/140 ≈ 0.914.
                double nextScale = Math.Max((double)MinimumLongSide / currentLongSide, 0.85);
                width = Math.Max(1, (int)Math.Floor(width * nextScale));
                height = Math.Max(1, (int)Math.Floor(height * nextScale));
                quality = Math.Max(70, policy.JpegQuality - 10);
            }

            // Reached after all 24 attempts, or when the long side is already at the floor and the
            // file is still too large.
            throw new InvalidOperationException("图片预处理后仍超过上传体积限制，请换一张图片");
        }

        /// <summary>
        /// Returns the source itself when no scaling is needed, which avoids a transform. Otherwise
        /// the result is frozen so it is immutable and can be shared across threads.
        /// </summary>
        private static BitmapSource CreateScaledBitmap(BitmapSource source, int width, int height)
        {
            if (source.PixelWidth == width && source.PixelHeight == height)
            {
                return source;
            }

            TransformedBitmap scaled = new TransformedBitmap(
                source,
                new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight));
            scaled.Freeze();
            return scaled;
        }

        /// <summary>
        /// JPEG output is flattened onto white first because JPEG carries no alpha channel, while
        /// PNG keeps the bitmap as it is. FileMode.Create overwrites the same path on every retry.
        /// </summary>
        private static void SaveBitmap(BitmapSource source, string outputPath, ImageUploadFileFormat outputFormat, int jpegQuality)
        {
            BitmapEncoder encoder;
            if (outputFormat == ImageUploadFileFormat.Jpeg)
            {
                encoder = new JpegBitmapEncoder { QualityLevel = jpegQuality };
            }
            else
            {
                encoder = new PngBitmapEncoder();
            }

            encoder.Frames.Add(BitmapFrame.Create(outputFormat == ImageUploadFileFormat.Jpeg ? ImageUtils.FlattenOnWhite(source) : source));
            using (FileStream stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Any requested format other than the two preserve modes passes through unchanged. Both
        /// preserve modes pick JPEG for a source whose bytes are JPEG, and PNG for everything else,
        /// such as GIF or WebP sources.
        /// </summary>
        private static ImageUploadFileFormat ResolveOutputFormat(string sourcePath, ImageUploadFileFormat requestedFormat)
        {
            if (requestedFormat != ImageUploadFileFormat.PreserveJpegOrPng &&
                requestedFormat != ImageUploadFileFormat.PreserveSourceWhenPossible)
            {
                return requestedFormat;
            }

            return IsJpeg(sourcePath) ? ImageUploadFileFormat.Jpeg : ImageUploadFileFormat.Png;
        }

        /// <summary>
        /// Checks file content rather than extension, so a PNG named .jpg still counts as PNG.
        /// </summary>
        private static bool SourceMatchesFormat(string sourcePath, ImageUploadFileFormat outputFormat)
        {
            return outputFormat == ImageUploadFileFormat.Jpeg ? IsJpeg(sourcePath) : IsPng(sourcePath);
        }

        private static bool IsJpeg(string path)
        {
            // A file shorter than three bytes, or one that cannot be read, yields a short array
            // and so gives false.
            byte[] header = ReadHeader(path, 3);
            return header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF;
        }

        private static bool IsPng(string path)
        {
            byte[] header = ReadHeader(path, 8);
            return header.Length >= 8 &&
                   header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 &&
                   header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A;
        }

        /// <summary>
        /// Returns at most count bytes from the start of the file. A shorter file yields a shorter
        /// array, and any I/O error yields an empty one, which the signature checks treat as no
        /// match.
        /// </summary>
        private static byte[] ReadHeader(string path, int count)
        {
            try
            {
                byte[] buffer = new byte[count];
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read = stream.Read(buffer, 0, count);
                    if (read == count)
                    {
                        return buffer;
                    }

                    byte[] actual = new byte[read];
                    Array.Copy(buffer, actual, read);
                    return actual;
                }
            }
            catch
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Best-effort cleanup: any error while deleting is ignored, so it cannot replace the
        /// exception that Prepare is rethrowing.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
