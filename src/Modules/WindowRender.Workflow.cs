/*
 * Runs an image generation on a local ComfyUI server from a workflow JSON file on disk. It picks
 * one of two node layouts: a reference-image layout when the top-level key "92" exists, otherwise
 * a plain layout keyed on "75:*" nodes. The file is checked, pre-read to compute longEdge and the
 * reference image path, then the crop image and any reference image are uploaded, after which
 * submitWorkflow parses the file again, patches node inputs, queues it, polls history and
 * downloads the first output image. Every failure path stops the simulated progress, clears
 * isLocalComfyUIGenerating, resets the run button and shows a localized error.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// WindowRender.xaml 的交互逻辑
    /// </summary>
    public partial class WindowRender : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Takes the workflow file path as workflowKey and drives the whole upload, queue, poll and
        /// download chain through nested callbacks. Only longEdge, hasRefImage, localRefImagePath
        /// and the uploaded file names carry from one stage to the next, because each stage parses
        /// its own JObject from the file.
        /// </summary>
        private void GenImgWithWorkflow(string workflowKey)
        {
            // Only the exact value "en-US" selects English messages; any other current language
            // shows the Chinese text.
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            
            string workflowPath = workflowKey;
            bool hasRefImage = false;
            // Both branches below either reassign longEdge or return, so this 1024 default never
            // reaches submitWorkflow.
            int longEdge = 1024;

            // An empty path or a file that is not on disk aborts before the server is contacted.
            if (string.IsNullOrEmpty(workflowPath) || !File.Exists(workflowPath))
            {
                // Same reset sequence as every other failure path: stop the simulated progress,
                // clear the generating flag, then re-enable the button with the idle label.
                stopSimGening();
                isLocalComfyUIGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                MessageBoxUtils.Error(isEnglish ? "Local ComfyUI workflow file not found" : "本地ComfyUI工作流文件不存在");
                return;
            }

            // Server state is checked before any parsing, so a stopped server is reported even
            // when the workflow file is malformed.
            if (!comfyUILocalAPI.IsServerRunning())
            {
                stopSimGening();
                isLocalComfyUIGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                MessageBoxUtils.Error(isEnglish ? "ComfyUI local server is not running" : "本地ComfyUI服务器未运行");
                return;
            }

            // Detection parse: a workflow that contains node "92" takes the reference branch. A
            // parse failure is swallowed here and leaves hasRefImage false, so the plain branch
            // parses again and reports the error itself.
            try {
                string jsonText = File.ReadAllText(workflowPath);
                JObject wf = JObject.Parse(jsonText);
                if (wf["92"] != null) hasRefImage = true;
            } catch { }

            // The prompt text is read once here for the pre-read branches. submitWorkflow reads
            // the box again later, so it uses whatever text is present when the uploads finish.
            string TB_PosText2 = ((HandyControl.Controls.TextBox)TB_PosText)?.Text;
            string localRefImagePath = null;
            if (hasRefImage)
            {
                try
                {
                    // The node edits in this block apply to a parsed copy that is not submitted.
                    // What this block passes on is localRefImagePath and longEdge.
                    string jsonText = File.ReadAllText(workflowPath);
                    JObject wf = JObject.Parse(jsonText);
                    if (wf["92:74"]?["inputs"] != null)
                    {
                        string posVal = TB_PosText2;
                        // An empty prompt leaves the workflow's own text in node 92:74.
                        if (!string.IsNullOrEmpty(posVal)) wf["92:74"]["inputs"]["text"] = posVal;
                    }
                    // The reference path is taken from inputs.image.image_path of node 92, and
                    // only when node 92 has an object "inputs" containing an "image" entry. If it
                    // stays null, no reference upload happens later.
                    if (wf["92"]?["inputs"] is JObject ref92In && ref92In["image"] != null)
                        localRefImagePath = ref92In["image"]["image_path"]?.ToString();
                    // Example: a computed long edge of 943 gives CalcMegapixelsByMaxLongEdge(943)
                    // = 943 × 1080 / 1,000,000 ≈ 1.018.
                    longEdge = CalcLongEdgeFromBigDataArea();
                    if (wf["92:80"]?["inputs"] != null) wf["92:80"]["inputs"]["megapixels"] = CalcMegapixelsByMaxLongEdge(longEdge);
                    wf["92:85"]["inputs"]["megapixels"] = CalcMegapixelsByMaxLongEdge(localRefImagePath, 960);
                }
                catch (Exception ex)
                {
                    // Any exception in the reference pre-read, including file or JSON errors,
                    // aborts the run before anything is uploaded.
                    stopSimGening();
                    isLocalComfyUIGenerating = false;
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error((isEnglish ? "Workflow error: " : "工作流错误: ") + ex.Message);
                    return;
                }
            }
            else
            {
                try
                {
                    string jsonText = File.ReadAllText(workflowPath);
                    JObject wf = JObject.Parse(jsonText);
                    // Plain-layout equivalent of the prompt patch, using node 75:74.
                    if (wf["75:74"]?["inputs"] != null)
                    {
                        string posVal = TB_PosText2;
                        if (!string.IsNullOrEmpty(posVal)) wf["75:74"]["inputs"]["text"] = posVal;
                    }
                    longEdge = CalcLongEdgeFromBigDataArea();
                    if (wf["75:77"]?["inputs"] != null)
                    {
                        int target = longEdge;
                        // Node 75:77 gets the long edge as width and a fixed height of 1080 in
                        // this parsed copy only.
                        wf["75:77"]["inputs"]["width"] = target;
                        wf["75:77"]["inputs"]["height"] = 1080;
                    }
                }
                catch (Exception ex)
                {
                    // Plain-branch pre-read failures abort the same way as in the reference
                    // branch.
                    stopSimGening();
                    isLocalComfyUIGenerating = false;
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error((isEnglish ? "Workflow error: " : "工作流错误: ") + ex.Message);
                    return;
                }
            }

            // Upload files to ComfyUI first, then submit workflow
            comfyUILocalAPI.UploadImage(cropImageFile, (uploadResp) => {
                // The crop image upload must succeed before anything is queued, because its
                // returned name is written into node 76.
                if (uploadResp.IsError())
                {
                    stopSimGening();
                    isLocalComfyUIGenerating = false;
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error((isEnglish ? "Upload failed: " : "上传图片失败: ") + uploadResp.GetErrorInfo());
                    return;
                }

                // An upload that reports success but returns no "name" is still treated as a
                // failure.
                string uploadedFileName = uploadResp.GetString("name");
                if (string.IsNullOrEmpty(uploadedFileName))
                {
                    stopSimGening();
                    isLocalComfyUIGenerating = false;
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error(isEnglish ? "Upload returned empty filename" : "上传返回的文件名为空");
                    return;
                }

                // Shared by both paths below. It is called with the uploaded reference name when a
                // reference image exists, and with null otherwise. Parsing the file again here
                // means the submitted JSON starts from the file's contents, not from the pre-read
                // edits.
                var submitWorkflow = new Action<string>((refUploadedName) => {
                    try {
                        string jsonText = File.ReadAllText(workflowPath);
                        JObject wf = JObject.Parse(jsonText);

                        // node 76: Load Image for full image or mask image
                        if (wf["76"]?["inputs"] != null)
                            wf["76"]["inputs"]["image"] = uploadedFileName;

                        // Positive text: node 75:74 for no-ref, 92:74 for ref
                        string posText = ((HandyControl.Controls.TextBox)TB_PosText)?.Text;
                        // hasRefImage selects which text node gets the prompt. If the selected
                        // node is absent, the prompt is simply not set.
                        string posNode = hasRefImage ? "92:74" : "75:74";
                        if (!string.IsNullOrEmpty(posText))
                        {
                            if (wf[posNode]?["inputs"] != null)
                                wf[posNode]["inputs"]["text"] = posText;
                        }

                        long noiseSeed = GenerateNoiseSeed();
                        // A missing seed field only writes a trace line, so the workflow is still
                        // queued with whatever seed it already holds.
                        if (!TrySetWorkflowNoiseSeed(wf, noiseSeed))
                            Trace.WriteLine("ComfyUI workflow missing noise_seed field");

                        // node 92:80 (ref) / 75:80 (no-ref): Resize Image for full image or mask image
                        string resizeNode = hasRefImage ? "92:80" : "75:80";
                        if (wf[resizeNode]?["inputs"] != null)
                        {
                            // In the submitted workflow, the resize megapixels come from this tier
                            // table rather than the 1080-based formula. For example, longEdge 943
                            // falls in the ≤960 tier and gives 0.9, while 512 gives 0.5 and 1280
                            // gives 1.0.
                            double mp = longEdge <= 512 ? 0.5 : longEdge <= 768 ? 0.6 : longEdge <= 960 ? 0.9 : 1.0;
                            wf[resizeNode]["inputs"]["megapixels"] = mp;
                        }

                        // node 81: Load Image for reference image
                        if (!string.IsNullOrEmpty(refUploadedName))
                        {
                            // Node 81 is only patched when a reference image was uploaded. In the
                            // plain path it keeps the value from the file.
                            if (wf["81"]?["inputs"] != null)
                                wf["81"]["inputs"]["image"] = refUploadedName;
                        }

                        // node 92:85: Resize Image for input_reference_image (only when ref path)
                        if (!string.IsNullOrEmpty(refUploadedName))
                        {
                            // The reference resize is applied only when a reference name and a
                            // local path both exist and node 92:85 has inputs. A non-positive
                            // result leaves the file's value unchanged.
                            if (wf["92:85"]?["inputs"] != null && !string.IsNullOrEmpty(localRefImagePath))
                            {
                                double refMp = CalcMegapixelsByMaxLongEdge(localRefImagePath, 960);
                                if (refMp > 0) wf["92:85"]["inputs"]["megapixels"] = refMp;
                            }
                        }

                        // The workflow is serialized without indentation for the queue request.
                        string promptBody = wf.ToString(Formatting.None);
                        comfyUILocalAPI.QueuePrompt(promptBody, (promptResp) => {
                            // A queue error or a missing prompt_id ends the run. Without an id
                            // there is nothing to poll.
                            if (promptResp.IsError())
                            {
                                stopSimGening();
                                isLocalComfyUIGenerating = false;
                                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                MessageBoxUtils.Error((isEnglish ? "Submit failed: " : "提交任务失败: ") + promptResp.GetErrorInfo());
                                return;
                            }

                            string promptId = promptResp.GetString("prompt_id");
                            if (string.IsNullOrEmpty(promptId))
                            {
                                stopSimGening();
                                isLocalComfyUIGenerating = false;
                                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                MessageBoxUtils.Error(isEnglish ? "No prompt_id returned" : "未返回 prompt_id");
                                return;
                            }

                            // The history for this prompt_id is polled, with 120 passed to
                            // PollHistory. The callback handles both a completed prompt and an
                            // error.
                            comfyUILocalAPI.PollHistory(promptId, 120, (historyResp) => {
                                if (historyResp.IsError())
                                {
                                    stopSimGening();
                                    isLocalComfyUIGenerating = false;
                                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                    MessageBoxUtils.Error((isEnglish ? "Generation failed: " : "生成失败: ") + historyResp.GetErrorInfo());
                                    return;
                                }

                                try
                                {
                                    // The preferred output node is "94" for the reference layout
                                    // and "9" otherwise, and the other node is tried as a
                                    // fallback. Example: a reference run with no outputs.94 tries
                                    // outputs.9 next; a plain run with no outputs.9 tries
                                    // outputs.94.
                                    string saveNode = hasRefImage ? "94" : "9";
                                    JObject outputsNode = historyResp.GetJObject("outputs." + saveNode);
                                    if (outputsNode == null && saveNode != "9")
                                        outputsNode = historyResp.GetJObject("outputs.9");
                                    if (outputsNode == null && saveNode != "94")
                                        outputsNode = historyResp.GetJObject("outputs.94");

                                    if (outputsNode == null)
                                    {
                                        stopSimGening();
                                        isLocalComfyUIGenerating = false;
                                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                        MessageBoxUtils.Error(isEnglish ? "No output images found" : "未找到输出图片");
                                        return;
                                    }

                                    JArray images = outputsNode["images"] as JArray;
                                    // An output node without a non-empty "images" array is
                                    // reported the same way as a missing output node.
                                    if (images == null || images.Count == 0)
                                    {
                                        stopSimGening();
                                        isLocalComfyUIGenerating = false;
                                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                        MessageBoxUtils.Error(isEnglish ? "No output images found" : "未找到输出图片");
                                        return;
                                    }

                                    // Only the first output image is downloaded. A missing
                                    // filename or subfolder becomes an empty string, and a missing
                                    // type defaults to "output".
                                    JObject firstImage = images[0] as JObject;
                                    string filename = firstImage?["filename"]?.ToString() ?? "";
                                    string subfolder = firstImage?["subfolder"]?.ToString() ?? "";
                                    string type = firstImage?["type"]?.ToString() ?? "output";

                                    string savePath = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
                                    FileUtils.CreateDirectory(savePath, false);
                                    // The download goes to a cache file under the app root, named
                                    // "comfyui_" plus a random 16-character suffix from
                                    // ComUtils.GenRandNumString.
                                    savePath = Path.Combine(savePath, $"comfyui_{ComUtils.GenRandNumString(16)}.png");

                                    comfyUILocalAPI.DownloadImage(filename, subfolder, type, savePath, (downloadResp) => {
                                        // The generating state is reset before the error check, so
                                        // both a failed and a successful download end the run
                                        // here.
                                        stopSimGening();
                                        isLocalComfyUIGenerating = false;
                                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                        if (downloadResp.IsError())
                                        {
                                            MessageBoxUtils.Error((isEnglish ? "Download failed: " : "下载图片失败: ") + downloadResp.GetErrorInfo());
                                            return;
                                        }

                                        // save to history directory
                                        string historyPath = Path.Combine(AIDesktopTools.Utils.Config.get().SaveImgPath, $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.png");
                                        try
                                        {
                                            // CreateDirectory receives the file path with true
                                            // here, whereas the cache step passes a directory with
                                            // false.
                                            FileUtils.CreateDirectory(historyPath, true);
                                            File.Copy(savePath, historyPath, true);
                                        }
                                        catch (Exception copyEx)
                                        {
                                            Trace.WriteLine($"Copy to history failed: {copyEx.Message}");
                                            // If the copy fails, the cache file is used for both
                                            // the preview and the library entry, so the result is
                                            // still shown.
                                            historyPath = savePath;
                                        }

                                        SetPreviewImageFromPath(historyPath);
                                        // add to image library (auto current resource library)
                                        mainWindow?.M_SaveImages?.AddImageItem(historyPath);
                                    });
                                }
                                catch (Exception exOut)
                                {
                                    // Catches exceptions raised while reading the history outputs
                                    // and preparing the download. It gives the same reset and
                                    // error message as the other failure paths.
                                    stopSimGening();
                                    isLocalComfyUIGenerating = false;
                                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                    Trace.WriteLine($"ComfyUI output parse error: {exOut.Message}");
                                    MessageBoxUtils.Error((isEnglish ? "Parse output error: " : "解析输出失败: ") + exOut.Message);
                                }
                            });
                        });
                    } catch (Exception ex) {
                        stopSimGening();
                        isLocalComfyUIGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                        Trace.WriteLine($"ComfyUI workflow error: {ex.Message}");
                        MessageBoxUtils.Error((isEnglish ? "Workflow error: " : "工作流错误: ") + ex.Message);
                    }
                });

                // Upload reference image if present
                if (!string.IsNullOrEmpty(localRefImagePath))
                {
                    comfyUILocalAPI.UploadImage(localRefImagePath, (refResp) => {
                        // An error response and a successful response without a name are both
                        // treated as a failed reference upload, and in that case the workflow is
                        // never queued.
                        string refUploadedName = null;
                        if (!refResp.IsError()) {
                            refUploadedName = refResp.GetString("name");
                        }
                        if (string.IsNullOrEmpty(refUploadedName))
                        {
                            stopSimGening();
                            isLocalComfyUIGenerating = false;
                            update_Btn_Run_Status(false, GetGenerateButtonText(0));
                            MessageBoxUtils.Error(isEnglish ? "Reference image upload failed" : "参考图上传失败");
                            return;
                        }
                        submitWorkflow(refUploadedName);
                    });
                }
                else
                {
                    // No reference path means submitting directly with null, which skips the node
                    // 81 and 92:85 reference edits.
                    submitWorkflow(null);
                }
            });
        }

        /// <summary>
        /// The long edge of a 16:9 rectangle whose area is the geometric mean of
        /// BigDataAreaHelper.AreaMin and AreaMax. Example: min 250,000 and max 1,000,000 give a mid
        /// area of 500,000; 500,000 × 16/9 ≈ 888,889, and its square root rounds to 943, which lies
        /// within the 512–1280 bounds.
        /// </summary>
        private static int CalcLongEdgeFromBigDataArea()
        {
            try
            {
                int areaMin = BigDataAreaHelper.AreaMin;
                int areaMax = BigDataAreaHelper.AreaMax;
                // A non-positive bound, or any exception while reading the bounds, falls back to
                // 1280.
                if (areaMin <= 0 || areaMax <= 0) return 1280;
                double areaMid = Math.Sqrt((double)areaMin * (double)areaMax);
                int longEdge = (int)Math.Round(Math.Sqrt(areaMid * (16.0 / 9.0)));
                if (longEdge <= 0) longEdge = 1280;
                // Bounds passed to MathUtils.Clamp are 512 and 1280, so very small or very large
                // areas end at those limits.
                return MathUtils.Clamp(longEdge, 512, 1280);
            }
            catch
            {
                return 1280;
            }
        }

        /// <summary>
        /// Megapixels for a frame with the given long edge and a fixed 1080 second edge. For
        /// example, 1280 gives 1.3824 and 512 gives 0.55296.
        /// </summary>
        private static double CalcMegapixelsByMaxLongEdge(int maxLongEdge) => (maxLongEdge * 1080.0) / 1000000.0;
    }
}
