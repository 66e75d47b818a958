// Stand-in for the program's back end and cloud AI services (sign-in, account, billing, AI jobs, the agent's model) and for the user's local ComfyUI, written from the calls in src/Server.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ServerStandIn;

/// <summary>
/// Serves every path the client calls on 127.0.0.1. Users are those given to Start or by
/// --user/--password; billing answers unpaid unless SetCredits is called; each AI job is accepted
/// with an id, answers "processing" on its first poll and "succeeded" after, and its result is
/// computed from its input.
/// </summary>
public static class StandIn
{
    public const int JobCost = 2;

    private sealed class User
    {
        public string Account, Password, Token = "";
        public int Credits;
        public DateTime SignedOn;
        public readonly List<JsonObject> Consumed = new(), Saved = new(), Models = new();
    }

    private sealed class Job
    {
        public string Id, Path, Prompt, Boxes, Error;
        public byte[] Input;
        public int Polls;
        public bool Canceled, Recorded;
        public User Owner;
    }

    private static readonly ConcurrentDictionary<string, User> users = new();
    private static readonly ConcurrentDictionary<string, Job> jobs = new();
    private static readonly ConcurrentDictionary<string, byte[]> files = new();
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> toolResults = new();
    // The id of each ComfyUI prompt's SaveImage node, under which its history lists the output.
    private static readonly ConcurrentDictionary<string, string> comfySaveNodes = new();
    // The stand-in's own lists (home cards, notices, materials and their files) and the API name of each 3D path.
    private static readonly JsonNode Data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "StandInData.json")));

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.RunAsync();
    }

    /// <summary>
    /// Starts on 127.0.0.1 at the given port (0: a free one) with one user; returns the base URL.
    /// </summary>
    public static string Start(string account, string password, int port = 0)
    {
        var app = Build(new[] { "--urls", "http://127.0.0.1:" + port, "--user", account, "--password", password });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }

    /// <summary>Test-only: gives the user credits.</summary>
    public static void SetCredits(string account, int credits) => users[account].Credits = credits;

    /// <summary>Test-only: this many next job polls answer 503.</summary>
    public static int QueryOutages;

    private static int sdRunning;

    private static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        string account = app.Configuration["user"];
        if (!string.IsNullOrEmpty(account))
        {
            users[account] = new User { Account = account, Password = app.Configuration["password"] ?? "" };
        }
        app.Map("/{**path}", (Func<HttpContext, Task<IResult>>)Handle);
        return app;
    }

    private static async Task<IResult> Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        string path = req.Path.Value.ToLowerInvariant();
        string baseUrl = req.Scheme + "://" + req.Host;
        var form = new Dictionary<string, string>();
        foreach (var q in req.Query) form[q.Key] = q.Value;
        byte[] upload = null;
        if (req.HasFormContentType)
        {
            var f = await req.ReadFormAsync();
            foreach (var kv in f) form[kv.Key] = kv.Value;
            if (f.Files.Count > 0)
            {
                using var ms = new MemoryStream();
                foreach (var file in f.Files) await file.CopyToAsync(ms);
                upload = ms.ToArray();
            }
        }
        string token = req.Headers["token"].FirstOrDefault() ?? req.Headers["AppToken"].FirstOrDefault() ?? form.GetValueOrDefault("token");
        User user = users.Values.FirstOrDefault(u => u.Token.Length > 0 && u.Token == token);
        string F(string key) => form.GetValueOrDefault(key) ?? "";

        if (path.StartsWith("/standin/files/"))
        {
            return files.TryGetValue(path.Substring(15), out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound();
        }
        if (path.StartsWith("/standin/put/") && req.Method == "PUT")
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            files[path.Substring(13)] = ms.ToArray();
            return Results.Ok();
        }
        if (path.StartsWith("/standin/stream/") && jobs.TryGetValue(path.Substring(16), out var streamed))
        {
            return Results.Text("event: output\ndata: " + Describe(streamed) + "\n\nevent: done\ndata: {}\n", "text/event-stream");
        }
        if (path.EndsWith("/agent/tool_result"))
        {
            var posted = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
            var result = posted?["result"];
            string text = result?.GetValueKind() == System.Text.Json.JsonValueKind.String ? result.GetValue<string>() : result?.ToJsonString() ?? "";
            return toolResults.TryRemove(posted?["server_call_id"]?.ToString() ?? "", out var waiting) && waiting.TrySetResult(text) ? Results.Ok() : Results.StatusCode(410);
        }
        if (path.EndsWith("/agent/chat"))
        {
            if (user == null) return Results.StatusCode(401);
            return await AgentChat(ctx, JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()));
        }
        // The user's own SD web UI: progress is 1 once no txt2img is running, and txt2img answers the
        // ControlNet unit's input image computed as the jobs compute theirs, else a grey picture of its size.
        if (path == "/sdapi/v1/progress") return Json(new JsonObject { ["progress"] = Volatile.Read(ref sdRunning) > 0 ? 0.5 : 1.0 });
        if (path == "/sdapi/v1/interrupt") return Json(new JsonObject());
        if (path == "/controlnet/module_list") return Json(new JsonObject { ["module_list"] = new JsonArray("canny") });
        if (path == "/controlnet/model_list") return Json(new JsonObject { ["model_list"] = new JsonArray("control_standin_canny") });
        if (path == "/sdapi/v1/txt2img")
        {
            Interlocked.Increment(ref sdRunning);
            try
            {
                var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
                string capture = body?["alwayson_scripts"]?["controlnet"]?["args"]?[0]?["input_image"]?.ToString();
                int Side(string key) => int.TryParse(body?[key]?.ToString(), out int v) && v > 0 ? v : 512;
                int width = Side("width"), height = Side("height");
                byte[] image = capture != null ? Image(Convert.FromBase64String(capture), "") : Bmp(width, height, Enumerable.Repeat((byte)128, width * height).ToArray());
                return Json(new JsonObject { ["images"] = new JsonArray(Convert.ToBase64String(image)), ["parameters"] = new JsonObject(), ["info"] = "" });
            }
            finally
            {
                Interlocked.Decrement(ref sdRunning);
            }
        }
        // The user's own ComfyUI: an upload is kept by its name, a prompt runs at once on the image
        // its node "76" names (or on its prompt text), and its history lists the output under its SaveImage node.
        if (path == "/system_stats") return Json(new JsonObject());
        if (path == "/upload/image")
        {
            string name = Guid.NewGuid().ToString("N") + ".bmp";
            files["comfy_" + name] = upload;
            return Json(new JsonObject { ["name"] = name, ["subfolder"] = "", ["type"] = "input" });
        }
        if (path == "/prompt")
        {
            var nodes = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())?["prompt"]?.AsObject();
            string image = nodes?["76"]?["inputs"]?["image"]?.ToString() ?? "";
            string text = nodes?.Select(n => n.Value?["inputs"]?["text"]?.ToString()).FirstOrDefault(t => t != null) ?? "";
            string id = Guid.NewGuid().ToString("N");
            comfySaveNodes[id] = nodes?.FirstOrDefault(n => n.Value?["class_type"]?.ToString() == "SaveImage").Key ?? "9";
            files["comfy_" + id + ".bmp"] = Image(files.GetValueOrDefault("comfy_" + image), text);
            return Json(new JsonObject { ["prompt_id"] = id, ["number"] = 0 });
        }
        if (path.StartsWith("/history/"))
        {
            string id = path.Substring(9);
            var output = new JsonObject { ["images"] = new JsonArray(new JsonObject { ["filename"] = id + ".bmp", ["subfolder"] = "", ["type"] = "output" }) };
            var entry = new JsonObject { ["status"] = new JsonObject { ["completed"] = true, ["status_str"] = "success" }, ["outputs"] = new JsonObject { [comfySaveNodes.GetValueOrDefault(id, "9")] = output } };
            return Json(files.ContainsKey("comfy_" + id + ".bmp") ? new JsonObject { [id] = entry } : new JsonObject());
        }
        if (path == "/view") return files.TryGetValue("comfy_" + F("filename"), out var view) ? Results.Bytes(view, "image/bmp") : Results.NotFound();
        if (path == "/api/chat")
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
            string said = body?["messages"]?.AsArray().LastOrDefault()?["content"]?.ToString() ?? "";
            var lines = ("收到：" + said).Split(' ').Select(w => new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = w + " " }, ["done"] = false }.ToJsonString());
            return Results.Text(string.Join("\n", lines) + "\n{\"done\":true}\n", "application/x-ndjson");
        }
        if (path is "/api/ps" or "/api/tags") return Json(new JsonObject { ["models"] = new JsonArray() });
        if (path == "/v1/engines/list") return Json(new JsonArray());
        if (path.EndsWith("/login"))
        {
            if (!users.TryGetValue(F("account"), out var u) || u.Password != F("password")) return Fail("账号或密码错误");
            u.Token = Guid.NewGuid().ToString("N");
            return Ok(new JsonObject { ["token"] = u.Token, ["account"] = u.Account, ["nickname"] = u.Account, ["avatar"] = "" });
        }
        if (path.EndsWith("/get_base_info"))
        {
            return Ok(new JsonObject { ["recharge_option"] = "[]", ["aichat_models"] = "[]", ["update_info"] = "{}", ["contact_email"] = "", ["api_cost"] = "{}" });
        }
        string lang = F("lang") == "en" ? "en" : "zh-cn";
        if (path.EndsWith("/exe_navs")) return Ok(Listed("exe_navs", lang, baseUrl, e => true));
        if (path.EndsWith("/get_notices")) return Ok(Listed("notices", lang, baseUrl, e => true));
        if (path.EndsWith("/get_matlibs")) return Ok(Listed("matlibs", lang, baseUrl, e => e["tag"].ToString() == F("tag")));
        if (path.StartsWith("/standin/matlibs/"))
        {
            // A material's file as the data holds it; its thumbnail ("<file>.bmp") is a grey picture of the file.
            string name = path.Substring(17), text = Data["files"][name]?.ToString(), pictured = Data["files"][Path.GetFileNameWithoutExtension(name)]?.ToString();
            return text != null ? Results.Bytes(Encoding.UTF8.GetBytes(text), "application/octet-stream")
                : pictured != null && name.EndsWith(".bmp") ? Results.Bytes(Image(null, pictured), "image/bmp") : Results.NotFound();
        }

        if (token != null && token != "" && user == null) return Fail("INVALID_TOKEN");
        bool isJob = !path.StartsWith("/api/apptools/") && !path.StartsWith("/api/sketchupaccount/") && !path.StartsWith("/addons/");
        bool isPoll = isJob && path.Contains("query");
        if (isPoll || path.EndsWith("/cancel_task"))
        {
            if (!jobs.TryGetValue(F("id") != "" ? F("id") : F("task_id"), out var job)) return Fail("任务不存在");
            if (Interlocked.Decrement(ref QueryOutages) >= 0) return Results.StatusCode(503);
            Interlocked.Exchange(ref QueryOutages, 0);
            job.Canceled |= !isPoll;
            return Ok(Answer(job, baseUrl, ++job.Polls > 1));
        }
        if (user == null) return Fail("请先登录");

        if (isJob)
        {
            // A field naming an earlier upload (by its id), or holding the address of a stored file, makes that upload or file the input.
            string stored = baseUrl + "/standin/files/";
            byte[] input = upload ?? form.Values.Select(v => jobs.GetValueOrDefault(v)?.Input
                ?? (v.StartsWith(stored) ? files.GetValueOrDefault(v.Substring(stored.Length)) : null)).FirstOrDefault(b => b != null);
            var job = new Job { Id = Guid.NewGuid().ToString("N"), Path = path, Prompt = F("prompt"), Boxes = F("box_prompts"), Input = input, Owner = user };
            if ((input == null || input.Length == 0) && job.Prompt == "") job.Error = "未收到输入图片或提示词";
            else
            {
                // Jobs arrive in parallel: the charge and its record are taken together.
                lock (user)
                {
                    if (user.Credits < JobCost) return Fail("积分不足，请先充值");
                    user.Credits -= JobCost;
                    user.Consumed.Insert(0, new JsonObject { ["reason"] = path, ["score"] = JobCost, ["add_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                }
            }
            jobs[job.Id] = job;
            // The image-to-prompt call answers at once: a prompt in msg.output, or with
            // img2prompt=0 a description as msg itself.
            if (path.EndsWith("/qwenvl_predictions") && job.Error == null)
            {
                return F("img2prompt") == "0" ? Ok(Describe(job)) : Ok(new JsonObject { ["output"] = Describe(job) });
            }
            return Ok(Answer(job, baseUrl, false));
        }
        if (path.EndsWith("/get_uinfo") || path.EndsWith("/get_score") || path.EndsWith("/sign_score"))
        {
            // Each weekday (1 = Monday) has its score in the data; signing the day adds it to the credits, once.
            int today = ((int)DateTime.Now.DayOfWeek + 6) % 7 + 1;
            bool signing = path.EndsWith("/sign_score");
            if (signing)
            {
                lock (user)
                {
                    if (user.SignedOn == DateTime.Today) return Fail("今天已经签到过了");
                    user.SignedOn = DateTime.Today;
                    user.Credits += (int)Data["sign_scores"][today - 1];
                }
            }
            bool signed = user.SignedOn == DateTime.Today;
            var signs = new JsonObject();
            for (int d = 1; d <= 7; d++) signs[d.ToString()] = new JsonObject { ["is_signed"] = d == today && signed ? 1 : 0, ["score"] = (int)Data["sign_scores"][d - 1] };
            return Ok(new JsonObject
            {
                ["nickname"] = user.Account, ["avatar"] = "", ["score"] = user.Credits, ["sign_scores"] = signs.ToJsonString(),
                ["con_sign_days"] = signed ? 1 : 0, ["msg"] = signing ? "签到成功" : ""
            });
        }
        if (path.EndsWith("/scoredetails/get_list"))
        {
            int page = Math.Max(1, int.TryParse(F("page"), out var p) ? p : 1), size = Math.Max(1, int.TryParse(F("pagesize"), out var s) ? s : 10);
            var list = new JsonArray(user.Consumed.Skip((page - 1) * size).Take(size).Select(c => (JsonNode)c.DeepClone()).ToArray());
            return Json(new JsonObject { ["code"] = 1, ["data"] = new JsonObject { ["consume"] = new JsonObject { ["list"] = list, ["total"] = user.Consumed.Count } } });
        }
        if (path.EndsWith("/save_webai"))
        {
            // What the program sent under its own names (img_url, task_id, gen_type, prompt), the address also
            // under the name the video list reads.
            var record = new JsonObject(form.Where(kv => kv.Key != "token").Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value)));
            record["output_url"] = F("img_url");
            record["add_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (user)
            {
                record["id"] = user.Saved.Count + 1;
                user.Saved.Insert(0, record);
            }
            return Ok(new JsonObject { ["id"] = record["id"].GetValue<int>() });
        }
        if (path.EndsWith("_logs"))
        {
            // 3D jobs for the model list, videos (by their gen_type) for the video list, all saved records
            // for the others; 30 a page.
            int page = Math.Max(1, int.TryParse(F("page"), out var p) ? p : 1);
            lock (user)
            {
                var records = path.EndsWith("/get_model_logs") ? user.Models
                    : user.Saved.Where(r => !path.EndsWith("/get_video_logs") || r["gen_type"]?.ToString().Contains("video", StringComparison.OrdinalIgnoreCase) == true);
                return Ok(new JsonArray(records.Skip((page - 1) * 30).Take(30).Select(r => r.DeepClone()).ToArray()));
            }
        }
        if (path.EndsWith("/get_model_url"))
        {
            var record = user.Models.FirstOrDefault(r => r["id"].ToString() == F("id"));
            return record == null ? Fail("记录不存在") : Ok(record.DeepClone());
        }
        if (path.EndsWith("/upload_presign"))
        {
            string rid = Guid.NewGuid().ToString("N");
            return Json(new JsonObject { ["code"] = 1, ["data"] = new JsonObject { ["putUrl"] = baseUrl + "/standin/put/" + rid, ["reservationId"] = rid, ["contentType"] = F("content_type") } });
        }
        if (path.EndsWith("/upload_commit"))
        {
            return files.ContainsKey(F("reservation_id"))
                ? Json(new JsonObject { ["code"] = 1, ["data"] = new JsonObject { ["finalUrl"] = baseUrl + "/standin/files/" + F("reservation_id") } })
                : Fail("文件未上传");
        }
        if (path.EndsWith("/subscription_status"))
        {
            return Json(new JsonObject { ["code"] = 1, ["data"] = new JsonObject { ["has_subscription"] = false, ["status"] = "none", ["plan_score"] = 0 } });
        }
        if (path.EndsWith("/list_invoices"))
        {
            return Json(new JsonObject { ["code"] = 1, ["data"] = new JsonObject { ["list"] = new JsonArray(), ["has_more"] = false } });
        }
        return Fail(path.StartsWith("/api/sketchupaccount/") ? "没有订阅或账单" : "未知接口");
    }

    /// <summary>
    /// The agent's model, streamed as server-sent events: when the message names one of the offered tools, it
    /// asks for that tool (the JSON object in the message as arguments), waits for its result on
    /// /agent/tool_result and answers with it; else it echoes the message.
    /// </summary>
    private static async Task<IResult> AgentChat(HttpContext ctx, JsonNode body)
    {
        string said = body?["content"]?.ToString() ?? "";
        string tool = body?["tools"]?.AsArray().Select(t => t?["function"]?["name"]?.ToString()).FirstOrDefault(n => n != null && said.Contains(n));
        ctx.Response.ContentType = "text/event-stream";
        async Task Send(JsonObject evt)
        {
            await ctx.Response.WriteAsync("data: " + evt.ToJsonString() + "\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        string reply = "收到：" + said;
        if (tool != null)
        {
            int from = said.IndexOf('{'), to = said.LastIndexOf('}');
            string id = Guid.NewGuid().ToString("N");
            var result = toolResults[id] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await Send(new JsonObject { ["type"] = "tool_call", ["name"] = tool, ["server_call_id"] = id, ["args"] = from >= 0 && to > from ? JsonNode.Parse(said[from..(to + 1)]) : new JsonObject() });
            reply = tool + " 返回：" + await result.Task.WaitAsync(TimeSpan.FromMinutes(2));
        }
        await Send(new JsonObject { ["type"] = "content", ["content"] = reply });
        await Send(new JsonObject { ["type"] = "done" });
        return Results.Empty;
    }

    /// <summary>
    /// The job's state; when done, its output is computed from its input and stored for download.
    /// </summary>
    private static JsonObject Answer(Job job, string baseUrl, bool done)
    {
        var msg = new JsonObject { ["id"] = job.Id, ["task_id"] = job.Id, ["status"] = "processing", ["urls"] = new JsonObject { ["stream"] = baseUrl + "/standin/stream/" + job.Id } };
        if (job.Error != null || job.Canceled)
        {
            msg["status"] = job.Canceled ? "canceled" : "failed";
            msg["error"] = job.Error ?? "任务已取消";
        }
        else if (done && job.Path.Contains("image2prompt"))
        {
            msg["status"] = "succeeded";
            msg["output"] = new JsonArray(Describe(job));
        }
        else if (done && job.Path.Contains("image2model"))
        {
            // 3D jobs: a GLB box with the input's proportions; a multi-object job adds one part
            // per box prompt, shaped like its box, with its centre in the metadata.
            var (w, h) = Size(job.Input);
            files[job.Id + ".glb"] = Glb(w / (double)Math.Max(w, h), h / (double)Math.Max(w, h));
            msg["status"] = "succeeded";
            msg["glb_url"] = baseUrl + "/standin/files/" + job.Id + ".glb";
            // The finished job goes into its user's model history once, under the program's name for its API.
            lock (job.Owner)
            {
                if (!job.Recorded)
                {
                    job.Recorded = true;
                    files[job.Id + "_input"] = job.Input;
                    string api = Data["model_api_types"].AsObject().FirstOrDefault(t => job.Path.EndsWith(t.Key)).Value?.ToString();
                    job.Owner.Models.Insert(0, new JsonObject
                    {
                        ["id"] = job.Owner.Models.Count + 1, ["task_id"] = job.Id, ["api_type"] = api, ["result_url"] = msg["glb_url"].ToString(),
                        ["input_img"] = baseUrl + "/standin/files/" + job.Id + "_input", ["add_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    });
                }
            }
            if (job.Path.Contains("multiobjects"))
            {
                msg["model_glb"] = new JsonObject { ["url"] = msg["glb_url"].ToString() };
                var parts = new JsonArray();
                var metadata = new JsonArray();
                foreach (var box in JsonNode.Parse(job.Boxes == "" ? "[]" : job.Boxes).AsArray())
                {
                    double x0 = (double)box["x_min"], y0 = (double)box["y_min"], x1 = (double)box["x_max"], y1 = (double)box["y_max"];
                    string name = job.Id + "_part" + parts.Count + ".glb";
                    files[name] = Glb((x1 - x0) / Math.Max(w, h), (y1 - y0) / Math.Max(w, h));
                    metadata.Add(new JsonObject { ["object_index"] = parts.Count, ["translation"] = new JsonArray((x0 + x1) / 2 / w, (y0 + y1) / 2 / h, 0), ["scale"] = new JsonArray(1, 1, 1), ["rotation"] = new JsonArray(0, 0, 0, 1) });
                    parts.Add(new JsonObject { ["url"] = baseUrl + "/standin/files/" + name });
                }
                msg["individual_glbs"] = parts;
                msg["metadata"] = metadata;
            }
        }
        else if (done)
        {
            bool model = new[] { "image2model", "mesh", "tripo3d", "/runpod/run", "multiobjects" }.Any(job.Path.Contains), video = job.Path.Contains("video");
            string name = job.Id + (model ? ".obj" : video ? ".avi" : ".bmp");
            files[name] = model ? Model(job.Input) : video ? Avi(Image(job.Input, job.Prompt)) : Image(job.Input, job.Prompt);
            msg["status"] = "succeeded";
            // An image comes back as one address, as the tools read it; a model in a list.
            string url = baseUrl + "/standin/files/" + name;
            msg["output"] = model ? new JsonArray(url) : url;
        }
        // The screen and collage renders also report an upscale step that ends with the render.
        string first = msg["output"] is JsonArray outputs ? outputs.FirstOrDefault()?.ToString() : msg["output"]?.ToString();
        if (job.Path.Contains("screenrender") || job.Path.Contains("collagerender"))
        {
            string status = msg["status"].ToString();
            msg["upscale_status"] = status == "succeeded" ? "completed" : status;
            msg["upscaled_output"] = first;
        }
        return msg;
    }

    private static string Describe(Job job)
    {
        var (w, h) = Size(job.Input ?? Array.Empty<byte>());
        return $"A {w}x{h} picture" + (job.Prompt == "" ? "" : ": " + job.Prompt);
    }

    /// <summary>
    /// Width and height from a BMP or PNG header, else a square holding the bytes.
    /// </summary>
    private static (int, int) Size(byte[] b)
    {
        if (b.Length > 26 && b[0] == 'B' && b[1] == 'M') return (BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
        if (b.Length > 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return (b[18] << 8 | b[19], b[22] << 8 | b[23]);
        int side = (int)Math.Ceiling(Math.Sqrt(Math.Max(1, b.Length)));
        return (side, side);
    }

    /// <summary>
    /// An uncompressed 24/32-bit BMP comes back with its colours inverted; any other input
    /// becomes a grey BMP whose pixels are its bytes (a prompt alone gives the prompt's bytes).
    /// </summary>
    private static byte[] Image(byte[] input, string prompt)
    {
        byte[] b = input ?? Encoding.UTF8.GetBytes(prompt);
        if (b.Length > 54 && b[0] == 'B' && b[1] == 'M' && b[28] >= 24 && BitConverter.ToInt32(b, 30) == 0)
        {
            byte[] inverted = (byte[])b.Clone();
            for (int i = BitConverter.ToInt32(b, 10); i < inverted.Length; i++) inverted[i] = (byte)~inverted[i];
            return inverted;
        }
        int side = (int)Math.Ceiling(Math.Sqrt(b.Length));
        return Bmp(side, side, b);
    }

    /// <summary>
    /// A 24-bit BMP of the given size whose first grey pixels are the given bytes.
    /// </summary>
    private static byte[] Bmp(int width, int height, byte[] b)
    {
        int stride = (width * 3 + 3) & ~3;
        var bmp = new byte[54 + stride * height];
        Encoding.ASCII.GetBytes("BM").CopyTo(bmp, 0);
        BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(width).CopyTo(bmp, 18);
        BitConverter.GetBytes(height).CopyTo(bmp, 22);
        bmp[26] = 1;
        bmp[28] = 24;
        for (int i = 0; i < b.Length; i++)
        {
            int at = 54 + (i / width) * stride + (i % width) * 3;
            bmp[at] = bmp[at + 1] = bmp[at + 2] = b[i];
        }
        return bmp;
    }

    /// <summary>
    /// An uncompressed AVI, one second at 10 frames a second, each frame the given BMP's picture.
    /// </summary>
    private static byte[] Avi(byte[] bmp)
    {
        const int frames = 10;
        int width = BitConverter.ToInt32(bmp, 18), height = Math.Abs(BitConverter.ToInt32(bmp, 22));
        byte[] frame = bmp[BitConverter.ToInt32(bmp, 10)..], info = bmp[14..54];
        BitConverter.GetBytes(40).CopyTo(info, 0);
        BitConverter.GetBytes(frame.Length).CopyTo(info, 20);
        static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
        static byte[] Id(string id) => Encoding.ASCII.GetBytes(id);
        static byte[] Chunk(string id, params byte[][] parts)
        {
            byte[] data = parts.SelectMany(p => p).ToArray();
            return Id(id).Concat(BitConverter.GetBytes(data.Length)).Concat(data).Concat(new byte[data.Length % 2]).ToArray();
        }
        var avih = Chunk("avih", Ints(100000, frame.Length * frames, 0, 0x10, frames, 0, 1, frame.Length, width, height, 0, 0, 0, 0));
        var strh = Chunk("strh", Id("vids"), Id("DIB "), Ints(0, 0, 0, 1, frames, 0, frames, frame.Length, -1, 0, 0, width | height << 16));
        var movi = Chunk("LIST", Id("movi"), Enumerable.Repeat(Chunk("00db", frame), frames).SelectMany(c => c).ToArray());
        var idx1 = Chunk("idx1", Enumerable.Range(0, frames).SelectMany(i => Id("00db").Concat(Ints(0x10, 4 + i * (8 + frame.Length + frame.Length % 2), frame.Length))).ToArray());
        return Chunk("RIFF", Id("AVI "), Chunk("LIST", Id("hdrl"), avih, Chunk("LIST", Id("strl"), strh, Chunk("strf", info))), movi, idx1);
    }

    /// <summary>
    /// An OBJ box with the input image's proportions.
    /// </summary>
    private static byte[] Model(byte[] input)
    {
        var (w, h) = Size(input ?? Array.Empty<byte>());
        double x = w / (double)Math.Max(w, h), y = h / (double)Math.Max(w, h);
        var obj = new StringBuilder("o standin\n");
        for (int i = 0; i < 8; i++) obj.Append(FormattableString.Invariant($"v {(i & 1) * x} {(i >> 1 & 1) * y} {(i >> 2 & 1) * 0.1}\n"));
        obj.Append("f 1 3 4 2\nf 5 6 8 7\nf 1 2 6 5\nf 3 7 8 4\nf 1 5 7 3\nf 2 4 8 6\n");
        return Encoding.ASCII.GetBytes(obj.ToString());
    }

    /// <summary>
    /// A binary glTF box x by y by 0.1, its one node named "standin".
    /// </summary>
    private static byte[] Glb(double x, double y)
    {
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        for (int i = 0; i < 8; i++) { w.Write((float)((i & 1) * x)); w.Write((float)((i >> 1 & 1) * y)); w.Write((float)((i >> 2 & 1) * 0.1)); }
        foreach (int v in new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }) w.Write((ushort)v);
        var gltf = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "2.0" }, ["scene"] = 0, ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(0) }),
            ["nodes"] = new JsonArray(new JsonObject { ["mesh"] = 0, ["name"] = "standin" }),
            ["meshes"] = new JsonArray(new JsonObject { ["primitives"] = new JsonArray(new JsonObject { ["attributes"] = new JsonObject { ["POSITION"] = 0 }, ["indices"] = 1 }) }),
            ["accessors"] = new JsonArray(
                new JsonObject { ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = 8, ["type"] = "VEC3", ["min"] = new JsonArray(0, 0, 0), ["max"] = new JsonArray((float)x, (float)y, 0.1f) },
                new JsonObject { ["bufferView"] = 1, ["componentType"] = 5123, ["count"] = 36, ["type"] = "SCALAR" }),
            ["bufferViews"] = new JsonArray(new JsonObject { ["buffer"] = 0, ["byteLength"] = 96 }, new JsonObject { ["buffer"] = 0, ["byteOffset"] = 96, ["byteLength"] = 72 }),
            ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = 168 })
        }.ToJsonString();
        gltf = gltf.PadRight((gltf.Length + 3) & ~3);
        var glb = new MemoryStream();
        var g = new BinaryWriter(glb);
        g.Write(0x46546C67); g.Write(2); g.Write(12 + 8 + gltf.Length + 8 + 168);
        g.Write(gltf.Length); g.Write(0x4E4F534A); g.Write(Encoding.ASCII.GetBytes(gltf));
        g.Write(168); g.Write(0x004E4942); g.Write(bin.ToArray());
        return glb.ToArray();
    }

    /// <summary>
    /// A list from the stand-in's data: each text given per language in the one asked for, each address on this server.
    /// </summary>
    private static JsonArray Listed(string name, string lang, string baseUrl, Func<JsonNode, bool> keep)
    {
        return new JsonArray(Data[name].AsArray().Where(keep).Select(e => (JsonNode)new JsonObject(e.AsObject().Select(f => KeyValuePair.Create(f.Key,
            f.Value is JsonObject text ? text[lang].DeepClone() : f.Value.ToString().StartsWith("/standin/") ? JsonValue.Create(baseUrl + f.Value) : f.Value.DeepClone())))).ToArray());
    }

    private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
    private static IResult Ok(JsonNode msg) => Json(new JsonObject { ["code"] = 1, ["status"] = 1, ["msg"] = msg });
    private static IResult Fail(string msg) => Json(new JsonObject { ["code"] = 0, ["status"] = 0, ["msg"] = msg });
}
