/*
 * Tests the agent layer end to end. AgentTurnTests runs full turns against the server whose
 * address StandIn.Start returns. AgentSkillTests calls the built-in file skills through a
 * ToolRouter. AgentBridgeTests reaches a HostStandIn host over MCP and line JSON-RPC, and
 * AgentResultTests checks how tool results are turned into text for the model. Most tests follow
 * one path: register skills with a SkillManager, copy their enabled tools into a ToolRouter,
 * invoke tools by name with a JSON argument string, and check the string that comes back.
 * AgentTurnTests writes ServerHostOverride on the one shared Config instance.
 */
using System.Text.RegularExpressions;
using AIDesktopTools.Agent;
using AIDesktopTools.Agent.Skills;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HostBridgeStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerStandIn;
using Xunit;

namespace AIDesktopTools.Tests;

/// <summary>
/// Shares the "Server" collection with the other classes that point the shared Config at a server.
/// </summary>
[Collection("Server")]
public class AgentTurnTests
{
    [Fact]
    public async Task ToolCallRunsHereAndItsResultEndsTheTurn()
    {
        // A fresh password each run. StandIn.Start takes it with the account name and returns the
        // address that ServerAPI calls use once it is stored as ServerHostOverride.
        string password = Guid.NewGuid().ToString("N");
        Config.get().ServerHostOverride = StandIn.Start("agent-tester", password);
        // login answers through a callback, and the TaskCompletionSource turns that into an
        // awaitable result. TrySetResult ignores any second callback.
        var login = new TaskCompletionSource<ResponseData>();
        new ServerAPI().login("agent-tester", password, resp => login.TrySetResult(resp));
        var provider = AgentConfig.CreateDefault().GetProvider("cloud");
        // The token at msg.token becomes the cloud provider's API key. The 60-second WaitAsync
        // fails the test instead of letting it hang.
        provider.ApiKey = (await login.Task.WaitAsync(TimeSpan.FromSeconds(60))).GetString("msg.token");

        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".md");
        File.WriteAllText(file, "# 客厅\n面积 32 平方米");
        // Two skills are registered, but only their enabled tools reach the router. read_txt is
        // the tool the prompt asks for.
        var skills = new SkillManager();
        skills.Register(new XlsxSkill());
        skills.Register(new TextFileSkill());
        var router = new ToolRouter();
        skills.RegisterEnabledTools(router);
        var results = new List<string>();
        // OnToolResult records each tool name, so the test can check that exactly one tool,
        // read_txt, ran on this side.
        var runner = new AgentRunner(new AgentChatProvider(provider, router), router) { OnToolResult = (name, result) => results.Add(name) };

        // JsonConvert.ToString quotes and escapes the path, so the prompt carries a valid JSON
        // argument object even when the path holds backslashes.
        var run = await runner.RunAsync("请用 read_txt 读取 {\"file_path\": " + JsonConvert.ToString(file) + "}", CancellationToken.None);
        Assert.Equal("completed", run.StopReason);
        // FinalOutput must quote the file text exactly, including its newline, after the tool
        // name.
        Assert.Equal("read_txt 返回：# 客厅\n面积 32 平方米", run.FinalOutput);
        Assert.Equal(new[] { "read_txt" }, results);

        string error = null;
        // The server does not accept this key. The run stops with "error", and OnError receives
        // the Chinese message asking the user to log in again.
        provider.ApiKey = "stale";
        run = await new AgentRunner(new AgentChatProvider(provider, router), router) { OnError = e => error = e }.RunAsync("你好", CancellationToken.None);
        Assert.Equal("error", run.StopReason);
        Assert.Equal("登录已过期或无权限,请重新登录后再试。", error);

        // A server that opens the stream and then goes silent: stopping the run ends it.
        using var listener = StandInSession.ListenAsTheServer(out string address);
        // Answers the first request with an event-stream content type and flushes it, then never
        // writes or closes. The discard leaves the continuation running unawaited.
        _ = listener.GetContextAsync().ContinueWith(c => { c.Result.Response.ContentType = "text/event-stream"; c.Result.Response.OutputStream.Flush(); });
        // Cancels after 500 ms. The outer 10-second WaitAsync fails the test if cancelling does
        // not end the run on the silent stream.
        using var stop = new CancellationTokenSource(500);
        run = await new AgentRunner(new AgentChatProvider(provider, router), router).RunAsync("你好", stop.Token).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("cancelled", run.StopReason);
    }
}

public class AgentSkillTests
{
    /// <summary>
    /// Registers one skill's tools into a fresh router and calls a tool by name, with the anonymous
    /// args object serialized to a JSON string.
    /// </summary>
    private static async Task<string> Invoke(BuiltinSkill skill, string tool, object args)
    {
        var router = new ToolRouter();
        skill.RegisterTools(router);
        return await router.InvokeAsync(tool, JObject.FromObject(args).ToString());
    }

