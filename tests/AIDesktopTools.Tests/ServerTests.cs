using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using ServerStandIn;
using Xunit;
using static AIDesktopTools.Tests.StandInSession;

namespace AIDesktopTools.Tests;

// Config is one object for the process: these tests run apart from the others.
[CollectionDefinition("Server", DisableParallelization = true)]
public class ServerCollection { }

[Collection("Server")]
public class ServerTests
{
    private const string Account = "server-tester";
    /// <summary>
    /// Static initializers run in textual order, so the random password exists before BaseUrl hands
    /// it to StandIn.Start.
    /// </summary>
    private static readonly string Password = Guid.NewGuid().ToString("N");
    private static readonly string BaseUrl = StandIn.Start(Account, Password);

    private static Task<string> SignIn(int credits) => StandInSession.SignIn(BaseUrl, Account, Password, credits);

    /// <summary>Submits a job through the render client with a file that gets no image policy; the form names
    /// no token, as the SuRender panel's doesn't: the HTTP layer adds the signed-in user's.</summary>
    private static async Task<string> Submit(string file)
    {
        var form = new Dictionary<string, object>();
        // A null file leaves the form empty, which gives the input-less job that
        // RefusedTokenFailedJobAndPollLimit expects to fail.
        if (file != null)
        {
            // Files travel under the _FILE_ key as a map from form field to local path; here the
            // one field is img.
            form["_FILE_"] = new Dictionary<string, object> { { "img", file } };
        }
        var resp = await Call(cb => new ReplitscreenrenderAPI().predictions(form, cb));
        Assert.False(resp.IsError(), resp.RawData);
        return resp.GetString("msg.id");
    }

    [Fact]
    public async Task SignInThenUserInfoAndScoreWithToken()
    {
        string token = await SignIn(0);
        // A wrong password must come back as an error; the calls below still use the token from
        // SignIn.
        Assert.True((await Call(cb => new ServerAPI().login(Account, "wrong", cb))).IsError());

        var info = await Call(cb => new ServerAPI().get_uinfo(token, cb));
        Assert.Equal(Account, info.GetString("msg.nickname"));
        Assert.Equal(0, info.GetInt("msg.score"));
        StandIn.SetCredits(Account, 9);
        Assert.Equal(9, (await Call(cb => new ServerAPI().get_score(cb))).GetInt("msg.score"));

        var stale = await Call(cb => new ServerAPI().get_uinfo("stale", cb));
        Assert.Equal("INVALID_TOKEN", stale.GetErrorInfo());
    }

    [Fact]
    public async Task ImageJobIsPolledDownloadedAndCharged()
    {
        // Exactly one job's worth of credits, so after one charge the balance is 0 and the last
        // prediction is refused.
        await SignIn(StandIn.JobCost);
        // A 2x1 24-bit BMP under a name that doesn't look like an image, so no WPF preparation runs.
        byte[] bmp = Convert.FromBase64String("Qk0+AAAAAAAAADYAAAAoAAAAAgAAAAEAAAABABgAAAAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAEiM0VmZ4AAA=");
        string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".raw");
        File.WriteAllBytes(input, bmp);
        string id = await Submit(input);

        var api = new ReplitscreenrenderAPI();
        var query = new Dictionary<string, string> { { "id", id } };
        // The test relies on a job's first query reporting processing and the next one succeeded,
        // so two polls cover both states.
        Assert.Equal("processing", (await Call(cb => api.query(query, cb))).GetString("msg.status"));
        var done = await Call(cb => api.query(query, cb));
        Assert.Equal("succeeded", done.GetString("msg.status"));

        string saved = Path.Combine(Path.GetTempPath(), id + ".bmp");
        var download = await Call(cb => api.downloadImg(done.GetString("msg.output"), saved, cb));
        Assert.Equal(saved, download.RawData);
        byte[] result = File.ReadAllBytes(saved);
        // The first 54 bytes, a BMP's file and info headers, must come back unchanged, while every
        // pixel byte after them comes back bitwise inverted, e.g. 0x00 as 0xFF.
        Assert.Equal(bmp.Take(54), result.Take(54));
        Assert.Equal(bmp.Skip(54).Select(b => (byte)~b), result.Skip(54));

        // The same job read through the 3D client: its success branch hands on the msg data.
        var viaModelClient = await Call(cb => new FalHunyuanTurboAPI().query(id, cb));
        Assert.False(viaModelClient.isError);
        Assert.Equal("succeeded", viaModelClient.GetString("status"));

