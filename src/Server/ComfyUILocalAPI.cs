/*
 * Drives a local ComfyUI server over HTTP: the caller uploads an input image, queues a workflow,
 * polls history for the returned prompt id, and then downloads each output file. Every public
 * method runs its internal async counterpart on the thread pool and passes the resulting
 * ResponseData to the callback on the main thread; the async versions return that result directly.
 * Failures are not thrown to the caller but come back with isError and ErrorInfo set. Each request
 * builds its own HttpClient with its own timeout, and the base URL is the only shared state.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// ComfyUI 本地 API 客户端
    /// 端点: /upload/image → /prompt → /history → /view
    /// </summary>
    public class ComfyUILocalAPI
    {
        /// <summary>
        /// Stored without trailing slashes, so every endpoint can be appended as "/name" without
        /// producing a double slash.
        /// </summary>
        private string baseUrl;

        public ComfyUILocalAPI(string baseUrl)
        {
            SetBaseUrl(baseUrl);
        }

        public void SetBaseUrl(string baseUrl)
        {
            // Removes every trailing slash, so a value ending in "//" loses both. A null argument
            // throws here, including from the constructor.
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Whether ComfyUI answers GET /system_stats within three seconds; blocks the caller.
        /// </summary>
        public bool IsServerRunning()
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3);
                // The call waits synchronously for the request. A timeout, refused connection or
                // malformed URL raises an exception, and the catch turns it into false.
                return client.GetAsync($"{baseUrl}/system_stats").GetAwaiter().GetResult().IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 上传图片到 ComfyUI /upload/image 端点
        /// 返回 ResponseData，RawData 中为 {"name":"xxx.png","subfolder":"","type":"input"}
        /// </summary>
        public void UploadImage(string imagePath, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await UploadImageAsync(imagePath);
                SysUtils.RunOnMain(() => callback?.Invoke(result));
            });
        }

        internal async Task<ResponseData> UploadImageAsync(string imagePath)
        {
            ResponseData responseData = new ResponseData();
            PreparedUploadImage prepared = null;
            try
            {
                // The file actually sent is the one the preprocessor produces under the
                // WindowRender policy. Its path and name may differ from imagePath, and the server
                // sees the prepared file's name.
                prepared = RequestImagePreprocessor.Prepare(imagePath, ImageUploadPolicies.WindowRender);
                string uploadPath = prepared.FilePath;

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(60);

                using var content = new MultipartFormDataContent();
                // The whole file is read into memory before it is sent.
                var fileBytes = File.ReadAllBytes(uploadPath);
                var fileName = Path.GetFileName(uploadPath);

                var fileContent = new ByteArrayContent(fileBytes);
                // The MIME type is looked up from the prepared file's extension.
                var mimeType = HeyRed.Mime.MimeTypesMap.GetMimeType(uploadPath);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                content.Add(fileContent, "image", fileName);
                // Marks the upload as an input image and asks the server to overwrite a file of
                // the same name instead of keeping both.
                content.Add(new StringContent("input"), "type");
                content.Add(new StringContent("true"), "overwrite");

                var response = await client.PostAsync($"{baseUrl}/upload/image", content);
                if (response.IsSuccessStatusCode)
                {
                    string rawData = await response.Content.ReadAsStringAsync();
                    responseData.RawData = rawData;
                    // On success RawData keeps the server's JSON text, and the same text is parsed
                    // into the object for field access.
                    responseData.ParseJSON(rawData);
                }
                else
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = $"Upload failed, status: {response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                responseData.isError = true;
                responseData.ErrorInfo = $"Upload error: {ex.Message}";
                System.Diagnostics.Trace.WriteLine($"ComfyUI UploadImage error: {ex.Message}");
            }
            finally
            {
                // Runs on success, on failure and on exceptions alike, releasing whatever the
                // preprocessor prepared once the request is over.
                prepared?.Dispose();
            }
            return responseData;
        }

        /// <summary>
        /// POST /prompt 提交工作流
        /// 返回 ResponseData，RawData 中为 {"prompt_id":"xxx","number":N,...}
        /// </summary>
        public void QueuePrompt(string workflowJson, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await QueuePromptAsync(workflowJson);
                SysUtils.RunOnMain(() => callback?.Invoke(result));
            });
        }

        internal async Task<ResponseData> QueuePromptAsync(string workflowJson)
        {
            ResponseData responseData = new ResponseData();
            try
            {
                // Invalid workflow JSON makes JObject.Parse below throw; the catch reports it as a
                // queue error, and no request is sent.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                // ComfyUI API 要求格式: { "prompt": { ...workflow nodes... } }
                var payload = new JObject
                {
                    ["prompt"] = JObject.Parse(workflowJson)
                };
                var wrappedWorkflow = payload.ToString();

                using var content = new StringContent(wrappedWorkflow, Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{baseUrl}/prompt", content);

                if (response.IsSuccessStatusCode)
                {
                    string rawData = await response.Content.ReadAsStringAsync();
                    responseData.RawData = rawData;
                    responseData.ParseJSON(rawData);
                }
                else
                {
                    // The response body is read even on failure, so ErrorInfo includes whatever
                    // the server returned alongside the status code.
                    string errMsg = await response.Content.ReadAsStringAsync();
                    responseData.isError = true;
                    responseData.ErrorInfo = $"Queue prompt failed ({response.StatusCode}): {errMsg}";
                }
            }
            catch (Exception ex)
            {
                responseData.isError = true;
                responseData.ErrorInfo = $"Queue prompt error: {ex.Message}";
                System.Diagnostics.Trace.WriteLine($"ComfyUI QueuePrompt error: {ex.Message}");
            }
            return responseData;
        }

        /// <summary>
        /// 轮询 GET /history/{prompt_id} 直到任务完成
        /// 返回 ResponseData，RawData 中为完整的 history JSON（调用方需解析 outputs）
        /// </summary>
        public void PollHistory(string promptId, int maxWaitSeconds, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await PollHistoryAsync(promptId, maxWaitSeconds);
                SysUtils.RunOnMain(() => callback?.Invoke(result));
            });
        }

        internal async Task<ResponseData> PollHistoryAsync(string promptId, int maxWaitSeconds)
        {
            ResponseData responseData = new ResponseData();
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // elapsed counts only the sleeps, not the time spent in requests, so the real wait
                // exceeds maxWaitSeconds. With maxWaitSeconds = 60 there are at most 30 polls, and
                // each poll may itself take up to the 15-second timeout. A value of zero or less
                // sends no request and returns the timeout error at once.
                int elapsed = 0;
                int pollInterval = 2000; // 2s

                while (elapsed < maxWaitSeconds * 1000)
                {
                    var response = await client.GetAsync($"{baseUrl}/history/{promptId}");
                    // A failed status, or a history without this prompt id, means keep waiting:
                    // the loop sleeps and tries again.
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        var history = JObject.Parse(json);
                        if (history[promptId] != null)
                        {
                            var promptData = history[promptId];
                            var status = promptData["status"];
                            // Completion is checked before the error state. The cast throws if
                            // "completed" is not a boolean, and the catch reports that as a poll
                            // error.
                            if (status != null && status["completed"] != null && (bool)status["completed"])
                            {
                                // RawData is set to just the object under promptId, not the outer
                                // object keyed by the id.
                                string rawData = promptData.ToString();
                                responseData.RawData = rawData;
                                responseData.ParseJSON(rawData);
                                return responseData;
                            }
                            if (status != null && (status["status_str"]?.ToString() ?? "") == "error")
                            {
                                responseData.isError = true;
                                responseData.ErrorInfo = "ComfyUI execution error";
                                return responseData;
                            }
                        }
                    }
                    // Thread.Sleep blocks the pool thread for the whole interval instead of
                    // yielding it.
                    System.Threading.Thread.Sleep(pollInterval);
                    elapsed += pollInterval;
                }

                // Reached only when the loop ends without seeing a completed or error status.
                responseData.isError = true;
                responseData.ErrorInfo = $"Polling timeout after {maxWaitSeconds}s";
            }
            catch (Exception ex)
            {
                responseData.isError = true;
                responseData.ErrorInfo = $"Poll history error: {ex.Message}";
                System.Diagnostics.Trace.WriteLine($"ComfyUI PollHistory error: {ex.Message}");
            }
            return responseData;
        }

        /// <summary>
        /// 下载输出图片，保存到指定路径
        /// RawData = savePath（保存路径本身）
        /// </summary>
        public void DownloadImage(string filename, string subfolder, string type, string savePath, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await DownloadImageAsync(filename, subfolder, type, savePath);
                SysUtils.RunOnMain(() => callback?.Invoke(result));
            });
        }

        internal async Task<ResponseData> DownloadImageAsync(string filename, string subfolder, string type, string savePath)
        {
            ResponseData responseData = new ResponseData();
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(60);

                // Each query value is escaped. A null subfolder becomes empty and a null type
                // defaults to "output", while a null filename makes the escape throw and ends in
                // the catch.
                string url = $"{baseUrl}/view?filename={Uri.EscapeDataString(filename)}&subfolder={Uri.EscapeDataString(subfolder ?? "")}&type={Uri.EscapeDataString(type ?? "output")}";
                var bytes = await client.GetByteArrayAsync(url);

                // The target directory is created first if it is missing, so a new output folder
                // needs no setup.
                string dir = Path.GetDirectoryName(savePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllBytes(savePath, bytes);
                // On success RawData carries the saved path instead of response content, and
                // nothing is parsed.
                responseData.RawData = savePath;
            }
            catch (Exception ex)
            {
                responseData.isError = true;
                responseData.ErrorInfo = $"Download image error: {ex.Message}";
                System.Diagnostics.Trace.WriteLine($"ComfyUI DownloadImage error: {ex.Message}");
            }
            return responseData;
        }
    }
}
