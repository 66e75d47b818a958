/*
 * Loads the agent's prompt configuration, a JSON object of named text sections plus a tool_costs
 * table, and keeps it in static state behind one lock. FetchAsync tries the backend first, waits
 * up to ten seconds, and on success stores the object and writes it to a local file; if nothing is
 * cached afterwards it loads that file, and failing that installs a built-in default set.
 * GetSection, GetToolCosts and IsAvailable only read the cached object, so they return null or
 * empty until a fetch or fallback has run. Invalidate clears everything so the next FetchAsync
 * starts over.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    public static class AgentPromptProvider
    {
        /// <summary>
        /// _cached is whatever configuration is in use; _fetched marks it as coming from the
        /// backend or the local file, not from the built-in default.
        /// </summary>
        private static JObject _cached;
        private static bool _fetched;
        /// <summary>
        /// Set only when the built-in default is in use; until it passes, FetchAsync skips the
        /// network.
        /// </summary>
        private static DateTime _retryAfterUtc = DateTime.MinValue;
        /// <summary>网络失败时的短退避：避免每次打开面板都再打 10 秒</summary>
        private static readonly TimeSpan FallbackRetryBackoff = TimeSpan.FromMinutes(3);
        private static readonly object _lock = new object();

        /// <summary>
        /// 从 AI 后端拉取提示词配置。
        /// </summary>
        public static async Task FetchAsync(CancellationToken ct = default(CancellationToken))
        {
            lock (_lock)
            {
                // A backend or local-file result stays until Invalidate; the file loader also sets
                // _fetched, so after loading it no further network attempt is made.
                if (_fetched && _cached != null)
                    return;

                // With only the built-in default cached, the network is retried only after the
                // backoff expires.
                if (_cached != null && DateTime.UtcNow < _retryAfterUtc)
                    return;
            }

            try
            {
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                HttpUtils http = new HttpUtils("https://service.example/api/agentcloud");
                Dictionary<string, string> param = new Dictionary<string, string>
                {
                    { "client", "windows" }
                };

                // The callback settles the TaskCompletionSource in every branch so the wait below
                // can end before the timeout.
                http.Post("/get_prompt", param, (resp) =>
                {
                    if (resp.isError)
                    {
                        Trace.WriteLine("[AgentPromptProvider] fetch failed: " + resp.ErrorInfo);
                        tcs.TrySetResult(false);
                        return;
                    }

                    int status = resp.GetInt("status");
                    // A status of 0 is treated as a server-side error, with the reason read from
                    // msg.
                    if (status == 0)
                    {
                        Trace.WriteLine("[AgentPromptProvider] business error: " +
                            resp.GetString("msg"));
                        tcs.TrySetResult(false);
                        return;
                    }

                    try
                    {
                        JObject data = resp.GetJObject("msg");
                        if (data != null)
                        {
                            // Swapped under the lock because other threads read _cached through
                            // GetSection and GetToolCosts.
                            lock (_lock)
                            {
                                _cached = data;
                                _fetched = true;
                            }
                            SavePromptCache(_cached);
                            Trace.WriteLine("[AgentPromptProvider] prompt loaded, version=" +
                                GetSection("version"));
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[AgentPromptProvider] parse error: " + ex.Message);
                    }
                    // Reports success whenever any configuration is cached, including one set
                    // before this call.
                    tcs.TrySetResult(_cached != null);
                }, null);

                Task delayTask = Task.Delay(10000, ct);
                // If the delay finishes first, by timeout or by cancellation of ct, the method
                // moves on without cancelling the request; a late response can still fill the
                // cache afterwards.
                Task completed = await Task.WhenAny(tcs.Task, delayTask);
                if (completed != tcs.Task)
                {
                    Trace.WriteLine("[AgentPromptProvider] fetch timeout, using fallback");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentPromptProvider] fetch threw: " + ex.Message);
            }

            bool needFallback;
            lock (_lock)
            {
                // Anything cached ends the call here. A built-in default the network could not
                // replace gets a fresh backoff window, and the local file is not tried again on
                // such calls.
                if (_cached != null)
                {
                    if (!_fetched)
                        _retryAfterUtc = DateTime.UtcNow.Add(FallbackRetryBackoff);
                    return;
                }

                needFallback = true;
            }

            if (needFallback)
            {
                // The local file is tried only when nothing is cached; the built-in text is the
                // last resort.
                if (TryLoadPromptCache())
                    return;
                UseBuiltInFallback();
            }
        }

        /// <summary>
        /// 获取提示词段落内容（如 "role_intro"）；非字符串字段以 JSON 文本返回。
        /// </summary>
        public static string GetSection(string key)
        {
            lock (_lock)
            {
                if (_cached == null)
                    return null;

                JToken token = _cached[key];
                if (token == null)
                    return null;

                // JSON string values come back without quotes.
                return token.ToString();
            }
        }

        /// <summary>
        /// 获取工具积分配置
        /// </summary>
        public static Dictionary<string, string> GetToolCosts()
        {
            Dictionary<string, string> costs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            lock (_lock)
            {
                if (_cached == null)
                    return costs;

                JObject toolCosts = _cached["tool_costs"] as JObject;
                if (toolCosts == null)
                    return costs;

                foreach (JProperty prop in toolCosts.Properties())
                    costs[prop.Name] = prop.Value?.ToString() ?? "0";
            }

            return costs;
        }

        /// <summary>
        /// 是否已成功获取提示词
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                lock (_lock)
                    return _cached != null;
            }
        }

        /// <summary>
        /// 重置缓存，强制下次重新获取
        /// </summary>
        public static void Invalidate()
        {
            lock (_lock)
            {
                _cached = null;
                _fetched = false;
                _retryAfterUtc = DateTime.MinValue;
            }
        }

        #region 本地缓存与兜底

        private static string GetCachePath()
        {
            // A fixed file under the per-user local application data folder.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoRex");
            return Path.Combine(dir, "agent_prompt_cache.json");
        }

        /// <summary>
        /// 保存提示词配置到本地（下次拉取成功时会覆盖）
        /// </summary>
        private static void SavePromptCache(JObject prompt)
        {
            if (prompt == null)
                return;
            try
            {
                string path = GetCachePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Overwrites any earlier copy; failures are only traced, so a disk problem never
                // undoes a successful fetch.
                File.WriteAllText(path, prompt.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentPromptProvider] cache save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 从本地缓存加载提示词配置
        /// </summary>
        private static bool TryLoadPromptCache()
        {
            try
            {
                string path = GetCachePath();
                if (!File.Exists(path))
                    return false;

                string json = File.ReadAllText(path, Encoding.UTF8);
                // Any read or parse error falls to the catch and returns false, so the built-in
                // default is used instead.
                JObject cached = JObject.Parse(json);
                lock (_lock)
                {
                    _cached = cached;
                    _fetched = true;
                }
                Trace.WriteLine("[AgentPromptProvider] loaded local prompt cache");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentPromptProvider] cache load failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 使用内置兜底提示词（网络与缓存都不可用时）
        /// </summary>
        private static void UseBuiltInFallback()
        {
            lock (_lock)
            {
                // Has no tool_costs entry, so GetToolCosts returns an empty table while this set
                // is in use.
                _cached = new JObject
                {
                    ["version"] = "builtin-fallback",
                    ["role_intro"] = "你是 ObnoRex 的设计工作流 Agent。根据用户目标选择最少、最合适的工具，并把生成结果路径清晰返回。",
                    ["usage_rules"] = "如果任务需要实际生成、编辑、读取文件或调用本地应用，请优先使用已注册工具。不要编造不存在的文件路径或工具结果。",
                    ["file_path_rules"] = "用户附件中的本地路径可直接传给工具。提示词输入框上传或粘贴的图片可直接用于图片工具；如果工具需要 image_path，不要要求用户重复提供本地文件路径，客户端会把附件图片路由到本地缓存文件。输出文件路径必须来自工具返回结果。",
                    ["efficiency_rules"] = "优先一次性收集必要输入，避免重复调用高成本工具。工具返回错误时先解释错误并给出下一步。",
                    ["credit_rules"] = "调用付费工具前注意用户积分余额；余额不足时不要继续调用付费工具。",
                    ["credits_exhausted_hint"] = "用户积分已用尽。停止调用付费工具，并提示用户充值后继续。",
                    ["fast_mode"] = "Fast 模式：优先低成本、快速工具，默认减少生成张数。",
                    ["pro_mode"] = "Pro 模式：可以使用更高质量工具，但仍要控制调用次数。",
                    ["language_hint"] = "默认使用用户输入的语言回复。"
                };
                // Starts the backoff that FetchAsync checks before retrying the network.
                _retryAfterUtc = DateTime.UtcNow.Add(FallbackRetryBackoff);
            }
            Trace.WriteLine("[AgentPromptProvider] using built-in fallback prompt");
        }

        #endregion
    }
}
