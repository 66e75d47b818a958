/*
 * Exposes seven image editing and rendering tools to the agent's ToolRouter. Each tool is a lambda
 * that takes the raw JSON argument string and resolves to one result string. Every handler first
 * checks its required paths locally and returns a "错误:" string instead of throwing. It then
 * submits a job, reads a task ID, waits for the job outcome and downloads the output image into a
 * cached .png. The callback chain finishes by calling TrySetResult on a TaskCompletionSource, and
 * the handler awaits that task through ToolHelpers.AwaitWithTimeout with the agent's cancellation
 * token. ai_redraw and nano_banana_pro share HandleAIRedrawPro.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 设计渲染类技能 —— 旧房改造、家具移除、立面迁移、AI重绘、材质替换、3D渲染
    /// </summary>
    public class DesignRenderSkill : BuiltinSkill
    {
        public override string SkillId => "design_render";
        public override string DisplayName => "设计渲染";
        public override string Description => "旧房改造、家具移除、立面迁移、AI重绘、材质替换、3D渲染";

        /// <summary>
        /// Case-insensitive set of the seven tool names this skill registers. GetToolDisplayName
        /// uses it to decide whether a name goes through AgentToolDisplayNames, so a newly
        /// registered tool needs an entry here to get that lookup.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "room_design", "furniture_removal", "facade_transfer", "ai_redraw",
            "nano_banana_pro", "material_replace", "interior_render"
        };

        /// <summary>
        /// Accepted values for nano_banana_pro's resolution argument; any other value falls back to
        /// "1K" in RegisterNanoBananaPro.
        /// </summary>
        private static readonly HashSet<string> ValidResolutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "1K", "2K", "4K"
        };

        /// <summary>
        /// Registers the seven tools in a fixed order, each through RegisterWithServerSchema with a
        /// handler that receives the raw JSON argument string.
        /// </summary>
        public override void RegisterTools(ToolRouter router)
        {
            RegisterRoomDesign(router);
            RegisterFurnitureRemoval(router);
            RegisterFacadeTransfer(router);
            RegisterAIRedraw(router);
            RegisterNanoBananaPro(router);
            RegisterMaterialReplace(router);
            RegisterInteriorRender(router);
        }

        /// <summary>
        /// Static descriptions for the same seven names held in ToolNames. ai_redraw is shown here
        /// as "Image Edit", and its handler runs the Pro redraw path.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "room_design", Description = "旧房改造/室内设计（需要图片和提示词）", DisplayName = "旧房改造" },
                new SkillToolInfo { Name = "furniture_removal", Description = "移除图片中的家具", DisplayName = "家具移除" },
                new SkillToolInfo { Name = "facade_transfer", Description = "建筑立面风格迁移（需要输入图和参考图）", DisplayName = "立面迁移" },
                new SkillToolInfo { Name = "ai_redraw", Description = "AI图片编辑/渲染效果图", DisplayName = "Image Edit" },
                new SkillToolInfo { Name = "nano_banana_pro", Description = "Nano Banana Pro 高质量图片重绘", DisplayName = "Nano Banana Pro" },
                new SkillToolInfo { Name = "material_replace", Description = "替换图片中的材质（需要原图和材质图）", DisplayName = "材质替换" },
                new SkillToolInfo { Name = "interior_render", Description = "3D模型截图渲染为真实效果图", DisplayName = "3D渲染" }
            };
        }

        /// <summary>
        /// Known tools, matched ignoring case, are mapped through AgentToolDisplayNames; any other
        /// name is returned unchanged.
        /// </summary>
        public override string GetToolDisplayName(string toolName)
        {
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }

        /// <summary>
        /// room_design requires an existing image_path and a non-empty prompt. space_type and
        /// design_style are sent only when non-empty, and a reference image is sent only when its
        /// file exists.
        /// </summary>
        private void RegisterRoomDesign(ToolRouter router)
        {
            RegisterWithServerSchema(router, "room_design", async (argsJson) =>
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                // The ?. chain turns missing or unparsed arguments into null here, and the checks
                // below report that as the image_path error rather than throwing.
                string imagePath = args?["image_path"]?.ToString();
                string prompt = args?["prompt"]?.ToString() ?? "";
                string spaceType = args?["space_type"]?.ToString() ?? "";
                string designStyle = args?["design_style"]?.ToString() ?? "";
                string refImagePath = args?["ref_image_path"]?.ToString();

                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath)) return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(prompt)) return "错误: 未提供设计描述 (prompt)";

                // RunContinuationsAsynchronously keeps the awaiting handler code from running
                // inline on whichever thread invokes the HTTP callback that calls TrySetResult.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new HouseRenewAPI();
                api.resetQueryCount();

                var data = new Dictionary<string, object>
                {
                    ["prompt"] = prompt,
                    ["_FILE_"] = new Dictionary<string, object>
                    {
                        ["input_image"] = imagePath
                    }
                };
                if (!string.IsNullOrEmpty(spaceType)) data["space_type"] = spaceType;
                if (!string.IsNullOrEmpty(designStyle)) data["design_style"] = designStyle;
                // A missing or nonexistent ref_image_path is ignored without an error. When the
                // file is present, enable_ref is set to "1" and the file is added beside
                // input_image in the _FILE_ map.
                if (!string.IsNullOrEmpty(refImagePath) && File.Exists(refImagePath))
                {
                    data["enable_ref"] = "1";
                    ((Dictionary<string, object>)data["_FILE_"])["ref_image"] = refImagePath;
                }

                // Submission, query and download are nested callbacks. Each stage starts only from
                // the previous stage's success branch, and every failure branch completes tcs with
                // an error string, so the await below does not have to wait out the timeout.
                api.predictions(data, new HttpUtils.ResponseEvent((resp) =>
                {
                    if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交旧房改造任务失败")); return; }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                    // Here a single query call with a callback delivers the job outcome, unlike
                    // the PollStatusAsync loops used by furniture_removal, facade_transfer and
                    // material_replace.
                    api.query(taskId, new HttpUtils.ResponseEvent((queryResp) =>
                    {
                        if (queryResp.isError) { tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "旧房改造任务失败")); return; }
                        string outputPath = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputPath)) { tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return; }

                        string savePath = ToolHelpers.GetCachePath(".png");
                        api.downloadImg(outputPath, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                        {
                            // Success needs a non-null, non-error response and a file actually
                            // present at savePath. A callback that reports success without writing
                            // the file still counts as a failed download.
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("旧房改造完成。结果图片已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载结果图片失败");
                        }));
                    }));
                }));

                // Waits on tcs with 180000 as the timeout value and the agent's cancellation
                // token. TrySetResult is used instead of SetResult, so a second completion attempt
                // on an already finished tcs does not throw.
                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
            });
        }

        /// <summary>
        /// furniture_removal reads only image_path, and it attaches the user token from Config when
        /// one is set.
        /// </summary>
        private void RegisterFurnitureRemoval(ToolRouter router)
        {
            RegisterWithServerSchema(router, "furniture_removal", async (argsJson) =>
            {
                string imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");

                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath)) return "错误: 文件不存在: " + imagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new RoomFurnRemoveAPI();

                var data = new Dictionary<string, object>
                {
                    ["_FILE_"] = new Dictionary<string, object>
                    {
                        ["input_image"] = imagePath
                    }
                };
                // Config.get(), UserBaseInfo and Token are all null-guarded, so with no user info
                // the request is simply sent without a token field.
                string token = Utils.Config.get()?.UserBaseInfo?.Token ?? "";
                if (!string.IsNullOrEmpty(token)) data["token"] = token;

                api.roomFurnRemove(data, new HttpUtils.ResponseEvent((resp) =>
                {
                    if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交家具移除任务失败")); return; }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                    // Polling runs on a thread-pool task, so the submission callback returns at
                    // once. The try/catch turns any exception from polling or from starting the
                    // download into an error result; without it tcs would stay pending until the
                    // timeout.
                    Task.Run(async () =>
                    {
                        try
                        {
                            // PollStatusAsync is given a function that issues one api.Query per
                            // call, along with 3000 and 60 as its other arguments. The
                            // ResponseData it returns is the final state checked below.
                            ResponseData result = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb), 3000, 60);

                            if (result.isError) { tcs.TrySetResult("错误: " + (result.ErrorInfo ?? "家具移除失败")); return; }

                            string outputPath = ToolHelpers.ExtractOutputUrl(result);
                            if (string.IsNullOrEmpty(outputPath)) { tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return; }

                            string savePath = ToolHelpers.GetCachePath(".png");
                            api.downloadImg(outputPath, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    tcs.TrySetResult("家具移除完成。结果图片已保存到: " + savePath);
                                else
                                    tcs.TrySetResult("错误: 下载结果图片失败");
                            }));
                        }
                        catch (Exception ex) { tcs.TrySetResult("错误: 家具移除失败: " + ex.Message); }
                    });
                }));

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
            });
        }

        /// <summary>
        /// facade_transfer requires both input_image_path and reference_image_path to be existing
        /// files; mode defaults to "accurate" when absent.
        /// </summary>
        private void RegisterFacadeTransfer(ToolRouter router)
        {
            RegisterWithServerSchema(router, "facade_transfer", async (argsJson) =>
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string inputPath = args?["input_image_path"]?.ToString();
                string refPath = args?["reference_image_path"]?.ToString();
                string mode = args?["mode"]?.ToString() ?? "accurate";

                if (string.IsNullOrEmpty(inputPath)) return "错误: 未提供输入图片路径 (input_image_path)";
                if (!File.Exists(inputPath)) return "错误: 文件不存在: " + inputPath;
                if (string.IsNullOrEmpty(refPath)) return "错误: 未提供参考图片路径 (reference_image_path)";
                if (!File.Exists(refPath)) return "错误: 文件不存在: " + refPath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new ArchFacadeTransferAPI();

                // Both images go under _FILE_, and the prompt is fixed text rather than an
                // argument, so callers cannot change the instruction sent with the pair.
                var data = new Dictionary<string, object>
                {
                    ["_FILE_"] = new Dictionary<string, object>
                    {
                        ["input_image"] = inputPath,
                        ["reference_image"] = refPath
                    },
                    ["mode"] = mode,
                    ["prompt"] = "image_2 图1是建筑立面图，image_1 图2是参考图，把参考图2的表面属性如颜色，纹理贴在建筑立面图1上面，要求立面图里面的门窗、玻璃、地板区域保持不变"
                };
                // Optional token attachment, the same as in furniture_removal.
                string token = Utils.Config.get()?.UserBaseInfo?.Token ?? "";
                if (!string.IsNullOrEmpty(token)) data["token"] = token;

                api.facadeTransfer(data, new HttpUtils.ResponseEvent((resp) =>
                {
                    if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交立面迁移任务失败")); return; }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                    // Follows the same thread-pool polling and exception-to-error pattern as
                    // furniture_removal, with facade-specific messages.
                    Task.Run(async () =>
                    {
                        try
                        {
                            ResponseData result = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb), 3000, 60);

                            if (result.isError) { tcs.TrySetResult("错误: " + (result.ErrorInfo ?? "立面迁移失败")); return; }

                            string outputPath = ToolHelpers.ExtractOutputUrl(result);
                            if (string.IsNullOrEmpty(outputPath)) { tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return; }

                            string savePath = ToolHelpers.GetCachePath(".png");
                            api.downloadImg(outputPath, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    tcs.TrySetResult("立面迁移完成。结果图片已保存到: " + savePath);
                                else
                                    tcs.TrySetResult("错误: 下载结果图片失败");
                            }));
                        }
                        catch (Exception ex) { tcs.TrySetResult("错误: 立面迁移失败: " + ex.Message); }
                    });
                }));

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
            });
        }

        /// <summary>
        /// nano_banana_pro collects up to four distinct image paths, normalises resolution and
        /// defaults aspect_ratio to "auto". It then delegates to the multi-image HandleAIRedrawPro
        /// overload.
        /// </summary>
        private void RegisterNanoBananaPro(ToolRouter router)
        {
            RegisterWithServerSchema(router, "nano_banana_pro", async (argsJson) =>
            {
                var parsedArgs = ToolHelpers.ParseArgs(argsJson);
                var imagePaths = ParseNanoBananaImagePaths(parsedArgs);
                string prompt = parsedArgs?["prompt"]?.ToString() ?? "";

                // resolution
                string resolution = parsedArgs?["resolution"]?.ToString()?.ToUpper() ?? "1K";
                // ToUpper turns "2k" into "2K" before the check. An unknown value such as "8K" is
                // replaced by "1K", and a missing value is already "1K" from the ?? above.
                if (!ValidResolutions.Contains(resolution)) resolution = "1K";

                // Limits are checked after de-duplication, so five entries that collapse to four
                // distinct paths still pass. Every remaining path, including entries taken from
                // image_urls, must exist as a local file.
                if (imagePaths.Count == 0) return "错误: 未提供图片路径 (image_path 或 image_paths)";
                if (imagePaths.Count > 4) return "错误: Nano Banana Pro 最多支持 4 张输入图片";
                foreach (var imagePath in imagePaths)
                {
                    if (!File.Exists(imagePath)) return "错误: 文件不存在: " + imagePath;
                }

                string aspectRatio = parsedArgs?["aspect_ratio"]?.ToString() ?? "auto";

                return await HandleAIRedrawPro(imagePaths, prompt, resolution, aspectRatio);
            });
        }

        /// <summary>
        /// Builds an ordered list from image_path first, then image_paths, then image_urls. For
        /// example, image_path "a.png" with image_paths ["A.PNG", "b.png"] gives ["a.png",
        /// "b.png"], because duplicates are compared ignoring case and the first spelling is kept.
        /// </summary>
        private static List<string> ParseNanoBananaImagePaths(JObject args)
        {
            var paths = new List<string>();
            AddNanoBananaImagePath(paths, args?["image_path"]?.ToString());
            // The as casts mean a field holding a plain string or object instead of a JSON array
            // is skipped rather than throwing.
            AddNanoBananaImagePathArray(paths, args?["image_paths"] as JArray);
            AddNanoBananaImagePathArray(paths, args?["image_urls"] as JArray);
            return paths;
        }

        /// <summary>
        /// A null list or array is a no-op. Each element's string form goes through the same
        /// filtering and de-duplication as a single path.
        /// </summary>
        private static void AddNanoBananaImagePathArray(List<string> paths, JArray array)
        {
            if (paths == null || array == null) return;
            foreach (var item in array)
            {
                AddNanoBananaImagePath(paths, item?.ToString());
            }
        }

        /// <summary>
        /// Skips null, empty and whitespace-only paths, and any path already in the list ignoring
        /// case. Appending at the end keeps insertion order.
        /// </summary>
        private static void AddNanoBananaImagePath(List<string> paths, string imagePath)
        {
            if (paths == null || string.IsNullOrWhiteSpace(imagePath)) return;
            foreach (var existing in paths)
            {
                if (string.Equals(existing, imagePath, StringComparison.OrdinalIgnoreCase)) return;
            }
            paths.Add(imagePath);
        }

        /// <summary>
        /// ai_redraw requires an existing image_path, then always calls HandleAIRedrawPro with that
        /// one image, resolution "1K" and aspect ratio "auto". An empty prompt is accepted because
        /// HandleAIRedrawPro supplies default text.
        /// </summary>
        private void RegisterAIRedraw(ToolRouter router)
        {
            RegisterWithServerSchema(router, "ai_redraw", async (argsJson) =>
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string imagePath = args?["image_path"]?.ToString();
                string prompt = args?["prompt"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath)) return "错误: 文件不存在: " + imagePath;

                return await HandleAIRedrawPro(imagePath, prompt, "1K", "auto");
            });
        }

        /// <summary>
        /// Renders one image through WinLocalWindowRenderAPI with the "su-render-fast" argument and
        /// the image's own pixel size. It then polls, downloads and reports in the same way as the
        /// polling tools.
        /// </summary>
        private async Task<string> HandleAIRedrawFast(string imagePath, string prompt)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // 获取图片尺寸
            int width = 1024, height = 1024;
            // Width and height start at 1024 and are replaced only when GetImageSize reports both
            // sides positive. Any exception while reading the size is written to Trace, and the
            // defaults are kept.
            try
            {
                var imgSize = AIDesktopTools.Utils.ImageUtils.GetImageSize(imagePath);
                if (imgSize.Width > 0 && imgSize.Height > 0)
                {
                    width = (int)imgSize.Width;
                    height = (int)imgSize.Height;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[ai_redraw Fast] GetImageSize error: " + ex.Message);
            }

            // An empty prompt is replaced with a fixed enhancement instruction, so the render
            // request always carries one.
            if (string.IsNullOrEmpty(prompt))
                prompt = "Enhance this image with improved lighting and details, keeping the original composition unchanged.";

            var api = new WinLocalWindowRenderAPI();
            api.Render(imagePath, prompt, "su-render-fast", width, height,
                new HttpUtils.ResponseEvent((resp) =>
                {
                    if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交AI重绘任务失败")); return; }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    // When ParseTaskId finds nothing, msg.request_id from the same response is
                    // used as the task ID instead.
                    if (string.IsNullOrEmpty(taskId))
                    {
                        string reqId = resp.GetString("msg.request_id");
                        if (!string.IsNullOrEmpty(reqId) && reqId != "") taskId = reqId;
                    }
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                    Task.Run(async () =>
                    {
                        try
                        {
                            ResponseData result = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb), 3000, 60);

                            if (result.isError) { tcs.TrySetResult("错误: " + (result.ErrorInfo ?? "AI重绘任务失败")); return; }

                            string outputUrl = ToolHelpers.ExtractOutputUrl(result);
                            // The output URL lookup tries ExtractOutputUrl, then msg.oss_url, then
                            // msg.fal_output, and the first non-empty value is downloaded.
                            if (string.IsNullOrEmpty(outputUrl))
                            {
                                outputUrl = result.GetString("msg.oss_url");
                                if (string.IsNullOrEmpty(outputUrl) || outputUrl == "")
                                    outputUrl = result.GetString("msg.fal_output");
                            }
                            if (string.IsNullOrEmpty(outputUrl) || outputUrl == "")
                            {
                                tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return;
                            }

                            string savePath = ToolHelpers.GetCachePath(".png");
                            api.DownloadImg(outputUrl, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    tcs.TrySetResult("AI重绘完成。结果图片已保存到: " + savePath);
                                else
                                    tcs.TrySetResult("错误: 下载结果图片失败");
                            }));
                        }
                        catch (Exception ex) { tcs.TrySetResult("错误: AI重绘失败: " + ex.Message); }
                    });
                }));

            return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
        }

        /// <summary>
        /// Single-image overload: it wraps the path in a one-element list, so the payload uses the
        /// plain input_image key.
        /// </summary>
        private Task<string> HandleAIRedrawPro(string imagePath, string prompt, string resolution = "1K", string aspectRatio = "auto")
        {
            return HandleAIRedrawPro(new List<string> { imagePath }, prompt, resolution, aspectRatio);
        }

        /// <summary>
        /// Submits one or more images to NanoBananaProAPI at "/predictions", takes the outcome from
        /// a single query callback, and downloads the result. Resolution and aspect ratio are
        /// passed through unchecked here, so callers must normalise them first.
        /// </summary>
        private async Task<string> HandleAIRedrawPro(IReadOnlyList<string> imagePaths, string prompt, string resolution = "1K", string aspectRatio = "auto")
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new NanoBananaProAPI("/predictions", null);
            api.resetQueryCount();

            var fileParams = new Dictionary<string, object>();
            // One image is sent as input_image, and several are sent under indexed keys; for
            // example, three paths become input_image[0], input_image[1] and input_image[2]. A
            // null or empty list leaves the _FILE_ map empty.
            if (imagePaths != null && imagePaths.Count == 1)
            {
                fileParams["input_image"] = imagePaths[0];
            }
            else if (imagePaths != null)
            {
                for (int i = 0; i < imagePaths.Count; i++)
                    fileParams["input_image[" + i + "]"] = imagePaths[i];
            }

            var data = new Dictionary<string, object>
            {
                ["resolution"] = resolution,
                ["aspect_ratio"] = aspectRatio,
                ["_FILE_"] = fileParams
            };
            // The prompt field is always present, because an empty prompt is replaced by a fixed
            // enhancement instruction.
            if (!string.IsNullOrEmpty(prompt))
                data["prompt"] = prompt;
            else
                data["prompt"] = "Enhance this image with improved quality, lighting and details, keeping the original composition and structure unchanged.";

            api.predictions(data, new HttpUtils.ResponseEvent((resp) =>
            {
                if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交Banana 2 Edit任务失败")); return; }
                string taskId = ToolHelpers.ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                // As in room_design, a single query callback delivers the job outcome.
                api.query(taskId, new HttpUtils.ResponseEvent((queryResp) =>
                {
                    if (queryResp.isError) { tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "Banana 2 Edit任务失败")); return; }
                    string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                    if (string.IsNullOrEmpty(outputUrl)) { tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return; }

                    string savePath = ToolHelpers.GetCachePath(".png");
                    api.downloadImg(outputUrl, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                    {
                        if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                            tcs.TrySetResult("AI重绘完成（Pro高质量）。结果图片已保存到: " + savePath);
                        else
                            tcs.TrySetResult("错误: 下载结果图片失败");
                    }));
                }));
            }));

            return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
        }

        /// <summary>
        /// material_replace requires image_path and texture_image_path to be existing files. The
        /// prompt may be empty, and mask_path is passed through as given, possibly null.
        /// </summary>
        private void RegisterMaterialReplace(ToolRouter router)
        {
            RegisterWithServerSchema(router, "material_replace", async (argsJson) =>
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string imagePath = args?["image_path"]?.ToString();
                string textureImagePath = args?["texture_image_path"]?.ToString();
                string prompt = args?["prompt"]?.ToString() ?? "";
                string outMaskPath = args?["mask_path"]?.ToString();

                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供原图路径 (image_path)";
                if (!File.Exists(imagePath)) return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(textureImagePath)) return "错误: 未提供材质贴图路径 (texture_image_path)";
                if (!File.Exists(textureImagePath)) return "错误: 文件不存在: " + textureImagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new WinFalEditAPI();

                // MaterialReplace takes the paths directly rather than a data dictionary, and its
                // fourth argument is passed as null.
                api.MaterialReplace(imagePath, textureImagePath, prompt, null, outMaskPath, new HttpUtils.ResponseEvent((resp) =>
                {
                    if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交材质替换任务失败")); return; }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                    Task.Run(async () =>
                    {
                        try
                        {
                            ResponseData result = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb), 3000, 60);

                            if (result.isError) { tcs.TrySetResult("错误: " + (result.ErrorInfo ?? "材质替换失败")); return; }

                            string outputPath = ToolHelpers.ExtractOutputUrl(result);
                            if (string.IsNullOrEmpty(outputPath)) { tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return; }

                            string savePath = ToolHelpers.GetCachePath(".png");
                            // Unlike the other tools, the result is fetched with a new
                            // HttpUtils("") instead of the API object. Its callback completes a
                            // local dlTcs that is awaited inside the try, so the outer tcs is
                            // completed from this task and not from the download callback.
                            var dlTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                            var http = new HttpUtils("");
                            http.DownloadFile(outputPath, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    dlTcs.TrySetResult("材质替换完成。结果图片已保存到: " + savePath);
                                else
                                    dlTcs.TrySetResult("错误: 下载结果图片失败");
                            }));
                            tcs.TrySetResult(await dlTcs.Task);
                        }
                        catch (Exception ex) { tcs.TrySetResult("错误: 材质替换失败: " + ex.Message); }
                    });
                }));

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
            });
        }

        /// <summary>
        /// interior_render requires an existing image_path and a non-empty prompt, with no default
        /// text supplied. mode defaults to "flux_2.0".
        /// </summary>
        private void RegisterInteriorRender(ToolRouter router)
        {
            RegisterWithServerSchema(router, "interior_render", async (argsJson) =>
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string imagePath = args?["image_path"]?.ToString();
                string prompt = args?["prompt"]?.ToString();
                string mode = args?["mode"]?.ToString() ?? "flux_2.0";

                if (string.IsNullOrEmpty(imagePath)) return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath)) return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(prompt)) return "错误: 未提供渲染描述 (prompt)";

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new Interior3DDetailsAPI();
                api.ResetQueryCount();

                // The screenshot is sent under the constraint_img key rather than input_image.
                var data = new Dictionary<string, object>
                {
                    ["prompt"] = prompt,
                    ["mode"] = mode,
                    ["_FILE_"] = new Dictionary<string, object>
                    {
                        ["constraint_img"] = imagePath
                    }
                };

                // Uses the same submit, single query and download chain as room_design, through
                // Interior3DDetailsAPI's capitalised Predictions, Query and DownloadImg methods.
                api.Predictions(data, new HttpUtils.ResponseEvent((resp) =>
                {
                    if (resp.isError) { tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交3D渲染任务失败")); return; }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId)) { tcs.TrySetResult("错误: 未获取到任务ID"); return; }

                    api.Query(taskId, new HttpUtils.ResponseEvent((queryResp) =>
                    {
                        if (queryResp.isError) { tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "3D渲染任务失败")); return; }
                        string outputPath = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputPath)) { tcs.TrySetResult("错误: 任务完成但未返回输出图片地址"); return; }

                        string savePath = ToolHelpers.GetCachePath(".png");
                        api.DownloadImg(outputPath, savePath, new HttpUtils.ResponseEvent((dlResp) =>
                        {
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("3D渲染完成。结果图片已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载渲染结果失败");
                        }));
                    }));
                }));

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000, AgentContext.CancellationToken, null);
            });
        }
    }
}
