/*
 * Runs the program's render clients against the server from StandIn.Start. These are the cloud
 * collage render with its upscale stage, the local ComfyUI client with the workflow files shipped
 * in localrender, the SD WebUI client through ControlNet, and the room render poll. Captures go in
 * as raw bytes, and results come back as BMPs whose pixel bytes are compared with the expected
 * output. The last test checks the cloud service and example lists that panels route on, including
 * that checking one example unchecks the others.
 */
using System.Collections.ObjectModel;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using ServerStandIn;
using Xunit;

namespace AIDesktopTools.Tests;

[Collection("Server")]
public class RenderTests
{
    private const string Account = "render-tester";
    private static readonly string Password = Guid.NewGuid().ToString("N");
    private static readonly string BaseUrl = StandIn.Start(Account, Password);

    [Fact]
    public async Task CaptureIsRenderedInTheCloudAsTheCollagePanelRunsIt()
    {
        await StandInSession.SignIn(BaseUrl, Account, Password, StandIn.JobCost);
        // A 2x1 24-bit BMP capture under a name that gets no WPF preparation.
        byte[] capture = Convert.FromBase64String("Qk0+AAAAAAAAADYAAAAoAAAAAgAAAAEAAAABABgAAAAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAEiM0VmZ4AAA=");
        string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".raw");
        File.WriteAllBytes(input, capture);

        var api = new ReplitcolleagerenderAPI();
        // _FILE_ maps upload field names to local paths. Here input_image points at the capture.
        var form = new Dictionary<string, object>
        {
            { "token", Config.get().UserBaseInfo.Token }, { "example_type", CloudExampleMaps.SuRender }, { "async", "true" },
            { "render_type", "EffectFirst" }, { "_FILE_", new Dictionary<string, object> { { "input_image", input } } }
        };
        var submitted = await StandInSession.Call(cb => api.predictions(form, cb));
        // Polled as the collage panel queues it: the task id with its example and service.
        var task = new TaskQueueData { task_id = submitted.GetString("msg.id"), renderType = "EffectFirst" };
        task.AddExtraData("example_type", CloudExampleMaps.SuRender);
        task.AddExtraData("cloud_service_type", "RoomSpaceDesign");
        // The first poll shows the upscale still processing. The second shows the job succeeded
        // and the upscale completed, so the upscaled output can be downloaded.
        Assert.Equal("processing", (await StandInSession.Call(cb => api.query(task, cb))).GetString("msg.upscale_status"));
        var done = await StandInSession.Call(cb => api.query(task, cb));
        Assert.Equal("succeeded", done.GetString("msg.status"));
        Assert.Equal("completed", done.GetString("msg.upscale_status"));

