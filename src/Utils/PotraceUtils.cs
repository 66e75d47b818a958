using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OpenCvSharp;

namespace AIDesktopTools.Utils;

/// <summary>
/// Bitmap tracing: the image is thresholded to two colours, then the outline of every shape of
/// the traced colour (outer edges and holes alike) becomes a closed polygon.
/// </summary>
public static class Potrace
{
    public enum ColorType
    {
        BLACK,
        WHITE,
    }

    /// <summary>
    /// Otsu's threshold splits the grey image; shapes of at most turdsize pixels are dropped as
    /// speckles. The points are pixel positions, y down.
    /// </summary>
    public static List<Point[]> TraceOutlines(Mat gray, ColorType color, int turdsize)
    {
        using var mask = new Mat();
        var type = color == ColorType.BLACK ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary;
        Cv2.Threshold(gray, mask, 0, 255, type | ThresholdTypes.Otsu);
        Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxNone);
        return contours.Where(c => c.Length > 2 && Cv2.ContourArea(c) > turdsize).ToList();
    }
}

public static class PotraceUtils
{
    /// <summary>
    /// The tracing reads images through OpenCV; false when its native library can't be loaded.
    /// </summary>
    public static bool IsToolsAvailable()
    {
        return OpenCvCenterlineUtils.IsAvailable();
    }

    /// <summary>
    /// Traces the image's outlines into closed LWPOLYLINEs on layer OUTLINE and returns the DXF
    /// path. Points are simplified with the given tolerance (pixels) and rounded to 1/unit pixel.
    /// alphamax and opttolerance tune potrace's curve fitting; polylines need neither.
    /// </summary>
    public static Task<string> ConvertToDxf(string inputImage, string outputDxf, int turdsize, double alphamax, double opttolerance,
        int unit, double simplifyTolerance, Potrace.ColorType color, Action<string> progress = null)
    {
        return Task.Run(() =>
        {
            using var gray = ReadGray(inputImage);
            var outlines = Potrace.TraceOutlines(gray, color, turdsize);
            WriteDxf(outputDxf, outlines, true, "OUTLINE", gray.Rows, simplifyTolerance, unit);
            return outputDxf;
        });
    }

    public static Mat ReadGray(string imagePath)
    {
        var gray = Cv2.ImRead(imagePath, ImreadModes.Grayscale);
        if (gray.Empty())
        {
            gray.Dispose();
            throw new InvalidOperationException("Cannot read image: " + imagePath);
        }
        return gray;
    }

    /// <summary>
    /// Writes the paths (pixel positions of an image imageHeight tall) as a DXF ENTITIES section:
    /// y is turned up, a two-point open path becomes a LINE, any other path an LWPOLYLINE. An open
    /// path that ends where it starts is written closed.
    /// </summary>
    public static void WriteDxf(string path, IEnumerable<Point[]> paths, bool closed, string layer, int imageHeight, double simplifyTolerance, int unit = 1)
    {
        var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
        string Num(double v) => (Math.Round(v * Math.Max(1, unit)) / Math.Max(1, unit)).ToString("0.###", CultureInfo.InvariantCulture);
        foreach (var raw in paths)
        {
            bool ring = closed || (raw.Length > 3 && raw[0] == raw[^1]);
            var src = ring && !closed ? raw[..^1] : raw;
            var pts = simplifyTolerance > 0 ? Cv2.ApproxPolyDP(src, simplifyTolerance, ring) : src;
            if (pts.Length < 2) continue;
            if (pts.Length == 2 && !ring)
            {
                sb.Append($"0\nLINE\n8\n{layer}\n10\n{Num(pts[0].X)}\n20\n{Num(imageHeight - pts[0].Y)}\n11\n{Num(pts[1].X)}\n21\n{Num(imageHeight - pts[1].Y)}\n");
                continue;
            }
            sb.Append($"0\nLWPOLYLINE\n8\n{layer}\n90\n{pts.Length}\n70\n{(ring ? 1 : 0)}\n");
            foreach (var p in pts)
            {
                sb.Append($"10\n{Num(p.X)}\n20\n{Num(imageHeight - p.Y)}\n");
            }
        }
        sb.Append("0\nENDSEC\n0\nEOF\n");
        File.WriteAllText(path, sb.ToString());
    }
}
