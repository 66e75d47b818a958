using System.Globalization;
using AIDesktopTools.Utils;
using OpenCvSharp;
using Xunit;

namespace AIDesktopTools.Tests;

// The image edit module's own non-WPF paths: image to DXF, and its edit history.
public class MoreDetailTests
{
    private class DxfEntity
    {
        public string Type, Layer;
        public bool Closed;
        public List<double[]> Points = new List<double[]>();
    }

    // The DXF's LINE and LWPOLYLINE entities, read from its group-code pairs.
    private static List<DxfEntity> ReadDxf(string path)
    {
        var lines = File.ReadAllLines(path);
        var entities = new List<DxfEntity>();
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            string code = lines[i], value = lines[i + 1];
            double v = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            if (code == "0" && (value == "LINE" || value == "LWPOLYLINE")) entities.Add(new DxfEntity { Type = value });
            else if (entities.Count == 0) continue;
            else if (code == "8") entities[^1].Layer = value;
            else if (code == "70") entities[^1].Closed = value == "1";
            else if (code == "10" || code == "11") entities[^1].Points.Add(new[] { v, 0 });
            else if (code == "20" || code == "21") entities[^1].Points[^1][1] = v;
        }
        return entities;
    }

    private static string MakeImage(Action<Mat> draw)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        using var img = new Mat(80, 120, MatType.CV_8UC1, Scalar.All(255));
        draw(img);
        Cv2.ImWrite(path, img);
        return path;
    }

    [Fact]
    public async Task OutlineTracingWritesClosedPolygonsAndDropsSpeckles()
    {
        string image = MakeImage(img =>
        {
            Cv2.Rectangle(img, new Rect(20, 20, 40, 30), Scalar.All(0), -1);
            img.Set(70, 100, (byte)0);
        });
        string dxf = Path.ChangeExtension(image, ".dxf");

        Assert.Equal(dxf, await PotraceUtils.ConvertToDxf(image, dxf, 2, 1.0, 0.2, 10, 1.0, Potrace.ColorType.BLACK));

        var outline = Assert.Single(ReadDxf(dxf));
        Assert.Equal(("LWPOLYLINE", "OUTLINE", true), (outline.Type, outline.Layer, outline.Closed));
        Assert.Equal(4, outline.Points.Count);
        // y is turned up: rows 20..49 of an 80-row image lie at 31..60.
        Assert.Equal(20, outline.Points.Min(p => p[0]), 0);
        Assert.Equal(59, outline.Points.Max(p => p[0]), 0);
        Assert.Equal(31, outline.Points.Min(p => p[1]), 0);
        Assert.Equal(60, outline.Points.Max(p => p[1]), 0);
    }

    [Fact]
    public async Task CenterlineTracingGivesOneLinePerStroke()
    {
        string image = MakeImage(img =>
        {
            Cv2.Line(img, new Point(10, 20), new Point(110, 20), Scalar.All(0), 5);
            Cv2.Circle(img, new Point(60, 55), 15, Scalar.All(0), 3);
        });
        string dxf = Path.ChangeExtension(image, ".dxf");

        await OpenCvCenterlineUtils.ConvertToDxfCenterline(image, dxf, Potrace.ColorType.BLACK, 1.0, 51, 0);

        var entities = ReadDxf(dxf);
        Assert.All(entities, e => Assert.Equal("CENTERLINE", e.Layer));
        var stroke = Assert.Single(entities, e => e.Points.All(p => p[1] > 50));
        Assert.Equal("LINE", stroke.Type);
        Assert.All(stroke.Points, p => Assert.Equal(60, p[1], 1.5));
        Assert.True(Math.Abs(stroke.Points[1][0] - stroke.Points[0][0]) > 90);
        // The ring is walked round once and closed.
        var ring = Assert.Single(entities, e => e.Points.All(p => p[1] < 45));
        Assert.True(ring.Closed);
        Assert.Equal(15, ring.Points.Max(p => p[0]) - 60, 2);
        Assert.Equal(15, 25 - ring.Points.Min(p => p[1]), 2);
    }

    [Fact]
    public void EditHistoryKeepsNewestFirstUpToItsLimit()
    {
        string file = Path.Combine(Config.get().SaveImgPath, "history", "edit_history.json");
        if (File.Exists(file)) File.Delete(file);

        for (int i = 0; i <= EditHistoryStore.MaxCount; i++)
            EditHistoryStore.AddHistory("in.png", "out" + i + ".png", "p" + i, "GptImage2API", "GPT Image 2");

        var items = EditHistoryStore.GetHistoryItems();
        Assert.Equal(EditHistoryStore.MaxCount, items.Count);
        Assert.Equal("out200.png", items[0].OutputImagePath);
        Assert.Equal("p1", items[^1].Prompt);
        Assert.Equal("GptImage2API", items[0].ToolApiName);
    }
}
