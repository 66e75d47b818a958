using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OpenCvSharp;
using OpenCvSharp.XImgProc;

namespace AIDesktopTools.Utils;

/// <summary>
/// Single-line tracing: the drawing's strokes are thinned to one-pixel skeletons, and each run of
/// skeleton pixels becomes an open polyline, so a stroke gives one line instead of two outlines.
/// </summary>
public static class OpenCvCenterlineUtils
{
    public static bool IsAvailable()
    {
        try
        {
            return Cv2.GetVersionString().Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// blockSize (odd) is the window of the adaptive threshold, which copes with uneven paper;
    /// dilateIterations closes small gaps in the strokes before thinning. The polylines go on layer
    /// CENTERLINE; the DXF path is returned.
    /// </summary>
    public static Task<string> ConvertToDxfCenterline(string inputImage, string outputDxf, Potrace.ColorType color,
        double simplifyTolerance, int blockSize, int dilateIterations, Action<string> progress = null)
    {
        return Task.Run(() =>
        {
            using var gray = PotraceUtils.ReadGray(inputImage);
            using var mask = new Mat();
            var type = color == Potrace.ColorType.BLACK ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary;
            Cv2.AdaptiveThreshold(gray, mask, 255, AdaptiveThresholdTypes.MeanC, type, Math.Max(3, blockSize | 1), 10);
            if (dilateIterations > 0)
            {
                Cv2.Dilate(mask, mask, null, null, dilateIterations);
            }
            using var skeleton = new Mat();
            CvXImgProc.Thinning(mask, skeleton, ThinningTypes.ZHANGSUEN);
            PotraceUtils.WriteDxf(outputDxf, TraceSkeleton(skeleton), false, "CENTERLINE", gray.Rows, simplifyTolerance);
            return outputDxf;
        });
    }

    /// <summary>
    /// Walks the skeleton pixel by pixel: first from the stroke ends, then around what is left
    /// (closed loops). A walk stops where no unvisited neighbour remains and then joins the
    /// visited pixel beside it, so branches meet their junction.
    /// </summary>
    public static List<Point[]> TraceSkeleton(Mat skeleton)
    {
        int w = skeleton.Cols, h = skeleton.Rows;
        skeleton.GetArray(out byte[] px);
        var visited = new bool[px.Length];
        bool On(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && px[y * w + x] != 0;
        // The four straight neighbours come first, so a walk keeps to the stroke.
        int[] dx = { 1, 0, -1, 0, 1, -1, -1, 1 }, dy = { 0, 1, 0, -1, 1, 1, -1, -1 };
        int Degree(int x, int y)
        {
            int n = 0;
            for (int k = 0; k < 8; k++) if (On(x + dx[k], y + dy[k])) n++;
            return n;
        }
        var paths = new List<Point[]>();
        void Walk(int x, int y)
        {
            var path = new List<Point> { new Point(x, y) };
            visited[y * w + x] = true;
            while (true)
            {
                int k = 0;
                while (k < 8 && !(On(x + dx[k], y + dy[k]) && !visited[(y + dy[k]) * w + x + dx[k]])) k++;
                if (k == 8)
                {
                    for (k = 0; k < 8; k++)
                    {
                        var p = new Point(x + dx[k], y + dy[k]);
                        int at = path.LastIndexOf(p);
                        if (On(p.X, p.Y) && (at < 0 || at < path.Count - 3))
                        {
                            path.Add(p);
                            break;
                        }
                    }
                    break;
                }
                x += dx[k];
                y += dy[k];
                visited[y * w + x] = true;
                path.Add(new Point(x, y));
            }
            if (path.Count > 1) paths.Add(path.ToArray());
        }
        for (int pass = 0; pass < 2; pass++)
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (On(x, y) && !visited[y * w + x] && (pass == 1 || Degree(x, y) == 1)) Walk(x, y);
                }
            }
        }
        return paths;
    }
}
