using System.Text;
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules;
using AIDesktopTools.Modules.ThreeDWorkspace;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using ServerStandIn;
using Xunit;
using static AIDesktopTools.Tests.StandInSession;

namespace AIDesktopTools.Tests;

/// <summary>
/// The 3D workspace's runners, coordinator, pipelines and stores against the stand-in server.
/// The API classes prepare images with WPF before upload, so the tests upload the input as it is,
/// on the route and field the API class uses; polling and downloads go through the API classes.
/// </summary>
[Collection("Server")]
public class ThreeDTests
{
    private const string Account = "threed-tester";
    private static readonly string Password = Guid.NewGuid().ToString("N");
    private static readonly string BaseUrl = StandIn.Start(Account, Password);
    /// <summary>
    /// A fresh directory per test run; every cache path the tests check lies under it.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "threed-" + Guid.NewGuid().ToString("N"));
    // A 2x1 24-bit BMP, under a name that doesn't look like an image.
    private static readonly byte[] Bmp = Convert.FromBase64String("Qk0+AAAAAAAAADYAAAAoAAAAAgAAAAEAAAABABgAAAAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAEiM0VmZ4AAA=");

    /// <summary>
    /// 100 credits covers all the runs in either test.
    /// </summary>
    private static Task<string> SignIn() => StandInSession.SignIn(BaseUrl, Account, Password, 100);

    private static string Input(byte[] bytes)
    {
        Directory.CreateDirectory(Root);
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".raw");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static TrellisSubmissionResponse Submitted(ResponseData resp)
    {
        return new TrellisSubmissionResponse { IsError = resp.IsError(), Error = resp.GetErrorInfo(), TaskId = resp.GetString("msg.id") };
    }

    /// <summary>Uploads on the API class's route; polls and downloads through its adapter.</summary>
    private sealed class Uploading : IFalTrellisClient, IFalTrellisMultiClient
    {
        private readonly IFalTrellisQueryDownloadClient api;
        private readonly string route, field;

        public Uploading(IFalTrellisQueryDownloadClient api, string route, string field)
        {
            this.api = api;
            this.route = route;
            this.field = field;
        }

        /// <summary>
        /// A single-image submit is a multi submit of one path, so both interfaces share one
        /// upload.
        /// </summary>
        public Task<TrellisSubmissionResponse> SubmitAsync(string imagePath, string token, CancellationToken ct) => SubmitMultiAsync(new[] { imagePath }, token, ct);

        public async Task<TrellisSubmissionResponse> SubmitMultiAsync(IReadOnlyList<string> imagePaths, string token, CancellationToken ct)
        {
            // The token travels in the query string and again as the upload's token argument.
            return Submitted(await Call(cb => new HttpUtils("https://service.example/api/winimage2model").UploadFiles(route + "?token=" + token, field, imagePaths.ToList(), null, cb, token)));
        }

        public Task<TrellisQueryResponse> QueryAsync(string id, string token, CancellationToken ct) => api.QueryAsync(id, token, ct);
        public Task<TrellisDownloadResponse> DownloadAsync(string url, string path, CancellationToken ct) => api.DownloadAsync(url, path, ct);
    }

    private sealed class UploadingMultiObjects : IMultiObjectsClient
    {
        private readonly MultiObjectsClientAdapter api = new MultiObjectsClientAdapter(new MultiObjectsAPI());

        public async Task<MultiObjectsSubmissionResponse> SubmitAsync(string imagePath, ThreeDInputSnapshot snapshot, string token, CancellationToken ct)
        {
            // The box prompts come from the snapshot's boxes through the adapter's own builder, so
            // only the transport differs from the real client.
            var form = new Dictionary<string, object>
            {
                { "box_prompts", MultiObjectsClientAdapter.BuildBoxPrompts(snapshot, 2, 1) }, { "token", token },
                { "_FILE_", new Dictionary<string, object> { { "input_image", imagePath } } }
            };
            var resp = await Call(cb => new HttpUtils("https://service.example/api/winimage2model").PostForm("/multiobjects_run?token=" + token, form, cb));
            var s = Submitted(resp);
            return new MultiObjectsSubmissionResponse { IsError = s.IsError, Error = s.Error, TaskId = s.TaskId };
        }

