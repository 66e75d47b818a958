using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// HTTP calls against one base address. Each answer reaches the callback as a ResponseData,
    /// on the caller's synchronization context when it has one; a failure sets isError.
    /// </summary>
    public class HttpUtils
    {
        public delegate void ResponseEvent(ResponseData responseData);

        /// <summary>
        /// The shared client never times out by itself; each call gets its timeout from a linked
        /// token source, so instances can set different timeouts.
        /// </summary>
        private static readonly HttpClient sharedClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The hosts of the program's own services: a call to them that names no token carries the
        /// signed-in user's, and their INVALID_TOKEN or TOKEN_EXPIRED answer ends the sign-in.
        /// </summary>
        private static readonly HashSet<string> OwnHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "toolhost.example", "obnorex.example", "obnorex.ai", "service.example", "imaging.example",
            "render-service.example", "api.example", "ai-service.example"
        };

        private readonly string apiBase;
        /// <summary>
        /// 100 seconds unless SetTimeout changes it; this applies to calls and to whole streams.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(100);
        private CancellationTokenSource cancelSource = new CancellationTokenSource();

        public HttpUtils(string apiBase)
        {
            this.apiBase = apiBase ?? "";
        }

        public static bool isHttpUrl(string url)
        {
            return !string.IsNullOrEmpty(url) &&
                   (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces the scheme and host of an absolute address with Config's ServerHostOverride, when set.
        /// </summary>
        public static string ApplyHostOverride(string url)
        {
            string host = Config.get().ServerHostOverride;
            // With no override, or an address that is not absolute, the address is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(host) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return url;
            }
            return host.TrimEnd('/') + uri.PathAndQuery;
        }

        public void SetTimeout(int seconds)
        {
            timeout = TimeSpan.FromSeconds(seconds);
        }

        public void CancelRequest()
        {
            // Every call started under the old source is cancelled, streams included; the new
            // source keeps later calls from starting cancelled.
            cancelSource.Cancel();
            cancelSource = new CancellationTokenSource();
        }

        /// <summary>
        /// One of the program's own hosts, or the ServerHostOverride's host that stands in for them.
        /// </summary>
        private bool IsOwnHost(string path)
        {
            // A relative path is judged by apiBase. The override matches by Authority, that is
            // host and port.
            return Uri.TryCreate(isHttpUrl(path) ? path : apiBase, UriKind.Absolute, out Uri uri)
                && (OwnHosts.Contains(uri.Host) || Uri.TryCreate(Config.get().ServerHostOverride, UriKind.Absolute, out Uri own) && own.Authority == uri.Authority);
        }

        /// <summary>
        /// The signed-in user's token for a call to the program's own hosts that names none; else null.
        /// </summary>
        private string TokenFor(string path, bool named)
        {
            // A caller that names a token, even an empty one, never gets the user's token.
            return !named && IsOwnHost(path) ? Config.get().UserBaseInfo?.Token : null;
        }

        private string BuildUrl(string path, Dictionary<string, string> query = null)
        {
            string url = isHttpUrl(path) ? path : apiBase.TrimEnd('/') + (string.IsNullOrEmpty(path) || path.StartsWith("/") ? path : "/" + path);
            if (query != null && query.Count > 0)
            {
                string q = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
                // Query parameters are joined with "&" when the address already has a "?".
                url += (url.Contains("?") ? "&" : "?") + q;
            }
            // The override is applied last, so the query survives it.
            return ApplyHostOverride(url);
        }

        private void Send(Func<HttpRequestMessage> makeRequest, ResponseEvent responseEvent, Dictionary<string, string> headers, Action cleanup = null, string savePath = null, bool ownHost = false, TimeSpan? callTimeout = null)
        {
            // The context and token are taken on the calling thread; inside Task.Run there would
            // be no context.
            SynchronizationContext context = SynchronizationContext.Current;
            // The token is taken now, so a CancelRequest made while this call runs still cancels
            // it.
            CancellationToken token = cancelSource.Token;
            Task.Run(async () =>
            {
                ResponseData data = new ResponseData();
                try
                {
                    using (HttpRequestMessage request = makeRequest())
                    using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // One timeout covers the send and the reading of the body or file.
                        cts.CancelAfter(callTimeout ?? timeout);
                        if (headers != null)
                        {
                            foreach (var header in headers)
                            {
                                // Headers the request can't carry, such as content headers, are
                                // dropped without an error.
                                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }
                        using (HttpResponseMessage response = await sharedClient.SendAsync(request, cts.Token))
                        {
                            data.HttpStatusCode = (int)response.StatusCode;
                            // Only a successful answer is written to disk; an error body is read
                            // and parsed like any other answer.
                            if (savePath != null && response.IsSuccessStatusCode)
                            {
                                string dir = Path.GetDirectoryName(Path.GetFullPath(savePath));
                                Directory.CreateDirectory(dir);
                                using (FileStream file = File.Create(savePath))
                                {
                                    await response.Content.CopyToAsync(file, cts.Token);
                                }
                                data.RawData = savePath;
                            }
                            else
                            {
                                data.RawDataBin = await response.Content.ReadAsByteArrayAsync(cts.Token);
                                data.RawData = System.Text.Encoding.UTF8.GetString(data.RawDataBin);
                                data.ParseJSON(data.RawData);
                            }
                            string answer = data.GetString("msg").ToUpperInvariant();
                            // Sign-in expiry is broadcast only for the program's own hosts, on
                            // code 0 with one of those two answers, and only while a user token
                            // exists, so guest calls end no sign-in.
                            if (ownHost && data.GetInt("code") == 0 && (answer == "INVALID_TOKEN" || answer == "TOKEN_EXPIRED") && !string.IsNullOrEmpty(Config.get().UserBaseInfo?.Token))
                            {
                                MsgBroadcaster.Broadcast(new MsgBroadcastData { Action = MsgBroadcastAction.AuthExpiredEvent });
                            }
                            // isError reflects the HTTP status and exceptions only; an answer with
                            // code 0 and status 200 is not marked here.
                            if (!response.IsSuccessStatusCode)
                            {
                                data.isError = true;
                                data.ErrorInfo = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    data.isError = true;
                    // A timeout and a CancelRequest give the same fixed message.
                    data.ErrorInfo = ex is OperationCanceledException ? "请求超时或已取消" : ex.Message;
                }
                finally
                {
                    // Cleanup runs before the callback on success, on failure and on cancellation
                    // alike.
                    cleanup?.Invoke();
                }
                if (responseEvent == null)
                {
                    return;
                }
                if (context != null)
                {
                    // Posted so the callback runs on the caller's context; without one it runs on
                    // the pool thread.
                    context.Post(_ => responseEvent(data), null);
                }
                else
                {
                    responseEvent(data);
                }
            });
        }

        public void Get(string path, ResponseEvent responseEvent)
        {
            Get(path, null, responseEvent);
        }

        public void Get(string path, Dictionary<string, string> query, ResponseEvent responseEvent, Dictionary<string, string> headers = null)
        {
            string url = BuildUrl(path, query);
            Send(() => new HttpRequestMessage(HttpMethod.Get, url), responseEvent, headers, null, null, IsOwnHost(path));
        }

        /// <summary>
        /// Posts the fields url-encoded.
        /// </summary>
        public void Post(string path, Dictionary<string, string> form, ResponseEvent responseEvent, Dictionary<string, string> headers = null)
        {
            string url = BuildUrl(path);
            form = form ?? new Dictionary<string, string>();
            // A "token" key that the caller supplied, even an empty one, keeps the user's token
            // out.
            string token = TokenFor(path, form.ContainsKey("token"));
            if (!string.IsNullOrEmpty(token))
            {
                // The form is copied, so the caller's dictionary is left unchanged.
                form = new Dictionary<string, string>(form) { ["token"] = token };
            }
            Send(() => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(form)
            }, responseEvent, headers, null, null, IsOwnHost(path));
        }

        public void PostJson(string path, JObject body, ResponseEvent responseEvent)
        {
            string url = BuildUrl(path);
            Send(() => new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json") }, responseEvent, null, null, null, IsOwnHost(path));
        }

        public void PostForm(string path, JObject form, ResponseEvent responseEvent, Dictionary<string, string> headers = null)
        {
            PostForm(path, ComUtils.JObjectToDictionary(form), responseEvent, headers);
        }

        /// <summary>
        /// Posts multipart form data. "_FILE_" maps field names to file paths; "_IMAGE_POLICIES_"
        /// says how image fields are prepared before upload; "_TIMEOUT_" is this call's timeout in
        /// milliseconds.
        /// </summary>
        public void PostForm(string path, Dictionary<string, object> form, ResponseEvent responseEvent, Dictionary<string, string> headers = null)
        {
            PreparedImageUploadForm prepared;
            try
            {
                prepared = RequestImagePreprocessor.PrepareForm(form ?? new Dictionary<string, object>());
            }
            catch (Exception ex)
            {
                responseEvent?.Invoke(new ResponseData { isError = true, ErrorInfo = ex.Message });
                return;
            }
            string url = BuildUrl(path);
            TimeSpan? callTimeout = null;
            // _TIMEOUT_ is removed so it is not sent as a field; it is read with the invariant
            // culture.
            if (prepared.FormData.TryGetValue("_TIMEOUT_", out object milliseconds))
            {
                prepared.FormData.Remove("_TIMEOUT_");
                callTimeout = TimeSpan.FromMilliseconds(Convert.ToDouble(milliseconds, System.Globalization.CultureInfo.InvariantCulture));
            }
            string token = TokenFor(path, prepared.FormData.ContainsKey("token"));
            if (!string.IsNullOrEmpty(token))
            {
                prepared.FormData["token"] = token;
            }
            // The prepared images are disposed through cleanup once the call ends, not when this
            // method returns.
            Send(() =>
            {
                MultipartFormDataContent content = new MultipartFormDataContent();
                foreach (var field in prepared.FormData)
                {
                    // _FILE_ expands into file parts; other fields with null values are left out.
                    if (field.Key == "_FILE_" && field.Value is Dictionary<string, object> files)
                    {
                        foreach (var file in files)
                        {
                            AddFile(content, file.Key, file.Value?.ToString());
                        }
                    }
                    else if (field.Value != null)
                    {
                        content.Add(new StringContent(field.Value.ToString()), field.Key);
                    }
                }
                return new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            }, responseEvent, headers, prepared.Dispose, null, IsOwnHost(path), callTimeout);
        }

        private static void AddFile(MultipartFormDataContent content, string field, string filePath)
        {
            // A file path that is empty or missing adds no part, and the request is sent without
            // it.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }
            ByteArrayContent fileContent = new ByteArrayContent(File.ReadAllBytes(filePath));
            // The MIME type comes from the file's extension.
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(HeyRed.Mime.MimeTypesMap.GetMimeType(filePath));
            content.Add(fileContent, field, Path.GetFileName(filePath));
        }

        public void UploadFile(string path, string fieldName, string filePath, ResponseEvent responseEvent, string token = null, ImageUploadPolicy policy = null)
        {
            UploadFiles(path, fieldName, new List<string> { filePath }, policy, responseEvent, token);
        }

        public void UploadFile(string path, string fieldName, string filePath, ImageUploadPolicy policy, ResponseEvent responseEvent, string token = null)
        {
            UploadFiles(path, fieldName, new List<string> { filePath }, policy, responseEvent, token);
        }

        /// <summary>
        /// Uploads files under one field name; with a policy each image is prepared first. A null token
        /// is the signed-in user's, an empty one none (a guest call).
        /// </summary>
        public void UploadFiles(string path, string fieldName, List<string> filePaths, ImageUploadPolicy policy, ResponseEvent responseEvent, string token = null)
        {
            List<PreparedUploadImage> prepared = new List<PreparedUploadImage>();
            try
            {
                foreach (string filePath in filePaths)
                {
                    // Without a policy each path is sent as it is.
                    prepared.Add(policy != null
                        ? RequestImagePreprocessor.Prepare(filePath, policy)
                        : new PreparedUploadImage(filePath, 0, 0, false));
                }
            }
            catch (Exception ex)
            {
                // Images already prepared are disposed before the error is reported.
                prepared.ForEach(p => p.Dispose());
                responseEvent?.Invoke(new ResponseData { isError = true, ErrorInfo = ex.Message });
                return;
            }
            string url = BuildUrl(path);
            // A null token becomes the user's token (only for the program's own hosts); an empty
            // one stays empty, so no token is sent.
            token = token ?? TokenFor(path, false);
            Send(() =>
            {
                MultipartFormDataContent content = new MultipartFormDataContent();
                foreach (PreparedUploadImage image in prepared)
                {
                    AddFile(content, fieldName, image.FilePath);
                }
                if (!string.IsNullOrEmpty(token))
                {
                    content.Add(new StringContent(token), "token");
                }
                return new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            }, responseEvent, null, () => prepared.ForEach(p => p.Dispose()), null, IsOwnHost(path));
        }

        /// <summary>
        /// Saves the body at savePath; RawData then holds that path.
        /// </summary>
        public void DownloadFile(string url, string savePath, ResponseEvent responseEvent)
        {
            string fullUrl = BuildUrl(url);
            // Downloads add no token and never broadcast sign-in expiry.
            Send(() => new HttpRequestMessage(HttpMethod.Get, fullUrl), responseEvent, null, null, savePath);
        }

        /// <summary>
        /// Posts a JSON body and broadcasts each line of the streamed answer as an HttpStreamEvent;
        /// cancelCheck is asked before each line and ends the stream when it answers true.
        /// </summary>
        public void PostJSONChatStream(string path, string body, Server.AIAssitAPI.ChatCancelEventHandler cancelCheck, HttpStreamTagData tag)
        {
            string url = BuildUrl(path);
            Stream(() => new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") }, tag, cancelCheck);
        }

        /// <summary>
        /// Reads a streamed answer line by line; the tag's EndFlag line ends it.
        /// </summary>
        public void GetStream(string url, HttpStreamTagData tag, Server.AIAssitAPI.ChatCancelEventHandler cancelCheck)
        {
            string fullUrl = BuildUrl(url);
            Stream(() => new HttpRequestMessage(HttpMethod.Get, fullUrl), tag, cancelCheck);
        }

        private void Stream(Func<HttpRequestMessage> makeRequest, HttpStreamTagData tag, Server.AIAssitAPI.ChatCancelEventHandler cancelCheck)
        {
            tag = tag ?? new HttpStreamTagData();
            CancellationToken token = cancelSource.Token;
            Task.Run(async () =>
            {
                try
                {
                    using (HttpRequestMessage request = makeRequest())
                    using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // The timeout covers the whole stream, not only its headers, so a stream
                        // has to end within it.
                        cts.CancelAfter(timeout);
                        // Headers-only completion lets lines be read as they arrive.
                        using (HttpResponseMessage response = await sharedClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                        using (StreamReader reader = new StreamReader(await response.Content.ReadAsStreamAsync(cts.Token)))
                        {
                            // A failing status throws here and is broadcast as Error.
                            response.EnsureSuccessStatusCode();
                            string line;
                            // The loop stops at the end of the body, at an EndFlag line (an empty
                            // EndFlag never matches), or when cancelCheck answers true; each of
                            // these then broadcasts Finished.
                            while ((line = await reader.ReadLineAsync(cts.Token)) != null && !(tag.EndFlag.Length > 0 && line == tag.EndFlag) && !(cancelCheck?.Invoke(this) ?? false))
                            {
                                // Blank lines are not broadcast.
                                if (line.Length > 0)
                                {
                                    BroadcastStream(HttpStreamStatus.Success, line, tag);
                                }
                            }
                        }
                    }
                    BroadcastStream(HttpStreamStatus.Finished, "", tag);
                }
                catch (Exception ex)
                {
                    // After an Error there is no Finished broadcast.
                    BroadcastStream(HttpStreamStatus.Error, ex is OperationCanceledException ? "请求超时或已取消" : ex.Message, tag);
                }
            });
        }

        private static void BroadcastStream(int status, string text, HttpStreamTagData tag)
        {
            MsgBroadcaster.Broadcast(new MsgBroadcastData
            {
                Action = MsgBroadcastAction.HttpStreamEvent,
                ObjectData = new HttpStreamData { Status = status, StringData = text, Tag = tag }
            });
        }
    }
}
