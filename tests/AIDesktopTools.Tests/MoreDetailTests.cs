/*
 * Tests the image edit module's paths that run without WPF: raster-to-DXF tracing in outline and
 * centerline modes, the edit history store, and the edit API clients run against the server from
 * StandIn.Start. Test images are drawn with OpenCvSharp into temporary grayscale PNGs. The DXF
 * output is read back by a small group-code parser. The API class signs in through StandInSession,
 * then submits jobs and polls each until its status leaves processing.
 */
using System.Globalization;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using OpenCvSharp;
using ServerStandIn;
using Xunit;
using static AIDesktopTools.Tests.StandInSession;

namespace AIDesktopTools.Tests;

// The image edit module's own non-WPF paths: image to DXF, and its edit history.
public class MoreDetailTests
{
    /// <summary>
    /// One parsed entity: its type, layer, closed flag and vertices as [x, y] pairs.
    /// </summary>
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
        // A DXF file is pairs of lines, a group code and then its value. The loop steps by two and
        // stops when a last line has no value after it.
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            string code = lines[i], value = lines[i + 1];
            // Parsed with the invariant culture so decimal points read the same under any locale.
            // Anything that is not a number becomes 0.
            double v = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            // Code 0 with LINE or LWPOLYLINE starts a new entity. Codes seen before the first such
            // entity are skipped.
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
        // 80 rows by 120 columns, one 8-bit channel, filled white. Callers draw in black.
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
            // A filled rectangle over x 20..59 and y 20..49. The single black pixel at row 70,
            // column 100 is the speckle the tracer must drop.
            Cv2.Rectangle(img, new Rect(20, 20, 40, 30), Scalar.All(0), -1);
            img.Set(70, 100, (byte)0);
        });
        string dxf = Path.ChangeExtension(image, ".dxf");

        // ConvertToDxf returns the output path on success.
        Assert.Equal(dxf, await PotraceUtils.ConvertToDxf(image, dxf, 2, 1.0, 0.2, 10, 1.0, Potrace.ColorType.BLACK));

        var outline = Assert.Single(ReadDxf(dxf));
        Assert.Equal(("LWPOLYLINE", "OUTLINE", true), (outline.Type, outline.Layer, outline.Closed));
        Assert.Equal(4, outline.Points.Count);
        // y is turned up: rows 20..49 of an 80-row image lie at 31..60.
        Assert.Equal(20, outline.Points.Min(p => p[0]), 0);
        // x spans 20 to 59, the first and last filled columns.
        Assert.Equal(59, outline.Points.Max(p => p[0]), 0);
        Assert.Equal(31, outline.Points.Min(p => p[1]), 0);
        Assert.Equal(60, outline.Points.Max(p => p[1]), 0);
    }

    [Fact]
    public async Task CenterlineTracingGivesOneLinePerStroke()
    {
        string image = MakeImage(img =>
        {
            // A 5-pixel horizontal stroke on row 20, and a 3-pixel ring of radius 15 around (60,
            // 55).
            Cv2.Line(img, new Point(10, 20), new Point(110, 20), Scalar.All(0), 5);
            Cv2.Circle(img, new Point(60, 55), 15, Scalar.All(0), 3);
        });
        string dxf = Path.ChangeExtension(image, ".dxf");

        await OpenCvCenterlineUtils.ConvertToDxfCenterline(image, dxf, Potrace.ColorType.BLACK, 1.0, 51, 0);

        var entities = ReadDxf(dxf);
        Assert.All(entities, e => Assert.Equal("CENTERLINE", e.Layer));
        // With y turned up, row 20 lands near 80 - 20 = 60. The stroke is therefore the only
        // entity lying wholly above 50.
        var stroke = Assert.Single(entities, e => e.Points.All(p => p[1] > 50));
        Assert.Equal("LINE", stroke.Type);
        Assert.All(stroke.Points, p => Assert.Equal(60, p[1], 1.5));
        // Its ends are more than 90 apart along x, close to the drawn length of 100.
        Assert.True(Math.Abs(stroke.Points[1][0] - stroke.Points[0][0]) > 90);
        // The ring is walked round once and closed.
        var ring = Assert.Single(entities, e => e.Points.All(p => p[1] < 45));
        Assert.True(ring.Closed);
        // The ring centre maps to (60, 80 - 55 = 25). The farthest x and the lowest y each lie the
        // radius of 15 from it, within 2.
        Assert.Equal(15, ring.Points.Max(p => p[0]) - 60, 2);
        Assert.Equal(15, 25 - ring.Points.Min(p => p[1]), 2);
    }

    [Fact]
    public void EditHistoryKeepsNewestFirstUpToItsLimit()
    {
        // Deletes the store's file under SaveImgPath so entries from earlier runs don't count.
        string file = Path.Combine(Config.get().SaveImgPath, "history", "edit_history.json");
        if (File.Exists(file)) File.Delete(file);

        // MaxCount + 1 additions, so the oldest one, out0/p0, must be pushed out.
        for (int i = 0; i <= EditHistoryStore.MaxCount; i++)
            EditHistoryStore.AddHistory("in.png", "out" + i + ".png", "p" + i, "GptImage2API", "GPT Image 2");

        var items = EditHistoryStore.GetHistoryItems();
        Assert.Equal(EditHistoryStore.MaxCount, items.Count);
        // Newest first: out200 is the last one added, which makes MaxCount 200 here.
        Assert.Equal("out200.png", items[0].OutputImagePath);
        // The last item is p1, which shows that p0 was dropped.
        Assert.Equal("p1", items[^1].Prompt);
        Assert.Equal("GptImage2API", items[0].ToolApiName);
    }
}