        public Task<MultiObjectsQueryResponse> QueryAsync(string id, string token, CancellationToken ct) => api.QueryAsync(id, token, ct);
        public Task<MultiObjectsDownloadResponse> DownloadAsync(string url, string path, CancellationToken ct) => api.DownloadAsync(url, path, ct);
    }

    private sealed class Setup
    {
        public readonly LegacyThreeDCacheStore Cache = new LegacyThreeDCacheStore(Root);
        public readonly ThreeDHistoryNotifier History = new ThreeDHistoryNotifier();
        public readonly ThreeDTaskCoordinator Coordinator = new ThreeDTaskCoordinator();
        public readonly List<string> Billing = new List<string>();
        public readonly ThreeDBillingNotifier Billed;
        /// <summary>
        /// Completes at once, so poll loops do not wait; tests may replace it before a run.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> Delay = (t, ct) => Task.CompletedTask;

        public Setup()
        {
            // Each charge or refund appends a line, letting a test assert the exact billing
            // sequence.
            Billed = new ThreeDBillingNotifier(() => Billing.Add("charged"), api => Billing.Add("refunded " + api));
        }

        public IThreeDModeRunner Runner(string mode)
        {
            var preprocessor = new TrellisJpegInputPreprocessor(Cache);
            // Each mode's pipeline gets its own client but shares the cache, thumbnail writer and
            // history notifier.
            IThreeDFinalizationPipeline Pipeline(IFalTrellisQueryDownloadClient client) => new TrellisSingleFinalizationPipeline(client, Cache, new PngThreeDThumbnailWriter(), History);
            switch (mode)
            {
                case "trellis_single":
                    var trellis = new Uploading(new FalTrellisClientAdapter(new FalTrellisAPI()), "/trellis_run", "input_image");
                    return new TrellisSingleRunner(trellis, preprocessor, new ThreeDResultFinalizer(Pipeline(trellis)), Billed, null, Delay, TimeSpan.Zero);
                case "hunyuan_turbo":
                    var hunyuan = new Uploading(new FalHunyuanTurboClientAdapter(new FalHunyuanTurboAPI()), "/hunyuan3dturbo_run", "input_image");
                    return new HunyuanTurboRunner(hunyuan, preprocessor, new ThreeDResultFinalizer(Pipeline(hunyuan)), Billed, null, Delay, TimeSpan.Zero);
                case "sam_body":
                    var sam = new Uploading(new FalSamBodyClientAdapter(new FalSamBodyAPI()), "/sam3_body_run", "input_image");
                    return new SamBodyRunner(sam, preprocessor, new ThreeDResultFinalizer(Pipeline(sam)), Billed, null, Delay, TimeSpan.Zero);
                case "trellis_multi":
                    var multi = new Uploading(new FalTrellisMultiClientAdapter(new FalTrellisAPI()), "/trellis_multi_run", "input_images");
                    return new TrellisMultiRunner(multi, preprocessor, new ThreeDResultFinalizer(Pipeline(multi)), Billed, null, Delay, TimeSpan.Zero);
                // multi_objects, and any other mode id, falls through to the multi-object runner.
                default:
                    var objects = new UploadingMultiObjects();
                    var pipeline = new MultiObjectsFinalizationPipeline(objects, Cache, new PngThreeDThumbnailWriter(), History);
                    return new MultiObjectsRunner(objects, preprocessor, new ThreeDResultFinalizer(pipeline), Billed, null, Delay, TimeSpan.Zero);
            }
        }

        public Task<ThreeDJobState> Run(string mode, ThreeDInputSnapshot snapshot, string token, CancellationToken ct = default)
        {
            // A new generation id per call keeps each run's model file separate in the cache.
            var context = ThreeDRunContext.Create(Account, Guid.NewGuid().ToString("N"), mode, snapshot, 1, token);
            return Coordinator.RunAsync(context, Runner(mode), ct);
        }
    }

