/*
 * Registers three agent tools that turn a local image into a GLB model or an MP4 video through
 * remote generation services and return a text result to the agent. Each handler checks its
 * arguments, submits a job, and turns the service's callback API into an awaitable string through
 * a TaskCompletionSource that the callbacks settle with TrySetResult. The two 3D tools share one
 * flow: submit to FalTrellisAPI, poll the job on a background task, download the GLB into
 * modelcache/faltrellis and write a PNG preview of the source image beside it. The video tool
 * submits to ReplicateImg2VideoAPI, downloads the MP4 to the cache, then records local and cloud
 * history and acknowledges the job. The outer waits and the poll pauses take
 * AgentContext.CancellationToken, so a stop request ends them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 3D 建模工具 Skill：直接启动高质量图转 3D、快速 3D 生成和图片转视频任务。
    /// </summary>
    public class Modeling3DSkill : BuiltinSkill
    {
        /// <summary>
        /// Case-insensitive set of the tool names this skill owns. GetToolDisplayName consults it
        /// so that only these names go to the shared display-name table; for example, "Fast_3D"
        /// still matches.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "image_to_3d",
            "fast_3d",
            "image_to_video"
        };

        public override string SkillId => "modeling_3d";
        public override string DisplayName => "3D建模";
        public override string Description => "图片转3D模型、快速3D建模、图片转视频";

        public override void RegisterTools(ToolRouter router)
        {
            RegisterImageTo3D(router);
            RegisterFast3D(router);
            RegisterImageToVideo(router);
        }

        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "image_to_3d", Description = "图片转3D模型(GLB)，高质量", DisplayName = "图转3D" },
                new SkillToolInfo { Name = "fast_3d", Description = "图片快速转3D模型(GLB)", DisplayName = "快速3D" },
                new SkillToolInfo { Name = "image_to_video", Description = "图片生成视频动画", DisplayName = "图转视频" }
            };
        }

        /// <summary>
        /// Names outside ToolNames come back unchanged instead of being looked up in
        /// AgentToolDisplayNames.
        /// </summary>
        public override string GetToolDisplayName(string toolName)
        {
            if (ToolNames.Contains(toolName))
                return AgentToolDisplayNames.Get(toolName);
            return toolName;
        }

        /// <summary>
        /// High-quality image-to-3D tool. Failures found by the handler are returned as text
        /// prefixed with 错误 ("error") rather than thrown, so the agent receives them as ordinary
        /// tool output.
        /// </summary>
        private void RegisterImageTo3D(ToolRouter router)
        {
            RegisterWithServerSchema(router, "image_to_3d", async (argsJson) =>
            {
                var imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");
                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                // The file is checked before submission, so a bad path fails at once and no remote
                // job is created.
                if (!System.IO.File.Exists(imagePath)) return $"错误: 文件不存在: {imagePath}";

                // RunContinuationsAsynchronously keeps the awaiting handler from resuming inline
                // on whichever callback or poll thread sets the result. TrySetResult is used
                // everywhere, so a second outcome is ignored instead of throwing.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new FalTrellisAPI();
                // run submits the image and reports through a callback. The callback only
                // validates the submit response and then starts polling on a background task
                // rather than inside the callback.
                api.run(imagePath, resp =>
                {
                    if (resp.isError) { tcs.TrySetResult($"错误: {resp.ErrorInfo ?? "提交图转3D任务失败"}"); return; }
                    var taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }
                    // The poll loop is fire-and-forget: its task is discarded, so its exceptions
                    // are caught inside it and turned into a tcs result.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Makes at most 60 attempts with a 3 s pause before each query, so the
                            // pauses alone total 60 × 3 s = 180 s. Using up every attempt yields
                            // the timeout message after the loop.
                            for (int attempt = 0; attempt < 60; attempt++)
                            {
                                // Cancelling the agent token makes this delay throw
                                // TaskCanceledException, which the catch below turns into an error
                                // result.
                                await Task.Delay(3000, AgentContext.CancellationToken);
                                // A fresh completion source is created per attempt. A reply that
                                // arrives after its 30 s window completes only that abandoned
                                // source and cannot be taken for a later attempt's answer.
                                var qTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                                api.query(taskId, qResp => qTcs.TrySetResult(qResp));
                                // Waits up to 30 s for the query callback. A missed reply is not
                                // an error: the attempt still counts and the loop tries again.
                                var completed = await Task.WhenAny(qTcs.Task, Task.Delay(30000));
                                if (completed != qTcs.Task) continue;
                                var queryResp = await qTcs.Task;
                                // A null response is treated like no reply and retried.
                                if (queryResp == null) continue;
                                var status = queryResp.GetString("status");
                                // Only "succeeded" or "completed" lets the code go on to fetch the
                                // model. "failed" or "canceled" ends the wait with an error, and
                                // any other status, including a missing one, keeps polling.
                                if (status != "succeeded" && status != "completed")
                                {
                                    // The error text prefers ErrorInfo, then the response's
                                    // "error" field, then a generic failure message.
                                    if (status == "failed" || status == "canceled")
                                    { tcs.TrySetResult($"错误: {(queryResp.ErrorInfo ?? queryResp.GetString("error") ?? "任务失败")}"); return; }
                                    continue;
                                }
                                var modelUrl = queryResp.GetString("glb_url");
                                // The GLB address must be non-empty and begin with "http". A
                                // finished job without such an address falls through to the
                                // missing-address error below.
                                if (!string.IsNullOrEmpty(modelUrl) && modelUrl.StartsWith("http"))
                                {
                                    // If a stop was requested, no download is started and the loop
                                    // exits without setting a result.
                                    if (AgentContext.CancellationToken.IsCancellationRequested) return;
                                    // Each finished job downloads to a newly named file in the
                                    // model cache.
                                    var savePath = GetModelHistoryPath();
                                    api.downloadModel(modelUrl, savePath, dlResp =>
                                    {
                                        // Success requires a non-null, non-error response and the
                                        // file actually present on disk. Only then is the preview
                                        // written and the path reported.
                                        if (dlResp != null && !dlResp.isError && System.IO.File.Exists(savePath))
                                        {
                                            SaveModelHistoryPreview(imagePath, savePath);
                                            tcs.TrySetResult($"图转3D完成。3D模型已保存到: {savePath}");
                                        }
                                        else
                                            tcs.TrySetResult($"错误: 下载3D模型失败");
                                    });
                                    // The download callback settles tcs, so the poll task ends
                                    // here without waiting for the download.
                                    return;
                                }
                                // Reached when the status says finished but the GLB address is
                                // missing or does not start with http.
                                tcs.TrySetResult($"错误: 任务完成但未返回模型地址");
                                return;
                            }
                            tcs.TrySetResult("错误: 图转3D任务超时");
                        }
                        catch (Exception ex) { tcs.TrySetResult($"错误: 图转3D失败: {ex.Message}"); }
                    });
                });
                // Waits at most 180000 ms (3 minutes) for the poll task's result, honouring the
                // agent's cancellation. null is passed where the video tool passes
                // api.StopPolling.
                return await ToolHelpers.AwaitWithTimeout(
                    tcs.Task,
                    180000,
                    AgentContext.CancellationToken,
                    null);
            });
        }

        /// <summary>
        /// Same submit, poll, download and preview flow as image_to_3d, also through FalTrellisAPI;
        /// only the result and error messages differ.
        /// </summary>
        private void RegisterFast3D(ToolRouter router)
        {
            RegisterWithServerSchema(router, "fast_3d", async (argsJson) =>
            {
                var imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");
                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                if (!System.IO.File.Exists(imagePath)) return $"错误: 文件不存在: {imagePath}";

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new FalTrellisAPI();
                api.run(imagePath, resp =>
                {
                    if (resp.isError) { tcs.TrySetResult($"错误: {resp.ErrorInfo ?? "提交Trellis 3D任务失败"}"); return; }
                    var taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Same budget as image_to_3d: 60 attempts, a 3 s pause before each,
                            // and a 30 s wait per query.
                            for (int attempt = 0; attempt < 60; attempt++)
                            {
                                await Task.Delay(3000, AgentContext.CancellationToken);
                                var qTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                                api.query(taskId, qResp => qTcs.TrySetResult(qResp));
                                var completed = await Task.WhenAny(qTcs.Task, Task.Delay(30000));
                                if (completed != qTcs.Task) continue;
                                var queryResp = await qTcs.Task;
                                if (queryResp == null) continue;
                                var status = queryResp.GetString("status");
                                if (status != "succeeded" && status != "completed")
                                {
                                    if (status == "failed" || status == "canceled")
                                    { tcs.TrySetResult($"错误: {(queryResp.ErrorInfo ?? queryResp.GetString("error") ?? "任务失败")}"); return; }
                                    continue;
                                }
                                var modelUrl = queryResp.GetString("glb_url");
                                if (!string.IsNullOrEmpty(modelUrl) && modelUrl.StartsWith("http"))
                                {
                                    if (AgentContext.CancellationToken.IsCancellationRequested) return;
                                    var savePath = GetModelHistoryPath();
                                    api.downloadModel(modelUrl, savePath, dlResp =>
                                    {
                                        if (dlResp != null && !dlResp.isError && System.IO.File.Exists(savePath))
                                        {
                                            SaveModelHistoryPreview(imagePath, savePath);
                                            tcs.TrySetResult($"3D建模完成。3D模型已保存到: {savePath}");
                                        }
                                        else
                                            tcs.TrySetResult($"错误: 下载3D模型失败");
                                    });
                                    return;
                                }
                                tcs.TrySetResult($"错误: 任务完成但未返回模型地址");
                                return;
                            }
                            tcs.TrySetResult("错误: 3D建模任务超时");
                        }
                        catch (Exception ex) { tcs.TrySetResult($"错误: 3D建模失败: {ex.Message}"); }
                    });
                });
                // Same 180000 ms outer limit and null stop action as image_to_3d.
                return await ToolHelpers.AwaitWithTimeout(
                    tcs.Task,
                    180000,
                    AgentContext.CancellationToken,
                    null);
            });
        }

        /// <summary>
        /// Image-to-video tool. Unlike the 3D tools, it reads several arguments and makes a single
        /// api.query call with the cancellation token instead of running a local poll loop. It also
        /// gives the outer wait a far longer limit and a stop action.
        /// </summary>
        private void RegisterImageToVideo(ToolRouter router)
        {
            RegisterWithServerSchema(router, "image_to_video", async (argsJson) =>
            {
                // Arguments are read as JSON tokens. A missing key, or args being null, yields
                // null for image_path and the defaults below for the other arguments.
                var args = ToolHelpers.ParseArgs(argsJson);
                var imagePath = args?["image_path"]?.ToString();
                var prompt = args?["prompt"]?.ToString() ?? "";
                var resolution = args?["resolution"]?.ToString() ?? "720";
                var duration = args?["duration"]?.ToString() ?? "5";
                // Clamps to the supported values: anything other than "720" or "1080" becomes
                // "720", and anything other than "5" or "10" becomes "5". For example, resolution
                // "480" with duration "8" is sent as "720" and "5".
                if (resolution != "720" && resolution != "1080") resolution = "720";
                if (duration != "5" && duration != "10") duration = "5";

                // Validation runs after the defaults, so only image_path and prompt can reject the
                // call. A prompt made only of whitespace counts as missing.
                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath)) return $"错误: 文件不存在: {imagePath}";
                if (string.IsNullOrWhiteSpace(prompt)) return "错误: 未提供视频描述 (prompt)";

                prompt = prompt.Trim();

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new ReplicateImg2VideoAPI();
                // The "_FILE_" entry maps the input_image field to the local image path, kept
                // separate from the plain string fields duration and resolution.
                var param = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["_FILE_"] = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["input_image"] = imagePath
                    },
                    ["duration"] = duration,
                    ["resolution"] = resolution
                };
                if (!string.IsNullOrEmpty(prompt)) param["prompt"] = prompt;
                // "_TIMEOUT_" of 300000 ms (5 minutes) is sent to the API along with the other
                // parameters.
                param["_TIMEOUT_"] = 300000;

                // img2video submits the job. Its callback checks for an error and for a task id
                // before starting the query.
                api.img2video(param, resp =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult($"错误: {(resp.ErrorInfo ?? "提交图转视频任务失败")}");
                        return;
                    }

                    var taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    // The query callback is taken as the final answer: an error response fails the
                    // tool; otherwise ExtractOutputUrl must yield a video address to download.
                    api.query(taskId, queryResp =>
                    {
                        if (queryResp.isError)
                        {
                            tcs.TrySetResult($"错误: {(queryResp.ErrorInfo ?? "图转视频任务失败")}");
                            return;
                        }

                        var outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回视频地址");
                            return;
                        }

                        // The video goes to a new cache path with the .mp4 extension from
                        // ToolHelpers.GetCachePath, not to the model cache the 3D tools use.
                        var savePath = ToolHelpers.GetCachePath(".mp4");
                        var http = new HttpUtils("");
                        http.DownloadFile(outputUrl, savePath, dlResp =>
                        {
                            // 如果在下载期间被取消，删除已下载的文件
                            if (AgentContext.CancellationToken.IsCancellationRequested)
                            {
                                // Deletion errors are swallowed, and no result is set in this
                                // branch.
                                try { if (File.Exists(savePath)) File.Delete(savePath); } catch { }
                                return;
                            }

                            // Same success test as the 3D download: a non-null, non-error response
                            // and the file present on disk.
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                            {
                                // On success, the job is recorded in the local edit history with
                                // the source image, video path and prompt. It is then synced to
                                // the cloud and acknowledged to the API before the result is set.
                                // The cloud step catches its own errors.
                                AIDesktopTools.Utils.EditHistoryStore.AddHistory(imagePath, savePath, prompt, "ReplicateImg2VideoAPI", "图生视频");
                                SaveVideoCloudHistory(outputUrl, taskId, prompt);
                                api.AcknowledgeTask(taskId);
                                tcs.TrySetResult($"图转视频完成。视频已保存到: {savePath}");
                            }
                            else
                            {
                                tcs.TrySetResult("错误: 下载视频失败");
                            }
                        });
                    }, AgentContext.CancellationToken);
                });

                // 使用 AwaitWithTimeout 并传入 cancellationToken：
                // 用户点"停止"后立即返回，并停止后台轮询
                return await ToolHelpers.AwaitWithTimeout(
                    tcs.Task,
                    2700000,
                    AgentContext.CancellationToken,
                    api.StopPolling);
            });
        }

        /// <summary>
        /// Builds a .glb path named by ComUtils.GenRandNumString(10) inside modelcache/faltrellis,
        /// creating the folder if needed. The path is relative to Environment.CurrentDirectory, so
        /// it follows the process's working directory.
        /// </summary>
        private static string GetModelHistoryPath()
        {
            var dir = Path.Combine(Environment.CurrentDirectory, "modelcache", "faltrellis");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, ComUtils.GenRandNumString(10) + ".glb");
        }

        /// <summary>
        /// Writes a PNG preview next to the model with the same base name; for example,
        /// modelcache/faltrellis/abc.glb gets abc.png. The preview comes from the source image
        /// resized through ImageUtils with a limit of 256. Failures are only traced, so a missing
        /// preview does not fail the tool.
        /// </summary>
        private static void SaveModelHistoryPreview(string imagePath, string modelPath)
        {
            try
            {
                // GetDirectoryName returns null for a root path. The empty fallback makes
                // Path.Combine yield just the file name instead of throwing.
                var previewPath = Path.Combine(
                    Path.GetDirectoryName(modelPath) ?? "",
                    Path.GetFileNameWithoutExtension(modelPath) + ".png");
                ImageUtils.ResizeImageByMaxLenAndSave(imagePath, 256, previewPath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Agent 3D 历史预览保存失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the video's remote address, task id, generator name and prompt to
        /// ServerAPI.save_webai. A null task id or prompt is sent as an empty string, and any
        /// exception is traced and swallowed, so a sync failure does not change the tool result.
        /// </summary>
        private static void SaveVideoCloudHistory(string outputUrl, string taskId, string prompt)
        {
            try
            {
                var extraInfo = new Dictionary<string, string>
                {
                    { "img_url", outputUrl },
                    { "task_id", taskId ?? "" },
                    { "gen_type", "ReplicateImg2VideoAPI" },
                    { "prompt", prompt ?? "" }
                };
                var serverApi = new ServerAPI();
                serverApi.save_webai(extraInfo);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Agent 视频云端历史同步失败: " + ex.Message);
            }
        }
    }
}
