/*
 * Prepares a list of image files for upload. Each file is either passed through unchanged or
 * re-encoded as a JPEG in the application's cache folder. The work runs on a thread pool task, one
 * file at a time in input order. It returns one result per input, holding its index and the path
 * to upload. Original files are only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Converts external reference images to a JPEG (long side limited) before upload.
    /// The original file is never modified; a new cache file is produced when needed.
    /// </summary>
    public class ImageUploadPreprocessResult
    {
        /// <summary>
        /// Position of the source in the input list; results are added in the same order, so Index
        /// equals the list position.
        /// </summary>
        public int Index { get; set; }
        public string OriginalPath { get; set; }
        /// <summary>Path that should be uploaded (original or newly created JPEG in cache).</summary>
        public string ReadyPath { get; set; }
        /// <summary>True when a new cache file was created by this run.</summary>
        public bool IsTempFile { get; set; }
    }

    public static class ImageUploadPreprocessor
    {
        /// <summary>
        /// Stops at the first missing file, unreadable size or failed conversion by throwing, so no
        /// partial list is returned. The token is checked before each file and also passed to
        /// Task.Run, so a token cancelled before start yields a cancelled task.
        /// </summary>
        public static Task<List<ImageUploadPreprocessResult>> PrepareAsync(
            IList<string> sourceFiles,
            int maxLongSide,
            string cacheFilePrefix,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                var results = new List<ImageUploadPreprocessResult>();
                var cacheFolder = Path.Combine(SysUtils.GetAppRootPath(), "cache");
                FileUtils.CreateDirectory(cacheFolder);

                for (var i = 0; i < sourceFiles.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var originalPath = sourceFiles[i];
                    if (!File.Exists(originalPath))
                    {
                        throw new FileNotFoundException("图片不存在", originalPath);
                    }

                    // A size of zero or less is treated as unreadable.
                    var longSide = ImageUtils.GetImageLongSide(originalPath);
                    if (longSide <= 0)
                    {
                        throw new InvalidOperationException("无法获取图片尺寸: " + originalPath);
                    }

                    // Only ".jpg" and ".jpeg", in any case, count as JPEG; any other extension, or
                    // none, forces conversion.
                    var extension = Path.GetExtension(originalPath).ToLower();
                    var isJpeg = extension == ".jpg" || extension == ".jpeg";
                    // Example with maxLongSide 2048: a 3000-pixel PNG is resized and converted, a
                    // 1500-pixel PNG is only converted, and a 1500-pixel JPG passes through.
                    var needResize = longSide > maxLongSide;

                    var readyPath = originalPath;
                    var isTempFile = false;

                    if (needResize || !isJpeg)
                    {
                        // The name joins the prefix, the input index and a random suffix from
                        // ComUtils.GenRandNumString(6), so repeated runs with the same prefix
                        // write separate files.
                        var outputPath = Path.Combine(
                            cacheFolder,
                            string.Format("{0}_{1}_{2}.jpg",
                                cacheFilePrefix,
                                i,
                                ComUtils.GenRandNumString(6)));

                        var ok = ImageUtils.ResizeImageByMaxLenAndSave(originalPath, maxLongSide, outputPath);
                        if (!ok)
                        {
                            throw new InvalidOperationException("图片预处理失败，请检查原图后再试");
                        }

                        readyPath = outputPath;
                        isTempFile = true;
                        System.Diagnostics.Trace.WriteLine(string.Format(
                            "✓ ImagePreprocessor: 图片已转换为JPEG - {0} → {1} (原格式: {2}, 需要缩放: {3})",
                            Path.GetFileName(originalPath),
                            Path.GetFileName(readyPath),
                            extension,
                            needResize));
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format(
                            "✓ ImagePreprocessor: 图片无需处理 - {0} (已是JPEG且尺寸合适)",
                            Path.GetFileName(originalPath)));
                    }

                    results.Add(new ImageUploadPreprocessResult
                    {
                        Index = i,
                        OriginalPath = originalPath,
                        ReadyPath = readyPath,
                        IsTempFile = isTempFile
                    });
                }

                return results;
            }, cancellationToken);
        }
    }
}