    [Fact]
    public async Task XlsxIsWrittenAndReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        // Headers and rows go in as string arrays, and the result text must name the output path.
        var created = await Invoke(new XlsxSkill(), "create_xlsx", new { headers = new[] { "房间", "面积" }, rows = new[] { new[] { "客厅", "32" } }, output_path = path });
        Assert.Contains(path, created);
        // read_xlsx answers with JSON holding headers and rows arrays, so the first header and the
        // first cell can be compared.
        var read = JObject.Parse(await Invoke(new XlsxSkill(), "read_xlsx", new { file_path = path }));
        Assert.Equal("房间", read["headers"][0].ToString());
        Assert.Equal("客厅", read["rows"][0][0].ToString());
    }

    [Fact]
    public async Task PdfIsWrittenAndReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        Assert.Contains(path, await Invoke(new PdfSkill(), "create_pdf", new { title = "Plan", content = "Living room 32 m2", output_path = path }));
        var read = await Invoke(new PdfSkill(), "read_pdf", new { file_path = path });
        Assert.StartsWith("PDF 共 1 页", read);
        // Without a Windows CJK font the PDF uses a built-in CID font, whose text pypdf reads back letter-spaced.
        Assert.Contains("Livingroom32m2", Regex.Replace(read, @"\s", ""));
    }

    [Fact]
    public async Task FailingScriptGivesItsErrorAsTheResult()
    {
        // For a missing file, the tool reports the failure as its result string, beginning with
        // the error prefix, instead of throwing.
        var result = await Invoke(new TextFileSkill(), "read_txt", new { file_path = "/no/such/file.txt" });
        Assert.StartsWith("错误: 文件不存在", result);
    }
}

public class AgentBridgeTests
{
    [Fact]
    public async Task McpToolCallReachesTheHostAddon()
    {
        // The Blender entry as the agent configures it points the MCP server at the add-on's port.
        using var host = new HostStandIn(BlenderAddonInstaller.DefaultMcpPort);
        // The command runs HostBridgeStandIn.dll under dotnet from the test output folder.
        // ConfigureBlenderMcpServer then adjusts the entry for the add-on's port.
        var blender = new McpServerConfig { Id = "blender", Name = "Blender", Command = "dotnet", Args = new[] { Path.Combine(AppContext.BaseDirectory, "HostBridgeStandIn.dll") } };
        BlenderAddonInstaller.ConfigureBlenderMcpServer(blender);
        var skills = new SkillManager();
        skills.Register(new McpSkill(blender));
        // Initialization must report nothing before the tools are copied into the router.
        Assert.Empty(await skills.InitializeEnabledSkillsAsync(CancellationToken.None));
        var router = new ToolRouter();
        skills.RegisterEnabledTools(router);

        // get_scene_info returns JSON text listing the host's objects, with Cube first.
        var scene = JObject.Parse(await router.InvokeAsync("get_scene_info", "{}"));
        Assert.Equal("Cube", scene["objects"][0]["name"].ToString());
        // A failed host call comes back as a result string with the 错误: prefix and the host's
        // message, not as an exception.
        Assert.Equal("错误: Object not found: Lamp", await router.InvokeAsync("get_object_info", "{\"name\":\"Lamp\"}"));
        skills.Dispose();
    }

    [Fact]
    public async Task RhinoJoinsAsItsActiveBackendWhileSwitchedOn()
    {
        var config = AgentConfig.CreateDefault();
        config.ActiveRhinoBackendId = RhinoMcpBackends.Legacy;
        // With the legacy backend chosen but RhinoMcpEnabled still false, GetActiveServer gives
        // null.
        Assert.Null(RhinoMcpBackends.GetActiveServer(config));
        config.RhinoMcpEnabled = true;
        // Rhino's add-on is the host stand-in; the MCP stand-in in place of rhino_mcp.server finds it through BLENDER_PORT.
        using var host = new HostStandIn(0);
        // The legacy entry in config.McpServers is changed before GetActiveServer is called. The
        // launched process is then HostBridgeStandIn.dll, with BLENDER_PORT set to the port
        // host.Port reports for the 0 it was given.
        var stored = config.McpServers.First(s => s.Id == RhinoMcpBackends.Legacy);
        stored.Command = "dotnet";
        stored.Args = new[] { Path.Combine(AppContext.BaseDirectory, "HostBridgeStandIn.dll") };
        stored.Env = new Dictionary<string, string> { ["BLENDER_PORT"] = host.Port.ToString() };
        var skills = new SkillManager();
        skills.Register(new McpSkill(RhinoMcpBackends.GetActiveServer(config)));
        // Only the skill with id rhino_legacy is initialized here.
        Assert.Empty(await skills.InitializeSkillAsync("rhino_legacy", CancellationToken.None));
        var router = new ToolRouter();
        skills.RegisterEnabledTools(router);
        await router.InvokeAsync("create_box", "{\"name\":\"Wall\"}");
        // host.Run asks the host directly, so finding Wall there shows that the create_box call
        // passed through the MCP process to the host.
        Assert.Equal("Wall", host.Run("get_object_info", new System.Text.Json.Nodes.JsonObject { ["name"] = "Wall" })["name"].ToString());
        skills.Dispose();
    }

