/*
 * Sends one user requirement to the agent service as a single POST and reads the answer back as a
 * server-sent event stream, one line at a time. ExecuteAsync builds the request body from the
 * requirement, the options (model alias, conversation id, history, image URLs) and the router's
 * tool definitions. It then dispatches each data event: text is appended to the running answer and
 * forwarded to callbacks; a tool_call is run locally and its result is posted back to the
 * tool_result endpoint before the next line is read; error and done events stop reading. Failures
 * before the stream starts are turned into user messages by ParsePrestreamError, and a 401 or 403
 * also clears the agent token saved in the config.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 把需求 POST 到服务端 <c>/agent/chat</c>,按 SSE 流式接收回答。
    ///
    /// 收到 <c>tool_call</c> 事件时,在本地通过 <see cref="ToolRouter"/> 执行对应工具,
    /// 再把结果 POST 到服务端 <c>/agent/tool_result</c>。
    /// 本地工具定义通过请求体的 tools 数组上报。
    ///
    /// 请求体携带 <c>mode</c>(fast / good / pro / ultra),由模型别名解析得出。
    /// </summary>
    public class AgentChatProvider : IAgentProvider
    {
        /// <summary>
        /// One static client is reused by every instance and for both endpoints; its 30-minute
        /// timeout applies to each SendAsync, both the chat request and every tool-result post.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30),
        };

        private readonly AgentProviderConfig providerConfig;
        private readonly ToolRouter           toolRouter;
        /// <summary>
        /// Byte cap handed to the sanitizer for tool output that is posted back: 48 * 1024 = 49152.
        /// </summary>
        private const int MAX_POST_RESULT_BYTES = 48 * 1024;

        /// <summary>
        /// Null arguments fall back to a default config and a new default router, so neither field
        /// is ever null afterwards.
        /// </summary>
        public AgentChatProvider(AgentProviderConfig providerConfig, ToolRouter toolRouter)
        {
            this.providerConfig = providerConfig ?? new AgentProviderConfig();
            this.toolRouter     = toolRouter ?? new ToolRouter();
        }

        // ============================================================
        // ExecuteAsync
        // ============================================================

        public async Task<AgentRunResult> ExecuteAsync(
            string                  requirement,
            AgentProviderExecutionOptions options,
            AgentRunnerCallbacks    callbacks,
            CancellationToken       cancellationToken)
        {
            // Collects every content chunk and fallback notice; it becomes FinalOutput only when
            // execution reaches the end of the method, not on the early configuration or
            // connection returns.
            var result = new AgentRunResult();
            var fullTextBuffer = new StringBuilder();

            // Trailing slashes are trimmed so that appending "/agent/chat" to a base that ends in
            // '/' does not produce a double slash.
            var baseUrl  = (providerConfig.BaseUrl ?? "").TrimEnd('/');
            var apiKey   = providerConfig.ApiKey ?? "";
            // Both checks return before any network call with StopReason "error" and a single
            // OnError message; RoundsUsed and FinalOutput keep their defaults on these paths.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("未配置 Agent 服务地址。");
                return result;
            }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("未登录或缺少授权,请重新登录后再试。");
                return result;
            }

            var chatUrl   = HttpUtils.ApplyHostOverride(baseUrl + "/agent/chat");
            var resultUrl = HttpUtils.ApplyHostOverride(baseUrl + "/agent/tool_result");

            // 模式解析
            var modelAlias = !string.IsNullOrWhiteSpace(options?.Model)
                ? options.Model
                : providerConfig.Model;
            // A model given in the options wins over the configured one; for example an alias
            // containing "Pro" gives mode "pro", and a missing alias gives "fast".
            string mode = ResolveModeFromModelAlias(modelAlias);
            // A caller-supplied conversation id is reused. Otherwise a new one is built from the
            // first 12 hex digits of a GUID, while turnId is always new and uses 16 hex digits.
            string convId = !string.IsNullOrWhiteSpace(options?.ConversationId)
                ? options.ConversationId
                : "conv_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string turnId = "turn_" + Guid.NewGuid().ToString("N").Substring(0, 16);

            // A null requirement or alias is sent as an empty string rather than JSON null.
            var body = new JObject
            {
                ["content"]         = requirement ?? "",
                ["source"]          = "windows",
                ["conversation_id"] = convId,
                ["turn_id"]         = turnId,
                ["mode"]            = mode,
                ["model_alias"]     = modelAlias ?? "",
            };

            // 历史(可选)
            if (options?.ConversationHistory != null && options.ConversationHistory.Count > 0)
            {
                // Entries that are null or have an empty role or content are skipped. "agent" is
                // mapped to "assistant", and any other role, such as "system", is dropped. The
                // history key is added only if at least one entry survives.
                var history = new JArray();
                foreach (var msg in options.ConversationHistory)
                {
                    if (msg == null || string.IsNullOrEmpty(msg.Role) || string.IsNullOrEmpty(msg.Content))
                        continue;
                    string role = msg.Role == "assistant" || msg.Role == "agent"
                        ? "assistant"
                        : msg.Role == "user" ? "user" : null;
                    if (role == null) continue;
                    history.Add(new JObject
                    {
                        ["role"]    = role,
                        ["content"] = msg.Content,
                    });
                }
                if (history.Count > 0)
                    body["history"] = history;
            }

            // 附带图片的远端 URL
            if (options?.ImageUrls != null && options.ImageUrls.Count > 0)
            {
                // Blank URLs are skipped, and the image_urls key is sent only when at least one
                // URL remains.
                var arr = new JArray();
                foreach (var p in options.ImageUrls)
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    arr.Add(p);
                }
                if (arr.Count > 0)
                    body["image_urls"] = arr;
            }

            // 注入本地工具清单
            var toolDefs = (toolRouter != null && toolRouter.HasTools())
                ? toolRouter.GetToolDefinitions()
                : null;
            // Definitions that are already JTokens are deep-cloned so the body never shares token
            // instances with the router; other objects go through JToken.FromObject. A definition
            // that fails to convert is skipped without aborting the request.
            if (toolDefs != null && toolDefs.Count > 0)
            {
                var toolsArr = new JArray();
                foreach (var t in toolDefs)
                {
                    try { toolsArr.Add(t is JToken jt ? jt.DeepClone() : JToken.FromObject(t)); }
                    catch { /* ignore */ }
                }
                if (toolsArr.Count > 0)
                    body["tools"] = toolsArr;
            }

            // Only round 1 is ever reported, because tool calls are served inside the same stream
            // rather than starting a new round.
            callbacks?.OnRoundStart?.Invoke(1);

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, chatUrl))
                {
                    req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    // The credential travels in the custom AppToken header, and the same header is
                    // used for the tool_result posts.
                    req.Headers.Add("AppToken", apiKey);
                    HttpResponseMessage resp;
                    try
                    {
                        // ResponseHeadersRead makes SendAsync return as soon as the headers
                        // arrive, so the body can be consumed incrementally instead of being
                        // buffered until the whole answer is complete.
                        resp = await httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // Only connection-level HttpRequestException ends the run here. An
                        // HttpClient timeout throws TaskCanceledException instead, which reaches
                        // the outer OperationCanceledException handler and is reported as
                        // "cancelled".
                        result.StopReason = "error";
                        callbacks?.OnError?.Invoke("网络请求失败: " + httpEx.Message);
                        return result;
                    }

                    using (resp)
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            // A 401 or 403 clears the saved agent token first; the error body is
                            // then read in full to build a single message.
                            int code = (int)resp.StatusCode;
                            if (code == 401 || code == 403)
                                ClearCachedAgentToken();
                            string errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            result.StopReason = "error";
                            callbacks?.OnError?.Invoke(ParsePrestreamError(errBody, resp.StatusCode));
                            return result;
                        }

                        using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string line;
                            // Each line is handled on its own, so every event payload must fit on
                            // one "data:" line; "event:", "id:" and comment lines are ignored.
                            while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (string.IsNullOrWhiteSpace(line)) continue;
                                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

                                // Removes the five-character "data:" prefix and any leading
                                // whitespace, so "data: {...}" yields "{...}"; the literal
                                // "[DONE]" also ends reading.
                                var json = line.Substring(5).TrimStart();
                                if (json == "[DONE]") break;

                                JObject evt;
                                // A line that is not valid JSON is skipped instead of failing the
                                // run.
                                try { evt = JObject.Parse(json); }
                                catch { continue; }

                                // This flag is needed because a break inside the switch leaves
                                // only the switch, not the read loop.
                                bool streamEnded = false;
                                var evtType = evt["type"]?.ToString();
                                switch (evtType)
                                {
                                    case "content":
                                    {
                                        var text = evt["content"]?.ToString() ?? "";
                                        if (text.Length > 0)
                                        {
                                            fullTextBuffer.Append(text);
                                            callbacks?.OnTextChunk?.Invoke(text);
                                        }
                                        break;
                                    }

                                    // The tool runs and its result is posted before the next line
                                    // is read, so reading the stream waits on local execution. A
                                    // cancellation thrown in there escapes the loop.
                                    case "tool_call":
                                    {
                                        // 服务端请求本地执行某个工具
                                        await HandleToolCallAsync(
                                            evt, apiKey, resultUrl, callbacks, cancellationToken)
                                            .ConfigureAwait(false);
                                        break;
                                    }

                                    // Tool-result events from the server are ignored, because the
                                    // local result was already reported through OnToolResult.
                                    // Unknown event types also fall through without effect.
                                    case "tool_result":
                                    {
                                        break;
                                    }

                                    case "mode_fallback":
                                    {
                                        // Ultra 不可用时服务端自动切换到 Pro:在回答开头插入一条提示。
                                        bool isEn = LanguageManager.CurrentLanguage == "en-US";
                                        var fbMsg = isEn
                                            ? "Ultra is temporarily unavailable. This request has automatically switched to Pro.\n\n"
                                            : "Ultra 暂时不可用，本次已自动切换至 Pro。\n\n";
                                        // The notice is added to the answer buffer as well as sent
                                        // as a chunk, so it also appears in FinalOutput.
                                        fullTextBuffer.Append(fbMsg);
                                        callbacks?.OnTextChunk?.Invoke(fbMsg);
                                        break;
                                    }

                                    case "error":
                                    {
                                        // A server error event marks the run as failed and stops
                                        // reading; text received before it is still kept in
                                        // FinalOutput.
                                        result.StopReason = "error";
                                        callbacks?.OnError?.Invoke(FormatStreamError(evt, LanguageManager.CurrentLanguage == "en-US"));
                                        streamEnded = true;
                                        break;
                                    }

                                    case "done":
                                    {
                                        streamEnded = true;
                                        break;
                                    }
                                }
                                if (streamEnded) break;
                            }
                        }
                    }
                }

                // The run counts as completed unless an error event arrived. This includes a
                // stream that closes without a done event or "[DONE]".
                if (result.StopReason != "error")
                    result.StopReason = "completed";
            }
            catch (OperationCanceledException)
            {
                // Any text received before cancellation is still returned, because the assignments
                // after the catch blocks run on this path too.
                result.StopReason = "cancelled";
            }
            catch (Exception ex)
            {
                // Every other exception, including failures while posting tool results or parsing,
                // becomes a generic error message, and the full exception is written to the debug
                // output.
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("Agent 执行异常: " + ex.Message);
                Debug.WriteLine("[AgentChatProvider] Exception: " + ex);
            }

            result.RoundsUsed = 1;
            result.FinalOutput = fullTextBuffer.ToString();
            return result;
        }

        // ============================================================
        // 工具调用处理:tool_call → 本地执行 → POST tool_result
        // ============================================================

        private async Task HandleToolCallAsync(
            JObject evt, string appToken, string toolResultUrl,
            AgentRunnerCallbacks callbacks, CancellationToken ct)
        {
            // A missing name becomes an empty string and missing args become "{}"; otherwise args
            // are serialized as compact JSON.
            string name = evt["name"]?.ToString() ?? "";
            string scid = evt["server_call_id"]?.ToString();
            // 工具参数,序列化为紧凑 JSON
            string argsJson = evt["args"]?.ToString(Formatting.None) ?? "{}";

            // Both callbacks fire before the server_call_id check, so a call without an id is
            // still shown to the user but is never executed.
            callbacks?.OnToolCallPreparing?.Invoke(name);
            callbacks?.OnToolCall?.Invoke(new ToolCallInfo { Name = name, Arguments = argsJson });

            if (string.IsNullOrEmpty(scid))
            {
                // 无 server_call_id 无法回写,只显示
                return;
            }

            string result;
            try
            {
                // A failing tool becomes a text result so that the server still gets an answer;
                // only cancellation is rethrown, and it ends the whole run.
                result = await toolRouter.InvokeAsync(name, argsJson, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentChatProvider] Tool error: " + ex);
                result = "工具执行出错: " + ex.Message;
            }

            // The callback receives the full result, while the copy posted to the server goes
            // through the 48 KiB sanitizer.
            callbacks?.OnToolResult?.Invoke(name, result);

            // 回 POST /agent/tool_result
            await PostToolResultAsync(toolResultUrl, appToken, scid, TrimForPost(result), ct)
                .ConfigureAwait(false);
        }

        private async Task PostToolResultAsync(
            string url, string appToken, string serverCallId, string toolResult, CancellationToken ct)
        {
            // ToResultToken sends JSON-looking output as structured JSON rather than as an escaped
            // string.
            var payload = new JObject
            {
                ["server_call_id"] = serverCallId,
                ["result"]         = ToResultToken(toolResult),
            };
            string json = payload.ToString(Formatting.None);

            // 简单重试:三次,间隔递增(500ms 起)
            for (int attempt = 0; attempt < 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        req.Headers.Add("AppToken", appToken);
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        using (var resp = await httpClient.SendAsync(req, ct).ConfigureAwait(false))
                        {
                            // This check comes first, so any 2xx response ends the loop
                            // immediately.
                            if (resp.IsSuccessStatusCode) return;
                            int code = (int)resp.StatusCode;
                            // 403/410/413:不可恢复,吞掉
                            if (code == 403 || code == 410 || code == 413) return;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[AgentChatProvider] tool_result POST failed (attempt {attempt + 1}): {ex.Message}");
                }

                try { await Task.Delay(500 * (attempt + 1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
            }
            Trace.WriteLine($"[AgentChatProvider] tool_result POST gave up after retries (scid={serverCallId})");
        }

        /// <summary>
        /// Delegates to the sanitizer with the 48 KiB cap defined above.
        /// </summary>
        private static string TrimForPost(string result)
        {
            return AgentToolResultSanitizer.SanitizeForProvider(result, MAX_POST_RESULT_BYTES);
        }

        /// <summary>
        /// The config is written only when a token is actually present. Any exception from reading
        /// or saving it is swallowed, so the error message for the failed request is still
        /// reported.
        /// </summary>
        private static void ClearCachedAgentToken()
        {
            try
            {
                var userBaseInfo = AIDesktopTools.Utils.Config.get()?.UserBaseInfo;
                if (userBaseInfo != null && !string.IsNullOrEmpty(userBaseInfo.AgentToken))
                {
                    userBaseInfo.AgentToken = "";
                    AIDesktopTools.Utils.Config.save();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null or empty string gives an empty JSON string. Text that parses is sent as that
        /// JSON, so "{\"ok\":true}" becomes an object and "42" becomes a number. Anything else,
        /// such as plain words, is sent as a string.
        /// </summary>
        private static JToken ToResultToken(string s)
        {
            if (string.IsNullOrEmpty(s)) return JValue.CreateString("");
            // 尝试按 JSON 解析,否则按字符串
            try { return JToken.Parse(s); }
            catch { return JValue.CreateString(s); }
        }

        /// <summary>
        /// 根据模型别名解析 mode 字符串。
        ///
        /// 按关键词匹配(不区分大小写),优先级 ultra &gt; pro &gt; good;
        /// 空值或未命中任何关键词时为 "fast"。
        /// </summary>
        internal static string ResolveModeFromModelAlias(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return "fast";
            // Matching is by substring, so the order decides overlaps: "ultra-pro" gives "ultra",
            // and any alias merely containing "pro" gives "pro".
            if (model.IndexOf("ultra", StringComparison.OrdinalIgnoreCase) >= 0) return "ultra";
            if (model.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0) return "pro";
            if (model.IndexOf("good", StringComparison.OrdinalIgnoreCase) >= 0) return "good";
            return "fast";
        }

        /// <summary>
        /// 解析 SSE 前网关/Web 错误体，兼容 { error: "code" } 与
        /// { error: { code, message } } 两种形态。
        /// </summary>
        internal static string ParsePrestreamError(string body, HttpStatusCode statusCode)
        {
            int status = (int)statusCode;
            string serverMessage = null;
            try
            {
                // An empty or non-JSON body, such as an HTML page, throws here and falls to the
                // status-code checks below, with serverMessage still null.
                var err = JObject.Parse(body ?? "");
                var errorNode = err["error"];
                if (errorNode is JObject errObj)
                {
                    serverMessage = errObj["message"]?.ToString()
                                 ?? errObj["detail"]?.ToString();
                }
                // If there is no message or detail, the error node's own text is used, which for
                // an object is its JSON; "msg" at the root is the last resort.
                serverMessage = serverMessage ?? errorNode?.ToString() ?? err["msg"]?.ToString();

                string code = errorNode is JObject codeObj
                    ? codeObj["code"]?.ToString()
                    : errorNode?.ToString();

                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                if (string.Equals(code, "ultra_locked", StringComparison.OrdinalIgnoreCase))
                {
                    // required_score is read from the root of the body, not from inside the error
                    // object, and defaults to 100; for example
                    // {"error":"ultra_locked","required_score":200} gives "Ultra requires at least
                    // 200 credits." in English.
                    int requiredScore = err["required_score"]?.Value<int?>() ?? 100;
                    return isEn
                        ? $"Ultra requires at least {requiredScore} credits."
                        : $"Ultra 模式需要至少 {requiredScore} 积分才可使用。";
                }
                if (string.Equals(code, "ultra_unavailable", StringComparison.OrdinalIgnoreCase))
                {
                    return isEn
                        ? "Ultra is temporarily unavailable. Please try again later or switch to Pro."
                        : "Ultra 暂时不可用，请稍后重试或切换到 Pro。";
                }
                // A 402 or any code containing "insufficient" maps to the out-of-credits message,
                // which is in Chinese only.
                if (status == 402 || (code != null && code.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return "积分不足,请充值或切换到快速模式后再试。";
                }
            }
            catch { /* 解析失败由状态码分支兜底 */ }

            // Status-based messages take priority over the server's text, so the text for 401,
            // 403, 402 and 429 is never shown. 402 is checked again because an unparsable body
            // skips the earlier branch.
            if (status == 401 || status == 403)
                return "登录已过期或无权限,请重新登录后再试。";
            if (status == 402)
                return "积分不足,请充值或切换到快速模式后再试。";
            if (status == 429)
                return "请求过于频繁,请稍后再试。";
            // Other statuses include the server text when one was found, for example "Agent 服务错误
            // (500): boom".
            if (!string.IsNullOrEmpty(serverMessage))
                return "Agent 服务错误 (" + status + "): " + serverMessage;
            return "Agent 服务错误 (" + status + ")。请稍后再试。";
        }
        internal static string FormatStreamError(JObject evt, bool isEnglish)
        {
            // The six tool-argument codes must match exactly, with case counting, and all share
            // one retry message.
            var code = evt?["code"]?.ToString() ?? "";
            if (code == "TOOL_ARGS_INCOMPLETE" ||
                code == "TOOL_STREAM_INCOMPLETE" ||
                code == "TOOL_ARGS_INVALID" ||
                code == "TOOL_ARGS_MISSING_REQUIRED" ||
                code == "TOOL_CALL_INVALID" ||
                code == "TOOL_CALL_MISSING")
            {
                return isEnglish
                    ? "Tool arguments were incomplete. Please try again."
                    : "工具参数生成不完整，请重试。";
            }

            // Otherwise the event's message is used, then its error field, and finally a generic
            // localized text.
            var message = evt?["message"]?.ToString()
                       ?? evt?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(message))
                return message;
            return isEnglish
                ? "Agent error. Please try again."
                : "Agent 出错，请重试。";
        }
    }
}
