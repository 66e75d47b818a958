/*
 * Prepares the primary input image, or one indexed input, for a Trellis run as a JPEG no larger
 * than 1024 pixels on either edge. A .jpg/.jpeg already within bounds passes through untouched.
 * Anything else is redrawn onto a white bitmap, scaled down if needed, and saved at quality 90 to
 * a path from the cache store. The work runs on the thread pool, and any failure other than
 * cancellation or a missing source falls back to the original path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    internal sealed class TrellisJpegInputPreprocessor : IThreeDInputPreprocessor
    {
        private const int MaxSize = 1024;

        private readonly IThreeDCacheStore cacheStore;

        public TrellisJpegInputPreprocessor(IThreeDCacheStore cacheStore)
        {
            this.cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        }

        public Task<PreparedThreeDInput> PrepareAsync(ThreeDRunContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // The public entry point passes no index, so the cache path keeps its base name.
            return PrepareAsync(context, context.InputSnapshot.PrimaryImagePath, null, cancellationToken);
        }

        internal Task<PreparedThreeDInput> PrepareAsync(
            ThreeDRunContext context,
            string sourcePath,
            int? inputIndex,
            CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // The token given to Task.Run only cancels a task that has not started; once Prepare
            // runs, it checks the token only at its top.
            return Task.Run(() => Prepare(context, sourcePath, inputIndex, cancellationToken), cancellationToken);
        }

        private PreparedThreeDInput Prepare(
            ThreeDRunContext context,
            string sourcePath,
            int? inputIndex,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing file throws before the try block, so unlike a decoding error it reaches
            // the caller instead of falling back.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("The Trellis input image does not exist.", sourcePath);

            try
            {
                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                using (Image image = Image.FromFile(sourcePath))
                {
                    bool requiresResize = image.Width > MaxSize || image.Height > MaxSize;
                    // The lowercase conversion above makes this check case-insensitive; a PNG
                    // within bounds is still converted.
                    bool requiresConversion = extension != ".jpg" && extension != ".jpeg";
                    if (!requiresResize && !requiresConversion)
                        return new PreparedThreeDInput(sourcePath, false);

                    string outputPath = cacheStore.GetTemporaryInputPath(context.Key, context.ModeId);
                    // With an index, the base name gets a one-based suffix: index 1 turns name.ext
                    // into name.2.ext, so several inputs of one job get separate files.
                    if (inputIndex != null)
                        outputPath = Path.Combine(Path.GetDirectoryName(outputPath), Path.GetFileNameWithoutExtension(outputPath) + "." + (inputIndex.Value + 1) + Path.GetExtension(outputPath));
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

                    int outputWidth = image.Width;
                    int outputHeight = image.Height;
                    if (requiresResize)
                    {
                        // Preserve the aspect ratio and bound the longest edge together.
                        double scale = Math.Min(MaxSize / (double)outputWidth, MaxSize / (double)outputHeight);
                        // The cast truncates, and the floor of 1 keeps extreme ratios valid:
                        // 100000x50 scales the short edge to 0.512, which would otherwise become
                        // 0.
                        outputWidth = Math.Max(1, (int)(outputWidth * scale));
                        outputHeight = Math.Max(1, (int)(outputHeight * scale));
                    }
                    using (Bitmap output = new Bitmap(outputWidth, outputHeight))
                    using (Graphics graphics = Graphics.FromImage(output))
                    {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        // Filling with white first makes transparent pixels white, since JPEG
                        // stores no alpha.
                        graphics.Clear(Color.White);
                        graphics.DrawImage(image, 0, 0, outputWidth, outputHeight);
                        SaveJpeg(output, outputPath);
                    }
                    return new PreparedThreeDInput(outputPath, true);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general handler below cannot turn it into a
                // fallback.
                throw;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Trellis input preprocessing failed; using the original image: " + ex.Message);
                return new PreparedThreeDInput(sourcePath, false);
            }
        }

        private static void SaveJpeg(Image image, string outputPath)
        {
            // First throws if no JPEG encoder is installed; Prepare's handler catches that and
            // falls back to the source.
            ImageCodecInfo jpegEncoder = ImageCodecInfo.GetImageEncoders()
                .First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                image.Save(outputPath, jpegEncoder, parameters);
            }
        }
    }
}