    /// <summary>The node names of a GLB and the size of its first mesh.</summary>
    private static (string[] Names, JToken Max) ReadGlb(string path)
    {
        byte[] glb = File.ReadAllBytes(path);
        // A GLB opens with a 12-byte header, then the JSON chunk's length at offset 12 and its
        // type at 16, so the JSON text starts at 20.
        var json = JObject.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
        return (json["nodes"].Select(n => (string)n["name"]).ToArray(), json["accessors"][0]["max"]);
    }

    [Fact]
    public async Task EachModeRunsFromInputToStoredModel()
    {
        string token = await SignIn();
        var setup = new Setup();
        var noticed = new List<ThreeDTaskResult>();
        setup.History.ResultAvailable += (s, e) => noticed.Add(e.Result);
        var box = new ThreeDBoxSnapshot(0.5, 0, 0.5, 1, "1");
        var runs = new (string Mode, ThreeDInputSnapshot Input)[]
        {
            ("trellis_single", new ThreeDInputSnapshot(new[] { Input(Bmp) })),
            ("hunyuan_turbo", new ThreeDInputSnapshot(new[] { Input(Bmp) })),
            ("trellis_multi", new ThreeDInputSnapshot(new[] { Input(Bmp), Input(Bmp) })),
            ("sam_body", new ThreeDInputSnapshot(new[] { Input(Bmp) })),
            ("multi_objects", new ThreeDInputSnapshot(new[] { Input(Bmp) }, new[] { box }, null, 2, 1))
        };
        // The runs must follow the registry's selectable modes exactly, in order, so no mode goes
        // untested.
        Assert.Equal(ThreeDModeRegistry.SelectableModes.Select(m => m.ModeId), runs.Select(r => r.Mode));

        foreach (var (mode, input) in runs)
        {
            var job = await setup.Run(mode, input, token);
            // The failure message names the mode and its error code and text.
            Assert.True(job.Status == ThreeDJobStatus.Succeeded, mode + ": " + job.ErrorCode + " " + job.Error);
            string model = setup.Cache.GetFinalModelPath(job.Key, mode);
            // Expected layout: Root/modelcache/<mode's cache directory>/<generation id>.glb.
            Assert.Equal(Path.Combine(Root, "modelcache", ThreeDModeRegistry.FindByModeId(mode).CacheDirectoryName, job.GenerationId + ".glb"), model);
            var (names, max) = ReadGlb(model);
            // The stand-in's box has the 2x1 input's proportions; the names carry the generation.
            Assert.Equal(new[] { "standin_" + job.GenerationId }, names);
            Assert.Equal(new[] { 1.0, 0.5 }, max.Take(2).Select(v => (double)v));
            Assert.True(File.Exists(job.Result.PreviewImagePath));
            // The notifier must raise the very result object the job holds, not a copy.
            Assert.Same(job.Result, noticed.Last());
        }

        // The history page's 3D tab lists each finished job as the mode that made it; its record gives the model.
        var logged = (await Call(cb => new ServerAPI().get_model_logs(1, cb))).GetArray("msg").Take(runs.Length).Reverse().ToList();
        Assert.Equal(runs.Select(r => ThreeDModeRegistry.FindByModeId(r.Mode).HistoryModelType), logged.Select(r => CloudHistoryClassifier.MapModelApiType(r["api_type"].ToString())));
        var record = await Call(cb => new ServerAPI().get_model_url(logged[0]["id"].Value<long>(), cb));
        string cloudModel = Path.Combine(Root, "cloud.glb");
        Assert.False((await Call(cb => new ServerAPI().download(record.GetString("msg.result_url"), cloudModel, cb))).IsError());
        // The cloud copy's single node is named without the generation id, unlike the local
        // models.
        Assert.Equal(new[] { "standin" }, ReadGlb(cloudModel).Names);

        // multi_objects ran last, so the last notice is its assembly payload.
        var assembly = noticed.Last().ViewerPayload;
        Assert.Equal(ThreeDViewerPayloadKind.MultiObjectAssembly, assembly.Kind);
        var part = Assert.Single(assembly.Parts);
        Assert.Equal(new[] { 0.5, 0.5 }, ReadGlb(part.LocalPath).Max.Take(2).Select(v => (double)v));
        // The manifest saved at the combined fallback path must reload with the same part.
        Assert.True(ThreeDAssemblyManifestStore.TryLoad(assembly.CombinedFallbackPath, out var reloaded));
        Assert.Equal(part.LocalPath, reloaded.Parts[0].LocalPath);

        var store = new ThreeDWorkspaceStore();
        store.BindAccount(Account, "trellis_single");
        // All five jobs must project as succeeded with a model file on disk, from the primary path
        // or the combined fallback.
        Assert.Equal(5, store.ProjectJobs(setup.Coordinator.GetJobsForAccount(Account)).Count(j => j.Status == ThreeDJobStatus.Succeeded && File.Exists(j.Result.ViewerPayload.PrimaryModelPath ?? j.Result.ViewerPayload.CombinedFallbackPath)));
        // One charge per run and no refund.
        Assert.Equal(Enumerable.Repeat("charged", 5), setup.Billing);
    }

