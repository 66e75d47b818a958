/*
 * Maps seven agent action names to async handlers. Each handler takes a JSON argument string and
 * returns a readable result string. The handlers are registered on a ToolRouter with either a
 * server schema from LocalToolSchemaCache or a local fallback schema. Most handlers follow one
 * path: parse the arguments, turn the input into a local file (downloading URLs into the cache
 * folder), shrink or re-encode it, submit a job over HTTP, read the task id, poll until the job
 * ends, download the output into the cache folder, and report either the saved path or an "错误:"
 * message. Callback-style APIs are bridged to await through TaskCompletionSource and bounded by
 * AwaitWithTimeout or per-step delays. Background removal keeps per-user, per-input state in a
 * locked static dictionary so that repeated calls resume the same remote task instead of
 * submitting again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HttpUtils = AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 设计工具集：去背景、去水印、多角度图像生成、文生图、图片描述、细节增强、六视图生成
    /// </summary>
    public static class DesignTools
    {
        /// <summary>单次工具执行超时（3分钟）</summary>
        private const int TOOL_TIMEOUT_MS = 180000;
        /// <summary>
        /// This limit is 240000 ms, or 4 minutes. It bounds submission plus polling inside
        /// HandleRemoveBackground through a CancellationTokenSource. It is separate from
        /// TOOL_TIMEOUT_MS, which only AwaitWithTimeout uses.
        /// </summary>
        internal const int RemoveBackgroundTimeoutMs = 240000;
        /// <summary>
        /// Every read, insert and removal on RemoveBackgroundStates happens inside a lock on this
        /// object, because the Dictionary itself is not thread-safe and several agent calls can
        /// touch it at once.
        /// </summary>
        private static readonly object RemoveBackgroundStateSync = new object();
        /// <summary>
        /// Keys come from BuildRemoveBackgroundStateKey and are compared ordinally. An entry is
        /// dropped on success or on a definite failure, or pruned once it has been idle and unheld
        /// for more than 24 hours.
        /// </summary>
        private static readonly Dictionary<string, RemoveBackgroundAgentState> RemoveBackgroundStates =
            new Dictionary<string, RemoveBackgroundAgentState>(StringComparer.Ordinal);

        public static bool IsFastMode { get; set; } = true;

        /// <summary>
        /// Holds the per-input state. Gate serialises calls for the same input. TaskId remembers
        /// the remote task so a later call can resume polling it. UpdatedAtUtc feeds the 24-hour
        /// pruning in GetOrCreateRemoveBackgroundState.
        /// </summary>
        private sealed class RemoveBackgroundAgentState
        {
            /// <summary>
            /// The semaphore has a capacity of 1, so at most one call holds it. CurrentCount &gt; 0
            /// therefore means no call is using this state, which is the condition the pruning
            /// checks before discarding an entry.
            /// </summary>
            public SemaphoreSlim Gate { get; } = new SemaphoreSlim(1, 1);

            /// <summary>
            /// An empty string means no remote task is known yet. HandleRemoveBackground then
            /// resolves the image and submits a new task.
            /// </summary>
            public string TaskId { get; set; } = "";

            public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        }

        /// <summary>
        /// 获取所有 action → async handler 的映射
        /// </summary>
        public static Dictionary<string, Func<string, Task<string>>> GetHandlers()
        {
            // A new dictionary is built on every call, so a caller may change it without affecting
            // others. Its keys must match the names array in RegisterAll for a tool to be
            // registered.
            return new Dictionary<string, Func<string, Task<string>>>
            {
                ["remove_background"]   = HandleRemoveBackground,
                ["remove_watermark"]    = HandleRemoveWatermark,
                ["multi_angle_image"]   = HandleMultiAngleImage,
                ["text_to_image"]       = HandleText2Image,
                ["describe_image"]      = HandleDescribeImage,
                ["detail_enhance"]      = HandleDetailEnhance,
                ["generate_6view"]      = HandleGenerate6View,
            };
        }

        /// <summary>
        /// 将所有工具 handler 逐一注册到指定的 ToolRouter，优先使用服务器端 schema
        /// </summary>
        public static void RegisterAll(ToolRouter router)
        {
            // This array, not the handler dictionary, fixes which tools are attempted and in what
            // order. A name here without a handler is only logged.
            var names = new[]
            {
                "remove_background", "remove_watermark",
                "multi_angle_image", "text_to_image",
                "describe_image", "detail_enhance", "generate_6view"
            };
            var handlers = GetHandlers();
            foreach (var name in names)
            {
                // The server schema wins when present. DeepClone gives the router its own copy, so
                // later edits by the router cannot change the cached schema.
                var serverSchema = LocalToolSchemaCache.GetSchema(name);
                if (serverSchema != null && handlers.ContainsKey(name))
                {
                    router.RegisterWithSchema(name, handlers[name], (JObject)serverSchema.DeepClone());
                    System.Diagnostics.Trace.WriteLine($"[DesignTools] '{name}' → server schema");
                }
                else if (handlers.ContainsKey(name))
                {
                    // fallback: 使用本地 schema
                    var fallbackSchema = LocalFallbackToolSchemas.GetSchema(name);
                    // When neither the server nor the local fallback supplies a schema, the tool
                    // is left unregistered and the agent cannot call it.
                    if (fallbackSchema != null)
                    {
                        router.RegisterWithSchema(name, handlers[name], fallbackSchema);
                        System.Diagnostics.Trace.WriteLine($"[DesignTools] '{name}' → local fallback schema");
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine($"[DesignTools] '{name}' → 服务端无 schema，跳过注册");
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine($"[DesignTools] '{name}' → 服务端无 schema，跳过注册");
                }
            }
        }

        // ═══════════ 去背景 ═══════════

        static async Task<string> HandleRemoveBackground(string argsJson)
        {
            // The raw image_path string, URL or local path as given, is the identity of the job.
            // Because it is not replaced by the resolved path, the same input string maps to the
            // same state key and remote task across calls.
            string inputIdentity = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(inputIdentity))
                return "错误: 未提供图片路径 (image_path)";

            // Concurrent calls for the same user and input queue on this gate, while different
            // inputs run in parallel. The wait itself has no time limit.
            string stateKey = BuildRemoveBackgroundStateKey(inputIdentity);
            RemoveBackgroundAgentState state = GetOrCreateRemoveBackgroundState(stateKey);
            await state.Gate.WaitAsync();
            try
            {
                // Touching the timestamp before any work keeps the entry clear of the 24-hour
                // pruning while it is in use.
                state.UpdatedAtUtc = DateTime.UtcNow;
                // One token covers both the submit and the polling below. Its cancellation
                // surfaces either as timeout.IsCancellationRequested or as an
                // OperationCanceledException from the query.
                using var timeout = new System.Threading.CancellationTokenSource();
                using var api = new RemoveBgAPI();
                timeout.CancelAfter(RemoveBackgroundTimeoutMs);
                // Called before TryGetCompletedResult and CurrentTaskId are read, so those reflect
                // any earlier task the API has tied to this input.
                api.RestoreTaskForInput(inputIdentity);

                // Fast path: a finished result whose file is still on disk is acknowledged and
                // returned without any network submit. If the file has since been deleted, the
                // code falls through to resume or resubmit.
                if (api.TryGetCompletedResult(out var restoredResponse))
                {
                    string restoredPath = restoredResponse.RawData?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(restoredPath) && System.IO.File.Exists(restoredPath))
                    {
                        string completedTaskId = api.CurrentTaskId;
                        api.AcknowledgeResult(completedTaskId);
                        RemoveRemoveBackgroundState(stateKey, state);
                        return $"去背景完成。结果图片已保存到: {restoredPath}";
                    }
                }

                // The API's current task id is preferred, with the id this process remembered as
                // the fallback. A non-empty id means polling resumes instead of a second submit.
                string taskId = !string.IsNullOrEmpty(api.CurrentTaskId)
                    ? api.CurrentTaskId
                    : state.TaskId;
                if (!string.IsNullOrEmpty(taskId))
                {
                    state.TaskId = taskId;
                    state.UpdatedAtUtc = DateTime.UtcNow;
                }

                // The image is resolved, and downloaded if it is a URL, only when no task is
                // known, so a resumed call never re-downloads.
                if (string.IsNullOrEmpty(taskId))
                {
                    string filePath = await ResolveImagePathAsync(inputIdentity);
                    if (string.IsNullOrEmpty(filePath))
                        return $"错误: 图片不存在或下载失败: {inputIdentity}";

                    var submit = await api.SubmitUserActionAsync(
                        filePath,
                        inputIdentity,
                        timeout.Token);
                    if (submit.isError)
                    {
                        // If the timeout fired or the API still reports a pending task, the server
                        // may have accepted the submit. The state is then kept so the next call
                        // retries the same task; otherwise the state is dropped so the next call
                        // starts fresh.
                        bool submitUnconfirmed = timeout.IsCancellationRequested || api.HasPendingTask;
                        if (!submitUnconfirmed)
                            RemoveRemoveBackgroundState(stateKey, state);
                        string submitError = submit.ErrorInfo;
                        // A non-empty ErrorInfo from the API is shown as is. Only when it is
                        // missing is a message chosen according to whether the submit is
                        // unconfirmed.
                        if (string.IsNullOrEmpty(submitError))
                        {
                            submitError = submitUnconfirmed
                                ? "提交响应未确认，再次调用将安全重试同一任务"
                                : "提交去背景任务失败";
                        }
                        return $"错误: {submitError}";
                    }

                    // The submit succeeded but no id came back. The state stays, with a fresh
                    // timestamp, so another call can retry under the same request.
                    taskId = ParseTaskId(submit);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        state.UpdatedAtUtc = DateTime.UtcNow;
                        return "错误: 未获取到任务ID；当前请求编号已保留，再次调用将安全重试";
                    }
                    state.TaskId = taskId;
                    state.UpdatedAtUtc = DateTime.UtcNow;
                }

                try
                {
                    // Waits until the task reaches a terminal state or the 4-minute token fires;
                    // the latter throws OperationCanceledException, which is caught below.
                    var queryResult = await api.QueryUntilTerminalAsync(
                        taskId,
                        timeout.Token);

                    if (queryResult.isError)
                    {
                        // The same rule as for the submit applies: if the API still reports a
                        // pending task, the state is kept and only refreshed, so a later call can
                        // query again.
                        if (!api.HasPendingTask)
                            RemoveRemoveBackgroundState(stateKey, state);
                        else
                            state.UpdatedAtUtc = DateTime.UtcNow;
                        return $"错误: {queryResult.ErrorInfo ?? "去背景任务失败"}";
                    }

                    // RawData is treated as a local file path here and checked with File.Exists. A
                    // value that is not an existing file counts as no result.
                    string outputUrl = queryResult.RawData?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(outputUrl) && System.IO.File.Exists(outputUrl))
                    {
                        api.AcknowledgeResult(taskId);
                        RemoveRemoveBackgroundState(stateKey, state);
                        return $"去背景完成。结果图片已保存到: {outputUrl}";
                    }

                    // The task finished but there is no file. The task id is kept so the next call
                    // skips the submit and queries this task again.
                    state.TaskId = taskId;
                    state.UpdatedAtUtc = DateTime.UtcNow;
                    return "错误: 任务完成但未获取到结果文件";
                }
                catch (OperationCanceledException)
                {
                    // On timeout the remote task may still be running. The id is kept, so the next
                    // call goes straight to QueryUntilTerminalAsync with it.
                    state.TaskId = taskId;
                    state.UpdatedAtUtc = DateTime.UtcNow;
                    return "错误: 去背景任务仍在后台处理；再次调用将继续查询同一任务";
                }
            }
            finally
            {
                // The release sits in finally, so a return or an exception on any path frees the
                // gate. Otherwise later calls for this input would wait forever.
                state.Gate.Release();
            }
        }

        /// <summary>
        /// 归一化图片输入：识别 URL 则下载到本地缓存，本地路径直接返回。
        /// </summary>
        static async Task<string> ResolveImagePathAsync(string imagePath)
        {
            // Callers treat null as "input not usable" and report their own error message.
            if (string.IsNullOrEmpty(imagePath))
                return null;

            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return await DownloadUrlToCacheAsync(imagePath);
            }

            return System.IO.File.Exists(imagePath) ? imagePath : null;
        }

        static async Task<string> AwaitWithTimeout(Task<string> task)
        {
            // Races the work against a 3-minute delay tied to AgentContext.CancellationToken. If
            // the agent is cancelled, the delay task completes early as cancelled, and the check
            // below tells that apart from a timeout. The raced task is not stopped; its later
            // result is simply not read.
            var completed = await Task.WhenAny(task, Task.Delay(TOOL_TIMEOUT_MS, AgentContext.CancellationToken));
            if (completed == task)
                return await task;
            if (AgentContext.CancellationToken.IsCancellationRequested)
                return "错误: 操作已取消";
            return "错误: 操作超时（超过3分钟未完成），请稍后重试";
        }

        // ═══════════ 去水印 ═══════════

        static async Task<string> HandleRemoveWatermark(string argsJson)
        {
            string imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            string resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return $"错误: 图片不存在或下载失败: {imagePath}";
            imagePath = resolvedPath;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // callback thread that calls TrySetResult. TrySetResult is used because only the first
            // outcome matters.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new RemoveWatermarkAPI();
            api.ResetQueryCount();

            // Uses the same "_FILE_" shape as the other submissions in this class: a nested
            // dictionary from form field name to local file path, kept apart from plain form
            // fields.
            var fileData = new Dictionary<string, object>
            {
                ["_FILE_"] = new Dictionary<string, object> { ["image"] = imagePath }
            };

            // The callbacks chain submit, task id, Query, output URL and download. Every branch
            // ends by completing tcs with either a success or an "错误:" string, which
            // AwaitWithTimeout then returns.
            api.Predictions(fileData, (resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult($"错误: {resp.ErrorInfo ?? "提交去水印任务失败"}");
                    return;
                }

                string taskId = ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }

                api.Query(taskId, (queryResp) =>
                {
                    if (queryResp.isError)
                    {
                        tcs.TrySetResult($"错误: {queryResp.ErrorInfo ?? "去水印任务失败"}");
                        return;
                    }

                    string outputUrl = ExtractOutputUrl(queryResp);
                    if (string.IsNullOrEmpty(outputUrl))
                    {
                        tcs.TrySetResult("错误: 去水印成功但未返回输出图片地址");
                        return;
                    }

                    // A fresh random name in the cache folder, always with a .png extension
                    // whatever format the server returns.
                    string savePath = GetCachePath(".png");
                    api.DownloadImg(outputUrl, savePath, (dlResp) =>
                    {
                        if (dlResp != null && !dlResp.isError && System.IO.File.Exists(savePath))
                        {
                            tcs.TrySetResult($"去水印完成。结果图片已保存到: {savePath}");
                        }
                        else
                        {
                            tcs.TrySetResult("错误: 下载去水印结果失败");
                        }
                    });
                });
            });

            return await AwaitWithTimeout(tcs.Task);
        }

        // ═══════════ 多角度图像生成 ═══════════

        static async Task<string> HandleMultiAngleImage(string argsJson)
        {
            // ParseArgs never returns null for bad or empty JSON, only an empty object, so a
            // missing image_path reaches the error below instead of throwing.
            var args = ParseArgs(argsJson);
            string imagePath = args?["image_path"]?.ToString();
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            string resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return $"错误: 图片不存在或下载失败: {imagePath}";
            imagePath = resolvedPath;

            // 解析角度数组，每项含 h/v/zoom 三个独立参数；未提供时使用默认三视角
            var anglesList = new List<(double H, double V, double Zoom)>();
            // Each item of the angles array defaults a missing h or v to 0 and a missing zoom to
            // 5. For example, [{"h":90}] yields (90, 0, 5). A missing, non-array or empty "angles"
            // falls back to the defaults below.
            var anglesArr = args?["angles"] as JArray;
            if (anglesArr != null && anglesArr.Count > 0)
            {
                foreach (JToken item in anglesArr)
                {
                    double h = item["h"]?.Value<double>() ?? 0;
                    double v = item["v"]?.Value<double>() ?? 0;
                    double zoom = item["zoom"]?.Value<double>() ?? 5;
                    anglesList.Add((h, v, zoom));
                }
            }
            // The three default views are (h 0, v 90), (h 315, v 0) and (h 45, v 0), all at zoom
            // 5.
            if (anglesList.Count == 0)
            {
                // 默认三个视角
                anglesList.Add((0, 90, 5));
                anglesList.Add((315, 0, 5));
                anglesList.Add((45, 0, 5));
            }

            // 上传前缩放到 1536px 以加快服务端推理速度
            string uploadPath = PrepareImageForUpload(imagePath, maxLongSide: 1536);

            // 依次提交所有角度（间隔约 1 秒）
            var token = Config.get()?.UserBaseInfo?.Token ?? "";
            // The original-size fields are read once from the unscaled source and copied into
            // every request. The server therefore gets the true source dimensions even when the
            // uploaded file has been shrunk to 1536 px.
            var originalSizeFormData = new Dictionary<string, object>();
            AIMultiAngleGenAPI.TryAddOriginalImageSize(originalSizeFormData, imagePath);
            var submitEntries = new List<(string Desc, TaskCompletionSource<ResponseData> Tcs)>();

            // Requests are fired one after another, 1 second apart, without waiting for replies;
            // replies are collected in the next loop. With three angles the last request leaves
            // about 2 seconds after the first.
            for (int i = 0; i < anglesList.Count; i++)
            {
                var (h, v, zoom) = anglesList[i];
                // desc is used only in logs and messages. The form values below use the invariant
                // culture, so 22.5 is always sent as "22.5" and never as "22,5".
                string desc = string.Format("h={0}° v={1}° zoom={2}", h, v, zoom);
                if (i > 0)
                    await Task.Delay(1000);
                var formData = new Dictionary<string, object>
                {
                    ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = uploadPath },
                    ["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
                    {
                        ["input_image"] = ImageUploadPolicies.EditJpeg1024
                    },
                    ["horizontal_angle"] = h.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["vertical_angle"]   = v.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["zoom"]             = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture),
                };
                foreach (var pair in originalSizeFormData)
                    formData[pair.Key] = pair.Value;
                if (!string.IsNullOrEmpty(token))
                    formData["token"] = token;

                var submitTcs = new TaskCompletionSource<ResponseData>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Each angle gets its own HttpUtils instance, and the callback only completes that
                // angle's TaskCompletionSource.
                var http = new HttpUtils("https://obnorex.ai/api/winfaleditfunctions");
                http.PostForm("/multi_angle_gen", formData, (resp) => submitTcs.TrySetResult(resp));

                submitEntries.Add((desc, submitTcs));
                System.Diagnostics.Trace.WriteLine($"[DesignTools] multi_angle_gen 已发出请求 ({desc})");
            }

            // 等待所有提交响应，收集 taskId
            var tasks     = new List<(string Desc, string TaskId)>();
            var errors    = new List<string>();

            // Replies are awaited in submit order, each for up to 30 seconds from when its own
            // wait starts. A failure adds to errors and skips that angle instead of aborting the
            // others.
            for (int i = 0; i < submitEntries.Count; i++)
            {
                var (desc, submitTcs) = submitEntries[i];
                string label = $"视角{i + 1}";

                ResponseData resp;
                var submitCompleted = await Task.WhenAny(submitTcs.Task, Task.Delay(30000));
                if (submitCompleted != submitTcs.Task)
                {
                    errors.Add($"{label} 提交超时");
                    System.Diagnostics.Trace.WriteLine($"[DesignTools] multi_angle_gen 提交超时: {desc}");
                    continue;
                }
                resp = await submitTcs.Task;

                if (resp.isError)
                    { errors.Add($"{label} {resp.ErrorInfo ?? "提交失败"}"); System.Diagnostics.Trace.WriteLine($"[DesignTools] multi_angle_gen 提交出错 ({desc})，ErrorInfo: {resp.ErrorInfo}，RawData: {resp.RawData}"); continue; }

                // 业务层错误
                int returnCode = resp.GetInt("status");
                // The HTTP call succeeded but the body reports failure: a negative "status" is a
                // business error. Its "msg" is shown when present.
                if (returnCode < 0)
                {
                    string bizMsg = resp.GetString("msg");
                    errors.Add($"{label} {(string.IsNullOrEmpty(bizMsg) || bizMsg == "" ? "服务端返回错误" : bizMsg)}");
                    System.Diagnostics.Trace.WriteLine($"[DesignTools] multi_angle_gen 业务错误 ({desc})，RawData: {resp.RawData}");
                    continue;
                }

                string taskId = ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                    { errors.Add($"{label} 未获取到任务ID"); System.Diagnostics.Trace.WriteLine($"[DesignTools] multi_angle_gen 未获取到任务ID ({desc})，RawData: {resp.RawData}"); continue; }

                tasks.Add((desc, taskId));
                System.Diagnostics.Trace.WriteLine($"[DesignTools] multi_angle_gen 已提交 ({desc}) → taskId={taskId}");
            }

            // The call fails as a whole only when no angle produced a task id. Otherwise the
            // successful ones are polled and any submit errors are appended to the summary.
            if (tasks.Count == 0)
                return $"错误: 所有角度提交均失败。{string.Join("; ", errors)}";

            // 轮询所有任务 + 并行下载图片，全部完成后汇总返回
            var results = await Task.WhenAll(tasks.Select((t, i) =>
                PollAndDownloadSingle(i + 1, t.Desc, t.TaskId, token)).ToArray());

            // Per-angle results come first, then the submit errors, with the header inserted at
            // the front. The header counts against all requested angles: three angles with one
            // submit timeout and two good downloads gives "2/3".
            var sb = new System.Text.StringBuilder();
            int successCount = 0;
            foreach (var r in results)
            {
                sb.AppendLine(r.Msg);
                if (r.Ok) successCount++;
            }
            foreach (var e in errors)
            {
                sb.AppendLine($"错误: {e}");
            }
            sb.Insert(0, $"多角度生成完成: {successCount}/{anglesList.Count} 个视角成功\n");

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 轮询单个 multi_angle_gen 任务直到完成，并下载结果图片
        /// </summary>
        private static async Task<(bool Ok, string Msg)> PollAndDownloadSingle(
            int angleIndex, string angleDesc, string taskId, string token)
        {
            // This helper never throws: every path, including exceptions, returns an (Ok, Msg)
            // pair, so one angle cannot fault the Task.WhenAll in the caller.
            string label = $"视角{angleIndex}";
            try
            {
                // Polls every 3 seconds for at most 60 attempts through
                // ToolHelpers.PollStatusAsync. Each attempt builds a new query with the task id
                // and, when present, the token, and hands PollStatusAsync's callback straight to
                // Post.
                var qResp = await ToolHelpers.PollStatusAsync(cb =>
                {
                    var q = new Dictionary<string, string> { ["id"] = taskId };
                    if (!string.IsNullOrEmpty(token)) q["token"] = token;
                    new HttpUtils("https://obnorex.ai/api/winfaleditfunctions")
                        .Post("/query", q, cb);
                }, intervalMs: 3000, maxAttempts: 60);

                if (qResp.isError)
                    return (false, $"{label} 错误: {qResp.ErrorInfo ?? "生成失败"}");

                // A completed query without an output address counts as a failure for this angle
                // only.
                string outputUrl = ExtractOutputUrl(qResp);
                if (string.IsNullOrEmpty(outputUrl))
                    return (false, $"{label} 错误: 任务完成但未返回输出图片地址");

                string savePath = GetCachePath(".png");
                var dlTcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Built with an empty base address and given the full outputUrl. Success requires
                // both a non-error response and a file at savePath.
                new HttpUtils("").DownloadFile(outputUrl, savePath, (dlResp) =>
                    dlTcs.TrySetResult(dlResp != null && !dlResp.isError
                                       && System.IO.File.Exists(savePath)));
                // The download is capped at 60 seconds. A callback that arrives later is ignored,
                // because dlTcs is no longer awaited.
                var dlCompleted = await Task.WhenAny(dlTcs.Task, Task.Delay(60000));
                if (dlCompleted != dlTcs.Task)
                    return (false, $"{label} 错误: 下载超时");
                bool success = await dlTcs.Task;

                return success
                    ? (true, $"{label} 生成成功，已保存到: {savePath}")
                    : (false, $"{label} 错误: 下载结果图片失败");
            }
            catch (Exception ex)
            {
                return (false, $"{label} 错误: {ex.Message}");
            }
        }

        // ═══════════ 文生图 ═══════════

        static async Task<string> HandleText2Image(string argsJson)
        {
            var args = ParseArgs(argsJson);
            // The prompt is required. width and height default to 1024 when absent or null, and an
            // empty aspect_ratio is passed on as null.
            string description = args?["prompt"]?.ToString() ?? "";
            string aspectRatio = args?["aspect_ratio"]?.ToString() ?? "";
            int width = args?["width"]?.Value<int?>() ?? 1024;
            int height = args?["height"]?.Value<int?>() ?? 1024;

            if (string.IsNullOrEmpty(description))
                return "错误: 未提供图片描述 (prompt)";

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new Text2ImageAPI();
            string selectedModel = string.IsNullOrEmpty(aspectRatio) ? null : aspectRatio;

            // The prompt, size and aspect_ratio value are passed together with the literal 1. The
            // callback then downloads the first output address into the cache folder.
            api.WanImage(description, width, height, 1, selectedModel, (resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult($"错误: {resp.ErrorInfo ?? "文生图失败"}");
                }
                else
                {
                    string outputUrl = ExtractOutputUrl(resp);
                    if (!string.IsNullOrEmpty(outputUrl))
                    {
                        string savePath = GetCachePath(".png");
                        api.DownloadImg(outputUrl, savePath, (dlResp) =>
                        {
                            if (dlResp != null && !dlResp.isError && System.IO.File.Exists(savePath))
                                tcs.TrySetResult($"图片生成完成。结果图片已保存到: {savePath}");
                            else
                                tcs.TrySetResult("错误: 图片生成成功但下载失败");
                        });
                    }
                    else
                    {
                        // When no output address can be found, the raw response is included in the
                        // message so the caller can see what came back.
                        tcs.TrySetResult($"错误: 文生图未返回输出图片地址。原始响应: {resp.RawData}");
                    }
                }
            });

            return await AwaitWithTimeout(tcs.Task);
        }

        // ═══════════ 图片描述 ═══════════

        static async Task<string> HandleDescribeImage(string argsJson)
        {
            string imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            // Records only a file this call downloaded itself, so the cleanup at the end deletes
            // that file and never a local file supplied by the caller.
            string? tempDownloaded = null;

            // The URL-or-file check is done inline instead of through ResolveImagePathAsync, so
            // the code knows whether a temporary download was made.
            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                tempDownloaded = await DownloadUrlToCacheAsync(imagePath);
                if (string.IsNullOrEmpty(tempDownloaded))
                    return $"错误: 图片下载失败: {imagePath}";
                imagePath = tempDownloaded;
            }
            else if (!System.IO.File.Exists(imagePath))
            {
                return $"错误: 文件不存在: {imagePath}";
            }

            // 上传前缩放到合理分辨率（描述生成不需要高像素）
            string analysisPath = PrepareImageForAnalysis(imagePath, maxLongSide: 960);

            // analysisPath is either a new WebP or JPEG in the cache folder or, when no
            // re-encoding happened or it failed, the original path.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new QwenVLImg2PromptAPI();

            api.predictions(analysisPath, (resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult($"错误: {resp.ErrorInfo ?? "图片描述生成失败"}");
                }
                else
                {
                    // The description is looked up in order: "msg", then "msg.content", then the
                    // whole RawData as text. The first non-empty value wins.
                    string description = resp.GetString("msg");
                    if (string.IsNullOrEmpty(description) || description == "")
                        description = resp.GetString("msg.content");
                    if (string.IsNullOrEmpty(description) || description == "")
                        description = resp.RawData?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(description) && description != "")
                        tcs.TrySetResult($"图片描述: {description}");
                    else
                        tcs.TrySetResult("错误: 未能获取到图片描述");
                }
            }, isImg2Prompt: false, isCnModelType: false);

            // The cleanup runs after the wait ends, whether with a result or with the timeout or
            // cancellation message. A failed delete is ignored.
            string result = await AwaitWithTimeout(tcs.Task);

            try { if (tempDownloaded != null && System.IO.File.Exists(tempDownloaded)) System.IO.File.Delete(tempDownloaded); }
            catch { }

            return result;
        }

        /// <summary>
        /// 下载 URL 到缓存目录，返回本地路径（失败返回 null）
        /// </summary>
        private static async Task<string?> DownloadUrlToCacheAsync(string url)
        {
            try
            {
                // Takes the extension from the URL path, ignoring any query string, and keeps it
                // only when it is 2 to 5 characters including the dot. For example, a path ending
                // in /photo.jpeg gives ".jpeg", while no extension gives ".jpg". A URL that cannot
                // be parsed also leaves ".jpg".
                string ext = ".jpg";
                try { string uriExt = Path.GetExtension(new Uri(url).AbsolutePath); if (!string.IsNullOrEmpty(uriExt) && uriExt.Length >= 2 && uriExt.Length <= 5) ext = uriExt; }
                catch { }
                string savePath = GetCachePath(ext);
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                new HttpUtils("").DownloadFile(url, savePath, (dlResp) =>
                {
                    tcs.TrySetResult(dlResp != null && !dlResp.isError && System.IO.File.Exists(savePath));
                });
                // The result is true only when the callback reports no error and the file exists
                // at savePath. Any exception while starting the download returns null.
                bool ok = await tcs.Task;
                return ok ? savePath : null;
            }
            catch { return null; }
        }

        // ═══════════ 细节增强 ═══════════

        static async Task<string> HandleDetailEnhance(string argsJson)
        {
            var args = ParseArgs(argsJson);
            // 目标分辨率：2（2x）或 4（4x），默认 2
            int scaleFactor = args?["scale_factor"]?.Value<int?>() ?? 2;
            // Only 2 and 4 are accepted, and any other value, such as 3 or 8, becomes 2. The
            // factor then picks "2k" or "4k" as the server's target resolution.
            if (scaleFactor != 2 && scaleFactor != 4) scaleFactor = 2;
            string targetResolution = scaleFactor > 2 ? "4k" : "2k";

            // 收集所有图片路径（支持 image_path + image_paths 合并）
            var imagePaths = new List<string>();
            // image_paths entries are taken in array order, skipping null or empty ones.
            // image_path is inserted at the front unless the same exact string is already in the
            // list. Duplicates inside image_paths are kept.
            var arr = args?["image_paths"] as JArray;
            if (arr != null && arr.Count > 0)
            {
                foreach (var item in arr)
                {
                    var p = item?.ToString();
                    if (!string.IsNullOrEmpty(p)) imagePaths.Add(p);
                }
            }
            string singlePath = args?["image_path"]?.ToString();
            if (!string.IsNullOrEmpty(singlePath) && !imagePaths.Contains(singlePath))
                imagePaths.Insert(0, singlePath);

            if (imagePaths.Count == 0)
                return "错误: 未提供图片路径 (image_path 或 image_paths)";

            // Every input is resolved before anything is submitted, and the first unresolvable one
            // aborts the whole call, even if the rest are valid.
            for (int i = 0; i < imagePaths.Count; i++)
            {
                string resolved = await ResolveImagePathAsync(imagePaths[i]);
                if (string.IsNullOrEmpty(resolved))
                    return $"错误: 图片不存在或下载失败: {imagePaths[i]}";
                imagePaths[i] = resolved;
            }

            // 单张：直接调用
            if (imagePaths.Count == 1)
                return await DetailEnhanceSingle(imagePaths[0], targetResolution);

            // 批量：上传前缩放以加快速度
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            // Batch path: submit every image with spacing, collect the task ids, then poll and
            // download all of them in parallel.
            var submitEntries = new List<(string FileName, TaskCompletionSource<ResponseData> Tcs)>();

            // Submits are spaced 3 seconds apart. With four images the last request leaves about 9
            // seconds after the first, plus the time PrepareImageForUpload takes for each image.
            for (int i = 0; i < imagePaths.Count; i++)
            {
                // 提交间隔：避免短时间大量并发
                if (i > 0) await Task.Delay(3000);

                // Each image is shrunk to a 2048 px long side or converted to JPEG before upload.
                // The original path is used if preparation fails.
                string uploadPath = PrepareImageForUpload(imagePaths[i], maxLongSide: 2048);
                var submitTcs = new TaskCompletionSource<ResponseData>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                string fileName = Path.GetFileName(imagePaths[i]);
                var formData = new Dictionary<string, object>
                {
                    ["target_resolution"] = targetResolution,
                    ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = uploadPath },
                    ["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
                    {
                        ["input_image"] = ImageUploadPolicies.MaximumPreserve2048
                    },
                };
                if (!string.IsNullOrEmpty(token)) formData["token"] = token;
                new HttpUtils("https://obnorex.ai/api/winfaleditfunctions")
                    .PostForm("/image_upscale", formData, r => submitTcs.TrySetResult(r));
                submitEntries.Add((fileName, submitTcs));
                System.Diagnostics.Trace.WriteLine(
                    $"[DesignTools] detail_enhance 批量已发出请求 ({i + 1}/{imagePaths.Count}) {fileName}");
            }

            // 等待所有提交响应，收集 taskId
            var tasks = new List<(string FileName, string TaskId)>();
            var errors = new List<string>();

            for (int i = 0; i < submitEntries.Count; i++)
            {
                var (fileName, submitTcs) = submitEntries[i];
                string label = $"图{i + 1}({fileName})";

                ResponseData submitResp;
                // Each reply gets up to 60 seconds from when its own wait starts. A timeout
                // records an error and moves on to the next image.
                if (await Task.WhenAny(submitTcs.Task, Task.Delay(60000)) != submitTcs.Task)
                {
                    errors.Add($"{label} 提交超时");
                    continue;
                }
                submitResp = await submitTcs.Task;

                if (submitResp == null || submitResp.isError)
                { errors.Add($"{label} {submitResp?.ErrorInfo ?? "提交失败"}"); continue; }

                // For image_upscale, success requires "code" to equal exactly 1; any other value,
                // including a missing one read as the default, is reported using "msg".
                int returnCode = submitResp.GetInt("code");
                if (returnCode != 1)
                {
                    string msg = submitResp.GetString("msg");
                    errors.Add($"{label} {(string.IsNullOrEmpty(msg) ? "服务端返回错误" : msg)}");
                    System.Diagnostics.Trace.WriteLine($"[DesignTools] detail_enhance 业务错误 ({fileName})，RawData: {submitResp.RawData}");
                    continue;
                }

                string taskId = ParseTaskId(submitResp);
                if (string.IsNullOrEmpty(taskId))
                {
                    errors.Add($"{label} 未获取到任务ID");
                    System.Diagnostics.Trace.WriteLine($"[DesignTools] detail_enhance 未获取到任务ID ({fileName})，RawData: {submitResp.RawData}");
                    continue;
                }

                tasks.Add((fileName, taskId));
                System.Diagnostics.Trace.WriteLine($"[DesignTools] detail_enhance 已提交 ({fileName}) → taskId={taskId}");
            }

            if (tasks.Count == 0)
                return $"错误: 所有图片提交均失败。{string.Join("; ", errors)}";

            // 轮询所有任务 + 下载结果，全部完成后汇总返回
            var results = await Task.WhenAll(tasks.Select((t, i) =>
                DetailEnhancePollAndDownload(i + 1, t.FileName, t.TaskId, token, targetResolution)).ToArray());

            // The summary lists per-image results, then the submit errors. The header counts
            // against all resolved images, for example "3/4 张成功（2x）".
            var sb = new System.Text.StringBuilder();
            int successCount = 0;
            foreach (var r in results)
            {
                sb.AppendLine(r.Msg);
                if (r.Ok) successCount++;
            }
            foreach (var e in errors)
            {
                sb.AppendLine($"错误: {e}");
            }
            sb.Insert(0,
                $"批量高清放大完成: {successCount}/{imagePaths.Count} 张成功（{scaleFactor}x）\n");

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 单张图片的细节增强（image_upscale，支持 2K/4K）
        /// </summary>
        private static async Task<string> DetailEnhanceSingle(string imagePath, string targetResolution)
        {
            // 上传前缩放到 2048px
            string uploadPath = PrepareImageForUpload(imagePath, maxLongSide: 2048);
            // Single-image path: submit with a 60-second wait for the reply, check code == 1, read
            // the task id, poll every 4 s for up to 75 attempts, then download through
            // ToolHelpers.DownloadToCache.
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            var submitTcs = new TaskCompletionSource<ResponseData>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var formData = new Dictionary<string, object>
            {
                ["target_resolution"] = targetResolution,
                ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = uploadPath },
                ["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
                {
                    ["input_image"] = ImageUploadPolicies.MaximumPreserve2048
                },
            };
            if (!string.IsNullOrEmpty(token)) formData["token"] = token;
            new HttpUtils("https://obnorex.ai/api/winfaleditfunctions")
                .PostForm("/image_upscale", formData, r => submitTcs.TrySetResult(r));

            ResponseData submitResp;
            if (await Task.WhenAny(submitTcs.Task, Task.Delay(60000)) == submitTcs.Task)
                submitResp = await submitTcs.Task;
            else
                return "错误: 提交细节增强任务超时";

            if (submitResp == null || submitResp.isError)
                return $"错误: {submitResp?.ErrorInfo ?? "提交细节增强任务失败"}";

            // This is the same business check as in the batch path: only code 1 counts as
            // accepted.
            int returnCode = submitResp.GetInt("code");
            if (returnCode != 1)
            {
                string msg = submitResp.GetString("msg");
                return $"错误: {(string.IsNullOrEmpty(msg) ? "服务端返回错误" : msg)}";
            }

            string taskId = ParseTaskId(submitResp);
            if (string.IsNullOrEmpty(taskId))
            {
                System.Diagnostics.Trace.WriteLine($"[DesignTools] detail_enhance 未获取到任务ID，RawData: {submitResp.RawData}");
                return "错误: 未获取到任务ID";
            }
            System.Diagnostics.Trace.WriteLine($"[DesignTools] detail_enhance 任务已提交，taskId={taskId}");

            // 轮询状态
            var queryResp = await ToolHelpers.PollStatusAsync(cb =>
            {
                var q = new Dictionary<string, string> { ["id"] = taskId };
                if (!string.IsNullOrEmpty(token)) q["token"] = token;
                new HttpUtils("https://obnorex.ai/api/winfaleditfunctions")
                    .Post("/query", q, resp => cb(resp));
            }, intervalMs: 4000, maxAttempts: 75);

            // A null result from polling is treated like an error result.
            if (queryResp == null || queryResp.isError)
                return $"错误: {queryResp?.ErrorInfo ?? "细节增强任务失败"}";

            string outputUrl = ExtractOutputUrl(queryResp);
            if (string.IsNullOrEmpty(outputUrl))
                return "错误: 任务完成但未返回输出图片地址";

            // 下载结果
            string savePath = await ToolHelpers.DownloadToCache(
                (url, path, cb) => new HttpUtils("").DownloadFile(url, path, cb),
                outputUrl, ".png");

            // ToolHelpers.DownloadToCache chooses the save path itself. Success needs both a
            // returned path and an existing file at it.
            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
                return $"细节增强完成（放大到{targetResolution.ToUpper()}）。结果图片已保存到: {savePath}";

            return "错误: 下载结果图片失败";
        }

        /// <summary>
        /// 轮询单个 image_upscale 任务直到完成并下载结果图片
        /// </summary>
        private static async Task<(bool Ok, string Msg)> DetailEnhancePollAndDownload(
            int index, string fileName, string taskId, string token, string targetResolution)
        {
            // Batch counterpart of DetailEnhanceSingle. It uses the same 4 s by 75 polling and a
            // 60-second download cap, and it turns any exception into a failed pair so
            // Task.WhenAll in the caller is never faulted.
            string label = $"图{index}({fileName})";
            try
            {
                var qResp = await ToolHelpers.PollStatusAsync(cb =>
                {
                    var q = new Dictionary<string, string> { ["id"] = taskId };
                    if (!string.IsNullOrEmpty(token)) q["token"] = token;
                    new HttpUtils("https://obnorex.ai/api/winfaleditfunctions")
                        .Post("/query", q, cb);
                }, intervalMs: 4000, maxAttempts: 75);

                if (qResp == null || qResp.isError)
                    return (false, $"{label} 错误: {qResp?.ErrorInfo ?? "任务失败"}");

                string outputUrl = ExtractOutputUrl(qResp);
                if (string.IsNullOrEmpty(outputUrl))
                    return (false, $"{label} 错误: 任务完成但未返回输出图片地址");

                string savePath = GetCachePath(".png");
                var dlTcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                new HttpUtils("").DownloadFile(outputUrl, savePath, (dlResp) =>
                    dlTcs.TrySetResult(dlResp != null && !dlResp.isError
                                       && System.IO.File.Exists(savePath)));
                // The 60-second cap applies to the download alone. A late callback is ignored
                // because dlTcs is no longer awaited.
                if (await Task.WhenAny(dlTcs.Task, Task.Delay(60000)) != dlTcs.Task)
                    return (false, $"{label} 错误: 下载超时");
                bool ok = await dlTcs.Task;

                return ok
                    ? (true, $"{label} 放大到{targetResolution.ToUpper()}完成，已保存到: {savePath}")
                    : (false, $"{label} 错误: 下载结果图片失败");
            }
            catch (Exception ex)
            {
                return (false, $"{label} 错误: {ex.Message}");
            }
        }

        // ═══════════ 六视图生成 ═══════════

        static async Task<string> HandleGenerate6View(string argsJson)
        {
            string imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            string resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return $"错误: 图片不存在或下载失败: {imagePath}";
            imagePath = resolvedPath;

            // 上传前缩放到 1536px 以加快速度
            string uploadPath = PrepareImageForUpload(imagePath, maxLongSide: 1536);

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var formData = new Dictionary<string, object>
            {
                ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = uploadPath },
                ["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
                {
                    ["input_image"] = ImageUploadPolicies.EditJpeg1536
                },
            };
            // 添加token
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token)) formData["token"] = token;

            // 提交到 obj_multiview
            var http = new HttpUtils("https://obnorex.ai/api/winfaleditfunctions");
            // The submit callback does not poll itself. It starts the polling on a thread-pool
            // task, and every branch there, including exceptions, completes tcs with a message.
            http.PostForm("/obj_multiview", formData, (resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult($"错误: {resp.ErrorInfo ?? "提交6视图生成任务失败"}");
                }
                else
                {
                    string taskId = ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    // 使用 ToolHelpers 轮询 + 下载
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            Action<HttpUtils.ResponseEvent> queryAction = cb =>
                            {
                                var q = new Dictionary<string, string> { ["id"] = taskId };
                                // The token is read from Config again on every poll attempt
                                // instead of being captured once, so a token change during polling
                                // is picked up.
                                var t2 = Config.get()?.UserBaseInfo?.Token ?? "";
                                if (!string.IsNullOrEmpty(t2)) q["token"] = t2;
                                new HttpUtils("https://obnorex.ai/api/winfaleditfunctions")
                                    .Post("/query", q, cb);
                            };

                            // Polls every 3 seconds for up to 60 attempts. Since AwaitWithTimeout
                            // also stops waiting after 3 minutes, a slow job can end with the
                            // timeout message while this task keeps running.
                            var queryResp = await ToolHelpers.PollStatusAsync(queryAction, intervalMs: 3000, maxAttempts: 60);

                            if (queryResp.isError)
                            {
                                tcs.TrySetResult($"错误: {queryResp.ErrorInfo ?? "6视图生成失败"}");
                                return;
                            }

                            string outputUrl = ExtractOutputUrl(queryResp);
                            if (string.IsNullOrEmpty(outputUrl))
                            {
                                tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                                return;
                            }

                            string savePath = GetCachePath(".png");
                            new HttpUtils("").DownloadFile(outputUrl, savePath, (dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && System.IO.File.Exists(savePath))
                                    tcs.TrySetResult($"6视图生成完成。结果图片已保存到: {savePath}");
                                else
                                    tcs.TrySetResult("错误: 下载6视图结果图片失败");
                            });
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetResult($"错误: 6视图生成失败: {ex.Message}");
                        }
                    });
                }
            });

            return await AwaitWithTimeout(tcs.Task);
        }

        // ═══════════ 工具方法 ═══════════

        private static string BuildRemoveBackgroundStateKey(string inputIdentity)
        {
            // The key is the current user's key and the input key joined by a newline. The same
            // image path from two users therefore never shares a state or remote task.
            return RemoveBgTaskIdentity.GetCurrentUserKey() + "\n" +
                RemoveBgTaskIdentity.CreateInputKey(inputIdentity);
        }

        private static RemoveBackgroundAgentState GetOrCreateRemoveBackgroundState(string stateKey)
        {
            lock (RemoveBackgroundStateSync)
            {
                // Pruning runs on every lookup. It removes entries idle for more than 24 hours
                // that no call is holding. An entry touched 25 hours ago and not held is removed;
                // one touched 25 hours ago but currently held stays.
                var cutoff = DateTime.UtcNow.AddHours(-24);
                foreach (string key in RemoveBackgroundStates
                    .Where(pair => pair.Value.UpdatedAtUtc < cutoff &&
                                   pair.Value.Gate.CurrentCount > 0)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    RemoveBackgroundStates.Remove(key);
                }

                // Returning the stored instance is what makes concurrent callers for the same key
                // share one Gate and one TaskId.
                if (!RemoveBackgroundStates.TryGetValue(stateKey, out var state))
                {
                    state = new RemoveBackgroundAgentState();
                    RemoveBackgroundStates[stateKey] = state;
                }
                return state;
            }
        }

        private static void RemoveRemoveBackgroundState(
            string stateKey,
            RemoveBackgroundAgentState state)
        {
            lock (RemoveBackgroundStateSync)
            {
                // Removes the entry only if the dictionary still holds this exact instance. If it
                // was pruned and replaced by a newer state for the same key, the newer one is left
                // alone.
                if (RemoveBackgroundStates.TryGetValue(stateKey, out var current) &&
                    ReferenceEquals(current, state))
                {
                    RemoveBackgroundStates.Remove(stateKey);
                }
            }
        }

        /// <summary>从 API 响应中提取任务 ID</summary>
        private static string ParseTaskId(ResponseData resp)
        {
            // Looks for "msg.id" first, then a top-level "id". Null is returned when neither holds
            // a non-empty value.
            string taskId = resp.GetString("msg.id");
            if (string.IsNullOrEmpty(taskId) || taskId == "")
                taskId = resp.GetString("id");
            if (string.IsNullOrEmpty(taskId) || taskId == "")
                return null;
            return taskId;
        }

        /// <summary>从查询响应中提取输出 URL</summary>
        private static string ExtractOutputUrl(ResponseData resp)
        {
            // The output is looked up in order: "msg.output" as a string, the first element of
            // "msg.output" as an array, "output" as a string, and the first element of "output".
            // For example, {"msg":{"output":["a.png","b.png"]}} yields "a.png", so only the first
            // output is ever used.
            string url = resp.GetString("msg.output");
            if (string.IsNullOrEmpty(url) || url == "")
            {
                var arr = resp.GetArray("msg.output");
                if (arr != null && arr.Count > 0) url = arr[0]?.ToString();
            }
            if (string.IsNullOrEmpty(url) || url == "")
                url = resp.GetString("output");
            if (string.IsNullOrEmpty(url) || url == "")
            {
                var arr = resp.GetArray("output");
                if (arr != null && arr.Count > 0) url = arr[0]?.ToString();
            }
            if (string.IsNullOrEmpty(url) || url == "")
                return null;
            return url;
        }

        /// <summary>生成缓存文件路径（复用工具缓存目录）</summary>
        private static string GetCachePath(string ext)
        {
            // The cache folder sits under the application base directory and is created on demand.
            // Each name is ComUtils.GenRandNumString(10) followed by the given extension.
            string cacheDir = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "cache");
            if (!System.IO.Directory.Exists(cacheDir))
                System.IO.Directory.CreateDirectory(cacheDir);
            return System.IO.Path.Combine(cacheDir,
                ComUtils.GenRandNumString(10) + ext);
        }

        /// <summary>
        /// 为图片描述准备图片：长边超过 maxLongSide 时按比例缩小，再编码为 WebP（80%质量），
        /// WebP 不可用时降级为 JPEG。
        /// </summary>
        private static string PrepareImageForAnalysis(string imagePath, int maxLongSide = 960)
        {
            try
            {
                // CacheOption.OnLoad reads the whole file during EndInit so no file handle stays
                // open, and Freeze allows use from any thread. A relative path makes the Uri
                // constructor throw, which the catch turns into returning the original path.
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                int origW = bmp.PixelWidth;
                int origH = bmp.PixelHeight;
                int longSide = Math.Max(origW, origH);

                // 长边超过 maxLongSide 时按比例缩小
                double scale = (longSide > maxLongSide) ? (double)maxLongSide / longSide : 1.0;
                // The image is scaled only when its long side exceeds the limit. For example,
                // 3840x2160 with a limit of 960 gives a scale of 0.25 and a 960x540 output; an
                // 800x600 image keeps a scale of 1.0.
                System.Windows.Media.Imaging.BitmapSource bmpSource = bmp;
                if (scale < 1.0)
                {
                    var scaled = new System.Windows.Media.Imaging.TransformedBitmap(bmp, new System.Windows.Media.ScaleTransform(scale, scale));
                    scaled.Freeze();
                    bmpSource = scaled;
                }

                // 编码为 WebP（80% 质量）
                string webpPath = GetCachePath(".webp");
                // The WPF bitmap is first written losslessly as PNG into memory, so that
                // System.Drawing.Bitmap can load it and save it through a GDI+ encoder.
                using (var ms = new System.IO.MemoryStream())
                {
                    // 先用 WIC PngBitmapEncoder 编码为 PNG 到内存
                    var pngEnc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    pngEnc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmpSource));
                    pngEnc.Save(ms);
                    ms.Position = 0;

                    // 再用 System.Drawing.Bitmap + ImageCodecInfo 编码为 WebP
                    using (var bitmap = new System.Drawing.Bitmap(ms))
                    {
                        // The WebP encoder is found by MIME type among the installed GDI+
                        // encoders. If none is installed, the code falls through to the JPEG
                        // fallback.
                        var webpCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                            .FirstOrDefault(c => c.MimeType == "image/webp");
                        if (webpCodec != null)
                        {
                            var encParams = new System.Drawing.Imaging.EncoderParameters(1);
                            encParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, 80L);
                            bitmap.Save(webpPath, webpCodec, encParams);
                            System.Diagnostics.Trace.WriteLine($"[DesignTools] PrepareImage: {origW}x{origH} → {(int)(origW*scale)}x{(int)(origH*scale)} webp ({new System.IO.FileInfo(webpPath).Length / 1024}KB)");
                            return webpPath;
                        }
                    }
                }

                // WebP 编码器不可用 → 降级 JPEG
                if (scale < 1.0)
                {
                    // The JPEG fallback is used only when the image needed shrinking. An image
                    // already within the limit is returned unchanged, whatever its format.
                    string jpgPath = GetCachePath(".jpg");
                    ImageUtils.ResizeImageByMaxLenAndSave(imagePath, maxLongSide, jpgPath);
                    if (System.IO.File.Exists(jpgPath))
                    {
                        System.Diagnostics.Trace.WriteLine($"[DesignTools] PrepareImage: WebP不可用, 降级JPEG {origW}x{origH} → {maxLongSide}px");
                        return jpgPath;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[DesignTools] PrepareImage failed: {ex.Message}");
            }
            // Reached when there was nothing to shrink, when the fallback produced no file, or
            // after any exception. The caller then uploads the original file.
            return imagePath;
        }

        /// <summary>
        /// 为上传准备图片：长边大于 maxLongSide 则缩小到 maxLongSide 并转为 JPEG，
        /// 非 JPEG 图片按原尺寸转为 JPEG，否则保持原样。
        /// </summary>
        private static string PrepareImageForUpload(string imagePath, int maxLongSide)
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                int origW = bmp.PixelWidth;
                int origH = bmp.PixelHeight;
                int longSide = Math.Max(origW, origH);

                // A JPEG within the limit is returned as is; anything else becomes a new JPEG in
                // the cache folder. For example, a 1200x800 PNG with a limit of 1536 is re-saved
                // as JPEG at its own 1200 px long side, and a 3000x2000 JPEG with a limit of 2048
                // is shrunk to a 2048 px long side.
                string ext = Path.GetExtension(imagePath).ToLower();
                bool isJpeg = ext == ".jpg" || ext == ".jpeg";
                if (longSide <= maxLongSide && isJpeg)
                    return imagePath;

                string uploadPath = GetCachePath(".jpg");
                if (longSide > maxLongSide)
                { ImageUtils.ResizeImageByMaxLenAndSave(imagePath, maxLongSide, uploadPath); }
                else
                { ImageUtils.ResizeImageByMaxLenAndSave(imagePath, longSide, uploadPath); }

                // If the resize produced no file, the method falls back to returning the original
                // path.
                if (System.IO.File.Exists(uploadPath))
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[DesignTools] PrepareUpload: {bmp.PixelWidth}x{bmp.PixelHeight} → JPG max {maxLongSide}px ({new System.IO.FileInfo(uploadPath).Length / 1024}KB)");
                    return uploadPath;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[DesignTools] PrepareUpload failed: {ex.Message}");
            }
            return imagePath;
        }

        /// <summary>从 JSON 参数字符串中解析字符串类型参数</summary>
        private static string ParseStringArg(string argsJson, string key)
        {
            try
            {
                // Returns null for blank input, invalid JSON or a missing key. Non-string values
                // come back as their JSON text through ToString.
                if (string.IsNullOrWhiteSpace(argsJson)) return null;
                var root = JObject.Parse(argsJson);
                return root[key]?.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[DesignTools] ParseStringArg error: {ex.Message}");
                return null;
            }
        }

        /// <summary>解析完整 JSON 参数对象</summary>
        private static JObject ParseArgs(string argsJson)
        {
            try
            {
                // Returns an empty JObject instead of null on blank or invalid input, including
                // JSON whose root is an array, so callers can index it without a null check.
                if (string.IsNullOrWhiteSpace(argsJson)) return new JObject();
                return JObject.Parse(argsJson);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[DesignTools] ParseArgs error: {ex.Message}");
                return new JObject();
            }
        }
    }
}