        // Page 1 of 10 entries; entry 0 must be this job's charge, at JobCost and labelled with
        // the route that charged it.
        var records = await Call(cb => new ScoreDetailsAPI().GetConsumptionRecords(1, 10, cb));
        Assert.Equal(StandIn.JobCost, records.GetInt("data.consume.list.0.score"));
        Assert.Equal("/api/replitscreenrender/predictions", records.GetString("data.consume.list.0.reason"));
        Assert.Equal(0, (await Call(cb => new ServerAPI().get_score(cb))).GetInt("msg.score"));
        // With the balance now 0, a prediction that carries the token in its form is refused with
        // the server's message.
        Assert.Equal("积分不足，请先充值", (await Call(cb => new ReplitscreenrenderAPI().predictions(new Dictionary<string, object> { { "token", Config.get().UserBaseInfo.Token }, { "prompt", "x" } }, cb))).GetErrorInfo());
    }

    [Fact]
    public async Task SavedVideoIsListedAsAVideo()
    {
        await SignIn(0);
        // As the image-to-video panel saves its result; the address has no video extension.
        string url = BaseUrl + "/standin/files/" + Guid.NewGuid().ToString("N");
        var saved = new Dictionary<string, string> { ["img_url"] = url, ["task_id"] = "t", ["gen_type"] = "ReplicateImg2VideoAPI", ["prompt"] = "p" };
        Assert.False((await Call(cb => new ServerAPI().save_webai(saved, cb))).IsError());
        var record = (await Call(cb => new ServerAPI().get_sync_logs(1, cb))).GetArray("msg")[0];
        // The address has no extension, so the classifier must decide from gen_type alone.
        Assert.True(CloudHistoryClassifier.IsVideoRecord(record["img_url"].ToString(), record["gen_type"]?.ToString()));
        Assert.Equal(url, (await Call(cb => new ServerAPI().get_video_logs(1, cb))).GetArray("msg")[0]["output_url"].ToString());
    }

    [Fact]
    public async Task DescriptionStreamIsBroadcastUntilItsEndFlag()
    {
        await SignIn(StandIn.JobCost);
        string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".raw");
        File.WriteAllBytes(input, new byte[9]);
        string id = await Submit(input);

        var lines = new List<string>();
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
        // broadcaster's thread when the result is set.
        var finished = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<MsgBroadcaster.MsgEventArgs> onMsg = (s, e) =>
        {
            if (e.Data.ObjectData is HttpStreamData d && d.Tag.Name == "ReplicateLlava13BAPI")
            {
                // Each Success event is one received line; the first status of any other kind ends
                // the wait, and TrySetResult ignores any after it.
                if (d.Status == HttpStreamStatus.Success) lines.Add(d.StringData);
                else finished.TrySetResult(d.Status);
            }
        };
        MsgBroadcaster.MsgReceived += onMsg;
        new ReplicateLlava13BAPI().GetStream(BaseUrl + "/standin/stream/" + id);
        Assert.Equal(HttpStreamStatus.Finished, await finished.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        MsgBroadcaster.MsgReceived -= onMsg;
        // The lines arrive in order as raw server-sent-event text: the event line, then its data
        // line.
        Assert.Equal(new[] { "event: output", "data: A 3x3 picture" }, lines);
    }

    [Fact]
    public async Task RefusedTokenFailedJobAndPollLimit()
    {
        await SignIn(0);
        // A job with no input is accepted free of charge and fails when polled.
        string id = await Submit(null);
        var failed = await Call(cb => new ReplicateImg2VideoAPI().query(id, cb));
        Assert.True(failed.isError);
        Assert.Equal("未收到输入图片或提示词", failed.ErrorInfo);

        // Polls that keep failing in transport end after the client's limit: 1 poll and 6 retries.
        StandIn.QueryOutages = 8;
        var limited = await Call(cb => new ReplicateImg2VideoAPI().query(id, cb));
        Assert.True(limited.isError);
        Assert.Equal(503, limited.HttpStatusCode);
        // Eight outages minus seven attempts (1 poll plus 6 retries) leaves 1, which shows the
        // client stopped at its limit.
        Assert.Equal(1, StandIn.QueryOutages);
        // Reset so that polls in later tests are not refused.
        StandIn.QueryOutages = 0;

        // Overwrites the stored token that the client's query sends.
        Config.get().UserBaseInfo.Token = "stale";
        var refused = await Call(cb => new FalHunyuanTurboAPI().query(id, cb));
        Assert.True(refused.isError);
        Assert.Equal("INVALID_TOKEN", refused.GetErrorInfo());
    }

    [Fact]
    public async Task NewerSignInExpiresTheOlderOne()
    {
        await SignIn(0);
        int expired = 0;
        EventHandler<MsgBroadcaster.MsgEventArgs> onMsg = (s, e) =>
        {
            // Handlers may run off the test thread, hence the interlocked count.
            if (e.Data.Action == MsgBroadcastAction.AuthExpiredEvent) Interlocked.Increment(ref expired);
        };
        MsgBroadcaster.MsgReceived += onMsg;
        try
        {
            // The test does not store this second token, so the next call is expected to go out
            // with the first one, now expired.
            Assert.False((await Call(cb => new ServerAPI().login(Account, Password, cb))).IsError());
            Assert.Equal(0, expired);
            // The refused call raises the expiry event; the login before it raised none.
            Assert.Equal("INVALID_TOKEN", (await Call(cb => new ServerAPI().get_score(cb))).GetErrorInfo());
            Assert.Equal(1, expired);
            // A call on the site root, where the host setting is already applied, is the program's own too.
            await Call(cb => new ScoreDetailsAPI().GetConsumptionRecords(1, 10, cb));
            Assert.Equal(2, expired);
        }
        finally
        {
            // Removing the handler in finally keeps it from counting other tests' events after a
            // failed assertion.
            MsgBroadcaster.MsgReceived -= onMsg;
        }
    }

    [Fact]
    public async Task FormTimeoutIsTheCallsOwnAndNotSent()
    {
        using var listener = ListenAsTheServer(out string address);
        // Wait for the request before sending it, so the listener is already accepting.
        var received = listener.GetContextAsync();
        // The listener never answers: the call ends after its own 300 ms, not the default 100 s.
        var answer = Call(cb => new HttpUtils(address).PostForm("/render", new Dictionary<string, object> { { "prompt", "p" }, { "_TIMEOUT_", 300 } }, cb));
        // The listener never replies, so the body can be read before the answer; the call can end
        // only by its own timeout.
        string body = await new StreamReader((await received).Request.InputStream).ReadToEndAsync();
        Assert.Contains("prompt", body);
        // _TIMEOUT_ is used by HttpUtils itself and must not reach the server as a form field.
        Assert.DoesNotContain("_TIMEOUT_", body);
        Assert.True((await answer).isError);
    }
}