// The API classes the edit tools call, each sending one job to the stand-in server.
[Collection("Server")]
public class MoreDetailApiTests
{
    private const string Account = "moredetail-tester";
    private static readonly string Password = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts the server once for the class. Start takes the account and password and returns the
    /// base URL.
    /// </summary>
    private static readonly string BaseUrl = StandIn.Start(Account, Password);

    /// <summary>
    /// Sends one job through a client's submit method with the prompt and current token, requires
    /// an answer without error, and returns the job id at msg.id.
    /// </summary>
    private static async Task<string> Submit(Action<Dictionary<string, object>, HttpUtils.ResponseEvent> submit, string prompt)
    {
        // The tools put the token in the form themselves where the client doesn't.
        var form = new Dictionary<string, object> { ["prompt"] = prompt, ["token"] = Config.get().UserBaseInfo.Token };
        var sent = await Call(cb => submit(form, cb));
        Assert.False(sent.IsError(), sent.RawData);
        return sent.GetString("msg.id");
    }

    /// <summary>Submits, then polls until done: the client's own poll loop, or one call at a time.</summary>
    private static async Task<ResponseData> Run(Action<Dictionary<string, object>, HttpUtils.ResponseEvent> submit, Action<string, HttpUtils.ResponseEvent> query, string prompt)
    {
        string id = await Submit(submit, prompt);
        ResponseData resp;
        // Polls back to back, with no delay, until the status is anything other than processing.
        do resp = await Call(cb => query(id, cb)); while (resp.GetString("msg.status") == "processing");
        return resp;
    }

    [Fact]
    public async Task EditToolApisRunTheirJobs()
    {
        // Signs in with credit for 12 jobs: seven run below, four more are submitted, and one is
        // left over, which get_score must show at the end.
        await SignIn(BaseUrl, Account, Password, 12 * StandIn.JobCost);

        var gpt = new GptImage2API();
        var nano = new NanoBananaProAPI();
        var nano1 = new NanoBananaV1API();
        var text2image = new NanoBananaText2ImageAPI(null);
        var angle = new AIMultiAngleGenAPI();
        var facade = new ArchFacadeTransferAPI();
        var furniture = new RoomFurnRemoveAPI();
        // Seven jobs run concurrently, each submitted and then polled through its own client's
        // query.
        var done = await Task.WhenAll(
            Run(gpt.predictions, gpt.query, "gpt"),
            Run(nano.predictions, nano.query, "nano"),
            Run(nano1.predictions, nano1.query, "nano1"),
            Run(text2image.text2image, text2image.query, "text"),
            Run(angle.predictions, angle.query, "angle"),
            Run(facade.facadeTransfer, facade.Query, "facade"),
            Run(furniture.roomFurnRemove, furniture.Query, "furniture"));
        Assert.All(done, d => Assert.Equal("succeeded", d.GetString("msg.status")));

        // These clients answer their polls on the UI thread: their jobs are submitted here, and one
        // is polled through the edit functions' client.
        string[] ids = await Task.WhenAll(
            Submit(new ReplicateAIRedrawAPI().predictions, "redraw"),
            Submit(new RemoveWatermarkAPI().Predictions, "watermark"),
            Submit(new LayoutRenderAPI().predictions, "render"),
            Submit(new LayoutGenerationAPI().predictions, "layout"));
        var edit = new WinFalEditAPI();
        ResponseData polled;
        // ids[3] is the layout job, polled through WinFalEditAPI's Query.
        do polled = await Call(cb => edit.Query(ids[3], cb)); while (polled.GetString("msg.status") == "processing");
        Assert.Equal("succeeded", polled.GetString("msg.status"));

        string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmp");
        // downloadImg answers with the saved path in RawData.
        Assert.Equal(saved, (await Call(cb => nano.downloadImg(done[1].GetString("msg.output"), saved, cb))).RawData);
        // Byte 54, just past a standard BMP header, is the first pixel byte. It must be 'n', the
        // first letter of the prompt "nano".
        Assert.Equal((byte)'n', File.ReadAllBytes(saved)[54]);

        var records = await Call(cb => new ScoreDetailsAPI().GetConsumptionRecords(1, 20, cb));
        // The first 11 consumption reasons are the endpoints charged for the 11 jobs submitted
        // above.
        var reasons = Enumerable.Range(0, 11).Select(i => records.GetString($"data.consume.list.{i}.reason")).ToList();
        Assert.Contains("/api/winhfgptimg/predictions", reasons);
        // Two of the jobs are charged under /api/winfalnano/predictions.
        Assert.Equal(2, reasons.Count(r => r == "/api/winfalnano/predictions"));
        Assert.Contains("/api/winfalnano/text2image", reasons);
        Assert.Contains("/api/web8planfinder/layout_gen", reasons);
        Assert.Equal(StandIn.JobCost, (await Call(cb => new ServerAPI().get_score(cb))).GetInt("msg.score"));
    }
}