    [Fact]
    public async Task SketchUpClientSpeaksLineJsonRpc()
    {
        // On the plugin's port, where the program's own check finds it and its required tools.
        using var host = new HostStandIn(SketchUpMcpInstaller.DefaultMcpPort, jsonRpcLines: true);
        // The compatibility check goes to DefaultMcpPort, which is why the host listens there.
        // (true, "") means success with no message.
        Assert.Equal((true, ""), SketchUpMcpInstaller.CheckAddonServerCompatibility());
        var client = new SketchUpBridgeClient(host.Port);
        Assert.Contains("DesignToolbox SketchUp MCP", (await client.HelloAsync(CancellationToken.None))["result"]["plugin"].ToString());
        await client.CallToolAsync("create_box", new JObject { ["name"] = "Wall" }, CancellationToken.None);
        var scene = await client.CallToolAsync("get_scene_info", null, CancellationToken.None);
        // After create_box, the host must report two objects.
        Assert.Equal(2, scene["result"]["object_count"].Value<int>());
        // An unknown command comes back as a JSON-RPC error object with code -32000, not as an
        // exception.
        Assert.Equal(-32000, (await client.CallToolAsync("explode", null, CancellationToken.None))["error"]["code"].Value<int>());
    }
}

public class AgentResultTests
{
    [Fact]
    public void UndecodableImageBlockBecomesAWarning()
    {
        // Well-formed base64 whose bytes are no image.
        string data = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(new string('x', 90)));
        // The text block passes through, and the image block's bytes fail to decode.
        var result = McpImageResultNormalizer.Default.NormalizeToolCallResult(JObject.Parse(
            "{\"content\":[{\"type\":\"text\",\"text\":\"viewport\"},{\"type\":\"image\",\"data\":\"" + data + "\",\"mimeType\":\"image/png\"}]}"));
        Assert.True(result.HadDecodeError);
        Assert.Empty(result.Images);
        // \r is removed so the comparison holds with either line ending. The undecodable image
        // shows as a placeholder line.
        Assert.Equal("viewport\n[Image: no data]", result.DisplayText.Replace("\r", ""));
        // ProviderText is the JSON meant for the model, marked "warning" with a fixed summary.
        var provider = JObject.Parse(result.ProviderText);
        Assert.Equal("warning", provider["status"].ToString());
        Assert.Equal("MCP image result was returned but could not be decoded.", provider["summary"].ToString());
    }

    [Fact]
    public void SanitizerDropsImageDataAndCutsLongResults()
    {
        // A data URI with 200 base64 characters. The sanitizer replaces the whole URI, whether it
        // sits in a JSON value or in plain text.
        string dataUri = "data:image/png;base64," + new string('A', 200);
        Assert.Equal("{\"status\":\"ok\",\"preview\":\"[image data omitted]\"}",
            AgentToolResultSanitizer.SanitizeForProvider("{\"status\":\"ok\",\"preview\":\"" + dataUri + "\"}"));
        // Only the URI is replaced, and the text on the next line stays.
        Assert.Equal("shot: [image data omitted]\nnext", AgentToolResultSanitizer.SanitizeForProvider("shot: " + dataUri + "\nnext"));

        // With a limit of 200, the 2000-character log field is dropped, status is kept, and
        // _truncated is set to true.
        var light = JObject.Parse(AgentToolResultSanitizer.SanitizeForProvider(
            new JObject { ["status"] = "success", ["log"] = new string('x', 2000) }.ToString(), 200));
        Assert.Equal("success", light["status"].ToString());
        Assert.Null(light["log"]);
        Assert.True(light["_truncated"].Value<bool>());

        // Plain text over the limit is wrapped as JSON with a summary field. That summary is 4000
        // characters long, not 200.
        var cut = JObject.Parse(AgentToolResultSanitizer.SanitizeForProvider(new string('y', 5000), 200));
        Assert.Equal(4000, cut["summary"].ToString().Length);
    }
}