        string saved = Path.Combine(Path.GetTempPath(), task.task_id + ".bmp");
        Assert.False((await StandInSession.Call(cb => api.downloadImg(done.GetString("msg.upscaled_output"), saved, cb))).isError);
        // Compares everything after the 54-byte BMP header. Each returned pixel byte must be the
        // bitwise complement of the capture's.
        Assert.Equal(capture.Skip(54).Select(b => (byte)~b), File.ReadAllBytes(saved).Skip(54));
    }

    [Theory]
    [InlineData("designtoolbox_wo_ref_fast.json", "75:74", "9")]
    [InlineData("designtoolbox_w_ref.json", "92:74", "94")]
    public async Task ShippedComfyUIWorkflowIsQueuedPolledAndDownloaded(string file, string promptNode, string saveNode)
    {
        var comfy = new ComfyUILocalAPI(BaseUrl + "/");
        Assert.True(comfy.IsServerRunning());
        // Nothing listens on port 9 here, so IsServerRunning must return false instead of
        // throwing.
        Assert.False(new ComfyUILocalAPI("http://127.0.0.1:9").IsServerRunning());

        // The workflow as the build puts it beside the program, with the prompt where the window render writes it.
        string prompt = "white model, warm light";
        var workflow = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "localrender", file)));
        // Node 76 is the image input that each shipped workflow must carry.
        Assert.NotNull(workflow["76"]["inputs"]["image"]);
        // promptNode, given by InlineData, is the text node for that workflow.
        workflow[promptNode]["inputs"]["text"] = prompt;
        // The public calls hand their answer to the UI thread; the work they run is called here.
        string promptId = (await comfy.QueuePromptAsync(workflow.ToString())).GetString("prompt_id");
        // Polls for up to 10 seconds. The timeout case below shows that the limit is counted in
        // seconds.
        var history = await comfy.PollHistoryAsync(promptId, 10);
        // Each workflow's output is listed under its own save node, which the window render reads.
        var image = history.GetJObject("outputs." + saveNode)["images"][0];
        // The file goes in a new folder under temp, so the download must create the missing
        // directory.
        string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "comfyui.bmp");
        var download = await comfy.DownloadImageAsync(image["filename"].ToString(), image["subfolder"].ToString(), image["type"].ToString(), saved);
        Assert.Equal(saved, download.RawData);
        // With no upload under node "76"'s name, the stand-in draws the prompt's bytes as grey pixels.
        Assert.Equal((byte)prompt[0], File.ReadAllBytes(saved)[54]);

        // An unknown id gives ErrorInfo after the 2-second limit instead of throwing.
        var unknown = await comfy.PollHistoryAsync("unknown", 2);
        Assert.Equal("Polling timeout after 2s", unknown.ErrorInfo);
    }

    [Fact]
    public async Task CaptureIsRenderedOnTheSDWebUIThroughControlNet()
    {
        // Boot's connection: the web UI's progress answers, and the connection is reported.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new SDWebUIServer(BaseUrl);
        // Connected fires once the progress endpoint answers. The worker is stopped straight
        // after.
        server.Connected += () => connected.TrySetResult();
        server.StartServer("");
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        server.StopWorker();

        byte[] capture = Convert.FromBase64String("Qk0+AAAAAAAAADYAAAAoAAAAAgAAAAEAAAABABgAAAAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAEiM0VmZ4AAA=");
        // Both shared Config values are set before SDWebUIAPI is created and used.
        Config.get().CropTmpImgFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmp");
        File.WriteAllBytes(Config.get().CropTmpImgFilePath, capture);
        Config.get().SDWebUIAddress = BaseUrl;
        var api = new SDWebUIAPI();
        var conf = new Dictionary<string, string> { { "param_mode", "pro" }, { "module", "canny" }, { "model", "control_standin_canny" }, { "prompt", "p" }, { "width", "2" }, { "height", "1" } };
        var data = api.buildTxt2ImgData(conf, true);
        // The built request JSON carries the canny module as the first ControlNet argument.
        Assert.Equal("canny", JObject.Parse(data.data)["alwayson_scripts"]["controlnet"]["args"][0]["module"].ToString());

        // As the window render's worker runs it: submit, progress up to 1, query until ready, then the image.
        static Task<SDWebUIAPIData> Reply(Action<Action<SDWebUIAPIData>> call)
        {
            var done = new TaskCompletionSource<SDWebUIAPIData>(TaskCreationOptions.RunContinuationsAsynchronously);
            call(d => done.TrySetResult(d));
            return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        // The first txt2Img call only submits, so its answer has no model message data yet.
        Assert.Null((await Reply(cb => api.txt2Img(data, cb))).getModelMsgData());
        // Reads progress from each answer's JSON until it reaches 1.0, failing after 100 polls 100
        // ms apart.
        for (int polls = 0; new JSONParser((await Reply(cb => api.get_progress(cb, data.data_id.ToString()))).data).GetFloat("progress") < 1.0f; polls++)
        {
            Assert.True(polls < 100);
            await Task.Delay(100);
        }
        // Then queries until the answer's data is "ready", under the same poll limit.
        for (int polls = 0; (await Reply(cb => api.query_txt2Img(data.data_id, cb))).data != "ready"; polls++)
        {
            Assert.True(polls < 100);
            await Task.Delay(100);
        }
        // The second txt2Img call returns the image as a MemoryStream in Msg.
        var image = (MemoryStream)(await Reply(cb => api.txt2Img(data, cb))).getModelMsgData().Msg;
        Assert.Equal(capture.Skip(54).Select(b => (byte)~b), image.ToArray().Skip(54));
    }

    [Fact]
    public async Task RoomRenderPollCallsBackOnceWithTheFinalAnswer()
    {
        await StandInSession.SignIn(BaseUrl, Account, Password, StandIn.JobCost);
        var api = new Interior3DDetailsAPI();
        var form = new Dictionary<string, object> { { "prompt", "a warm living room" }, { "mode", Interior3DDetailsAPI.MODE_FLUX_20 }, { "example_type", CloudExampleMaps.Render3DDetailed } };
        string id = (await StandInSession.Call(cb => api.Predictions(form, cb))).GetString("msg.id");

        // The stand-in answers "processing" first: the panel takes the first callback as the end of the job.
        int callbacks = 0;
        // Counts callbacks: Query must keep polling past "processing" and call back exactly once,
        // with "succeeded".
        var answer = await StandInSession.Call(cb => api.Query(id, resp => { Interlocked.Increment(ref callbacks); cb(resp); }));
        Assert.Equal("succeeded", answer.GetString("msg.status"));
        Assert.Equal(1, callbacks);
    }

    [Fact]
    public void RoomServiceOffersEveryExampleThePanelsRouteOn()
    {
        var services = CloudServiceTypeItem.GetCloudServiceTypeItems();
        // RoomSpaceDesign is listed first, and at least one service is FromArch.
        Assert.Equal("RoomSpaceDesign", services[0].Name);
        Assert.Contains(services, s => s.FromArch);

        var examples = CloudExampleMaps.getExamples("RoomSpaceDesign");
        // RoomSpaceDesign offers these six examples in this order, while ArchDesign offers none.
        Assert.Equal(new[] { CloudExampleMaps.Render3DDetailed, CloudExampleMaps.SuRender, CloudExampleMaps.MaoPiAutoRender,
            CloudExampleMaps.EmptyRoomNSoftDesign, CloudExampleMaps.MaoPi, CloudExampleMaps.TiKuai }, examples.Select(e => e["name"]));
        // Each title must differ from its placeholder key, CloudExample_ followed by the name.
        Assert.All(examples, e => Assert.NotEqual("CloudExample_" + e["name"], e["title"]));
        Assert.Empty(CloudExampleMaps.getExamples("ArchDesign"));

        var items = new ObservableCollection<CloudExampleItem>(examples.Select(e => new CloudExampleItem(e["image"], e["title"], e["name"], e["score"])));
        // Checking item 2 after item 0 leaves only item 2 checked. setChecked takes the collection
        // so it can uncheck the others.
        items[0].setChecked(items, true);
        items[2].setChecked(items, true);
        Assert.Equal(new[] { items[2] }, items.Where(i => i.IsChecked));
    }
}
