/*
 * Writes a 3D job's history thumbnail from the snapshot's primary input image by re-encoding it as
 * PNG. If decoding or saving throws, it copies the source bytes unchanged instead, and it reports
 * the outcome as a bool rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    internal sealed class PngThreeDThumbnailWriter : IThreeDThumbnailWriter
    {
        public bool TryWrite(ThreeDInputSnapshot inputSnapshot, string destinationPath)
        {
            // A null snapshot, a blank path or a missing file returns false before any image work
            // starts.
            string sourcePath = inputSnapshot == null ? null : inputSnapshot.PrimaryImagePath;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return false;

            try
            {
                using (Image image = Image.FromFile(sourcePath))
                {
                    image.Save(destinationPath, ImageFormat.Png);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Trellis thumbnail conversion failed: " + ex.Message);
                // The fallback overwrites an existing destination, so the thumbnail may keep the
                // source format rather than PNG; false comes back only when both steps fail.
                try
                {
                    File.Copy(sourcePath, destinationPath, true);
                    return true;
                }
                catch (Exception fallbackException)
                {
                    Trace.WriteLine("Trellis thumbnail fallback failed: " + fallbackException.Message);
                    return false;
                }
            }
        }
    }
}
