/*
 * Covers three data-layer pieces that run without WPF: ResponseData's dotted-path reads and error
 * rules, saving and reloading the shared Config together with the chat history table's round
 * queries, and price tables filled from cost JSON. Config.get() hands back one shared instance, so
 * the assembly attribute below runs every test one at a time.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Xunit;

// The program's settings are one shared instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIDesktopTools.Tests;

public class CoreTests
{
    [Fact]
    public void ResponseDataReadsNestedMsgPaths()
    {
        // msg.update_info holds JSON inside a string. The path reader parses it, so
        // msg.update_info.app_version reaches "2.1".
        var resp = new ResponseData("{\"code\":1,\"msg\":{\"update_info\":\"{\\\"app_version\\\":\\\"2.1\\\"}\",\"score\":12,\"list\":[{\"n\":\"a\"}]}}");
        // code 1 counts as success.
        Assert.False(resp.IsError());
        Assert.Equal(12, resp.GetInt("msg.score"));
        Assert.Equal("2.1", resp.GetString("msg.update_info.app_version"));
        // Numeric path parts index arrays: msg.list.0.n is the n of the first element.
        Assert.Equal("a", resp.GetString("msg.list.0.n"));
        Assert.Single(resp.GetArray("msg.list"));
        // A missing key gives InvalidValue.String instead of throwing, even when more levels
        // follow it on the path.
        Assert.Equal(InvalidValue.String, resp.GetString("msg.missing.deeper"));
        Assert.Equal(InvalidValue.INT, resp.GetInt("msg.missing"));
        // The string "a" read as an int also gives InvalidValue.INT.
        Assert.Equal(InvalidValue.INT, resp.GetInt("msg.list.0.n"));
    }

    [Fact]
    public void ResponseDataErrorBranches()
    {
        // code 0 marks an error, and msg becomes the error text.
        var refused = new ResponseData("{\"code\":0,\"msg\":\"token invalid\"}");
        Assert.True(refused.IsError());
        Assert.Equal("token invalid", refused.GetErrorInfo());
        // A predicate replaces the code check. Here msg exists, so the predicate reports no error.
        Assert.False(refused.IsError(r => r.GetString("msg") == InvalidValue.String));

        // isError set directly, as after a failed request, wins over a predicate that returns
        // false.
        var transport = new ResponseData { isError = true, ErrorInfo = "timeout" };
        Assert.True(transport.IsError(r => false));
        Assert.Equal("timeout", transport.GetErrorInfo());

        // Text that does not parse is not reported as an error by IsError.
        Assert.False(new ResponseData("not json").IsError());
    }
}

public class StoreTests
{
    [Fact]
    public void ConfigIsSavedAndReadBack()
    {
        var config = Config.get();
        config.GenModel = "cloud_test";
        config.UserBaseInfo.Account = "tester";
        config.UserBaseInfo.Password = "secret";
        Config.save();
        // The saved file must not contain the password as plain text.
        Assert.DoesNotContain("secret", File.ReadAllText(Config.ConfigFilePath));

        // Changed after saving, so the check below only passes if load reads from disk.
        // Config.get() then returns the loaded instance.
        config.GenModel = "changed";
        var loaded = Config.load();
        Assert.Equal("cloud_test", loaded.GenModel);
        Assert.Equal("tester", loaded.UserBaseInfo.Account);
        Assert.Same(loaded, Config.get());
    }

    [Fact]
    public void ChatRoundIsWrittenAndReadBack()
    {
        // The table classes' items carry WPF types, so the rows go in as the program writes them.
        long round = DateTime.Now.Ticks;
        var history = new AIDesktopTools.DBTables.ChatHistoryTable();
        long today = DateTimeUtils.GetNowDayTimestamp();
        foreach (var msg in new[] { "第一问 'quoted'", "answer" })
        {
            // Messages are stored base64-encoded. The encoding also keeps the single quotes in the
            // first message out of the SQL literal.
            history.__ExecuteNonQuery($"insert into ChatHistory(ChatMsg,ChatTimestamp,ChatRole,ChatRound,ChatImages,ChatAttachments) values('{StringUtils.ToBase64(msg)}',{today},'user',{round},'','')");
        }
        // A row dated 10 * 86400 before today under round + 1. "Today" must leave it out, and "All
        // time" must include it.
        history.__ExecuteNonQuery($"insert into ChatHistory(ChatMsg,ChatTimestamp,ChatRole,ChatRound,ChatImages,ChatAttachments) values('{StringUtils.ToBase64("old")}',{today - 10 * 86400},'user',{round + 1},'','')");

        // Filtering on ChatRound >= round keeps only this run's rows. Its two rows of one round
        // make one entry, titled by the first message.
        var rounds = history.GetRoundHistory("Today").Where(r => r.ChatRound >= round).ToList();
        Assert.Single(rounds);
        Assert.Equal("第一问 'quoted'", rounds[0].Title);
        Assert.Contains(history.GetRoundHistory("All time"), r => r.ChatRound == round + 1);
    }
}

public class PriceTests
{
    [Fact]
    public void ApiCostTakesPricesByPcField()
    {
        // Each entry's pc names the price it sets, and the entry key plays no part. The
        // En3DVoidErase entry sets ReplaceBgAPI to "2".
        AIDesktopTools.DataItems.APICost.parseAPICost("{\"En3DVoidErase\":{\"value\":\"2\",\"pc\":\"ReplaceBgAPI\"},\"Cut\":{\"value\":\"0\",\"pc\":\"PixelcutRemoveBgAPI\"},\"Pro\":{\"value\":\"20-40\",\"pc\":\"NanoBananaProAPI\"}}");
        Assert.Equal("2", AIDesktopTools.DataItems.APICost.ReplaceBgAPI);
        Assert.Equal("2", AIDesktopTools.DataItems.APICost.PixelcutRemoveBgAPI);
        Assert.Equal("20-40", AIDesktopTools.DataItems.APICost.NanoBananaProAPI);
        // HouseRenewAPI has no entry in the JSON and reads "0".
        Assert.Equal("0", AIDesktopTools.DataItems.APICost.HouseRenewAPI);
    }

    [Fact]
    public void ImageToVideoCostRules()
    {
        var kling = new AIDesktopTools.APIScoreParser.KlingImg2VideoAPI();
        // Before parseData, the defaults give a range of 25-80.
        Assert.Equal("25-80", kling.getScoreRange());
        var five = new DurationItem { Duration = "5" };
        var hd = new ResolutionItem { Resolution = "1080" };
        // 5 seconds at 1080 costs "40". 480 has no price and gives "0".
        Assert.Equal("40", kling.getValue(five, hd));
        Assert.Equal("0", kling.getValue(five, new ResolutionItem { Resolution = "480" }));

        // Three valid entries are not a full set: the defaults stay.
        kling.parseData(Newtonsoft.Json.Linq.JObject.Parse("{\"k\":{\"pc\":\"KlingImg2VideoAPI\",\"value\":[{\"resolution\":720,\"duration\":5,\"value\":1},{\"resolution\":1080,\"duration\":5,\"value\":2},{\"resolution\":720,\"duration\":10,\"value\":3}]}}"));
        // getValue also takes plain numbers for duration and resolution.
        Assert.Equal("40", kling.getValue(5, 1080));
        kling.parseData(Newtonsoft.Json.Linq.JObject.Parse("{\"k\":{\"pc\":\"KlingImg2VideoAPI\",\"value\":[{\"resolution\":720,\"duration\":5,\"value\":1},{\"resolution\":1080,\"duration\":5,\"value\":2},{\"resolution\":720,\"duration\":10,\"value\":3},{\"resolution\":1080,\"duration\":10,\"value\":4}]}}"));
        // With all four resolution and duration pairs present, the values replace the defaults,
        // and the range becomes min-max: 1-4.
        Assert.Equal("1-4", kling.getScoreRange());

        var replicate = new AIDesktopTools.APIScoreParser.Replicate_Img2VideoAPI();
        // This class has no defaults: its range is "0" until parsed, and then two entries are
        // enough to give 12-30.
        Assert.Equal("0", replicate.getScoreRange());
        replicate.parseData(Newtonsoft.Json.Linq.JObject.Parse("{\"r\":{\"pc\":\"Replicate_Img2VideoAPI\",\"value\":[{\"resolution\":720,\"duration\":5,\"value\":12},{\"resolution\":1080,\"duration\":10,\"value\":30}]}}"));
        Assert.Equal("12-30", replicate.getScoreRange());
        Assert.Equal("30", replicate.getValue(new DurationItem { Duration = "10" }, hd));
    }
}