    /// <summary>The example pane loads each mode's example model from beside the program.</summary>
    [Fact]
    public void ExampleModelsShipAsGlb()
    {
        // Distinct checks an asset shared by several modes once.
        foreach (string asset in ThreeDModeRegistry.Modes.Select(m => m.ExampleAsset).Distinct())
        {
            byte[] glb = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, asset));
            Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
            // The length field at offset 8 must equal the file size, so a truncated file fails.
            Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
            var json = JObject.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
            Assert.Equal("2.0", (string)json["asset"]["version"]);
        }
    }

    [Fact]
    public async Task FailedCancelledAndRefusedRuns()
    {
        string token = await SignIn();
        var setup = new Setup();

        // The stand-in fails a job that got no input.
        var failed = await setup.Run("trellis_single", new ThreeDInputSnapshot(new[] { Input(Array.Empty<byte>()) }), token);
        Assert.Equal(ThreeDJobStatus.Failed, failed.Status);
        Assert.Equal("server_failed", failed.ErrorCode);
        Assert.Equal("未收到输入图片或提示词", failed.Error);
        Assert.False(File.Exists(setup.Cache.GetFinalModelPath(failed.Key, "trellis_single")));

        // Cancelled while polling: the job ends as cancelled and the mode takes a second run.
        using var cancel = new CancellationTokenSource();
        // The first delay in the poll loop cancels the source and then waits on the given token,
        // so the run stops mid-poll.
        setup.Delay = (t, ct) => { cancel.Cancel(); return Task.Delay(t, ct); };
        var input = new ThreeDInputSnapshot(new[] { Input(Bmp) });
        var cancelled = await setup.Run("hunyuan_turbo", input, token, cancel.Token);
        Assert.Equal("cancelled", cancelled.ErrorCode);
        Assert.False(File.Exists(setup.Cache.GetFinalModelPath(cancelled.Key, "hunyuan_turbo")));
        // The rerun passes no cancellation token; it must still return a job state, so the mode is
        // not left blocked.
        Assert.NotNull(await setup.Run("hunyuan_turbo", input, token));

        // Inputs a mode refuses never reach a runner.
        var five = new ThreeDInputSnapshot(Enumerable.Range(0, 5).Select(i => Input(Bmp)));
        // Create checks the snapshot: five images exceed trellis_multi's limit and the exception
        // message starts with the error code.
        Assert.Equal("too_many_images", Assert.Throws<ArgumentException>(() => ThreeDRunContext.Create(Account, "g", "trellis_multi", five, 1)).Message.Split(' ')[0]);
        var noBoxes = new ThreeDInputSnapshot(new[] { Input(Bmp) }, null, null, 2, 1);
        Assert.Equal("box_required", ThreeDModeRegistry.FindByModeId("multi_objects").ValidateInput(noBoxes).ErrorCode);
        // Building the context directly skips Create's checks; the coordinator still refuses,
        // returning null instead of a job.
        var context = new ThreeDRunContext(new ThreeDJobKey(Account, "g"), "multi_objects", noBoxes, 0, 1);
        Assert.Null(await setup.Coordinator.RunAsync(context, setup.Runner("multi_objects"), CancellationToken.None));
    }
}
