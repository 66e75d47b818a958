/*
 * Submits background-removal jobs for an image and polls each job until the server reports a final
 * state, then downloads the result. Before any upload, a per-user task record is saved to the task
 * store. If a response is lost, the next click therefore reuses the same client request id instead
 * of starting a second job. Static per-key semaphores serialize submissions per user and input,
 * and queries per user and task id, across all instances. Instance state (currentTaskRecord,
 * CurrentTaskId, CurrentTaskImagePath, LastClientRequestId, hasPendingTask) mirrors the last saved
 * record under submissionSync. The usual call order is submit, query, deliver the result, then
 * AcknowledgeResult to drop the record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server {
    /// <summary> 设计工具箱 - 去背景API </summary>
    public class RemoveBgAPI : IDisposable {
        /// <summary>
        /// Static, so every instance in the process shares one gate per "userKey:inputKey". Keys
        /// compare ignoring case, so keys that differ only in letter case share a gate.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> SubmissionGates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One gate per "userKey:taskId", so two pollers of the same task, even from different
        /// instances, run their loops one after the other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> QueryGates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        private readonly IRemoveBgTransport transport;
        private readonly IRemoveBgImagePreprocessor imagePreprocessor;
        private readonly Func<string> appTokenProvider;
        private readonly RemoveBgClientOptions options;
        private readonly IRemoveBgTaskStore taskStore;
        private readonly Func<string> userKeyProvider;
        /// <summary>
        /// Guards pollingCancellation only.
        /// </summary>
        private readonly object pollingSync = new object();
        /// <summary>
        /// Guards currentTaskRecord together with CurrentTaskId, CurrentTaskImagePath,
        /// LastClientRequestId and the pending flag, so readers see them change together.
        /// </summary>
        private readonly object submissionSync = new object();
        /// <summary>
        /// Source for the active query loop; null when no loop has been started or after it ends or
        /// is stopped.
        /// </summary>
        private CancellationTokenSource pollingCancellation;
        /// <summary>
        /// A private clone of the last applied record. Callers receive clones, so changes they make
        /// to their copy do not alter this one.
        /// </summary>
        private RemoveBgTaskRecord currentTaskRecord;
        /// <summary>
        /// 0 or 1, accessed only through Volatile so other threads read the latest value without
        /// taking a lock.
        /// </summary>
        private int hasPendingTask;

        /// <summary>
        /// Default wiring: the app token comes from config and falls back to empty when no user
        /// info is loaded; records go to the shared file store, keyed by the current user.
        /// </summary>
        public RemoveBgAPI() : this(new PixelcutRemoveBgTransport(), new RemoveBgImagePreprocessor(), () => Config.get()?.UserBaseInfo?.Token ?? "", new RemoveBgClientOptions(), FileRemoveBgTaskStore.Shared, RemoveBgTaskIdentity.GetCurrentUserKey) { }

        /// <summary>
        /// Uses an in-memory store and a fixed user key, so records live only as long as this
        /// instance.
        /// </summary>
        internal RemoveBgAPI(IRemoveBgTransport transport, IRemoveBgImagePreprocessor imagePreprocessor, Func<string> appTokenProvider, RemoveBgClientOptions options) : this(transport, imagePreprocessor, appTokenProvider, options, new MemoryRemoveBgTaskStore(), () => "test-user") { }

        /// <summary>
        /// Transport, preprocessor and store are required. If the token or user-key provider is
        /// null, it is replaced by one that returns empty, which later makes submissions end in
        /// login or state-saving errors instead of throwing.
        /// </summary>
        internal RemoveBgAPI(IRemoveBgTransport transport, IRemoveBgImagePreprocessor imagePreprocessor, Func<string> appTokenProvider, RemoveBgClientOptions options, IRemoveBgTaskStore taskStore, Func<string> userKeyProvider) {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.imagePreprocessor = imagePreprocessor ?? throw new ArgumentNullException(nameof(imagePreprocessor));
            this.appTokenProvider = appTokenProvider ?? (() => "");
            this.options = options ?? new RemoveBgClientOptions();
            this.taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
            this.userKeyProvider = userKeyProvider ?? (() => "");
        }

        /// <summary>
        /// Set whenever a record is applied and when polling starts. Cleared only when the current
        /// record is removed or acknowledged; stopping polling leaves it set.
        /// </summary>
        public bool HasPendingTask => Volatile.Read(ref hasPendingTask) == 1;

        /// <summary> 当前记录是否为尚未取得任务编号的同一客户端请求 </summary>
        internal bool IsAmbiguousSubmission(string clientRequestId) {
            // True only for a non-empty id that matches (ignoring case) the current record while
            // that record still has no server task id, i.e. a submission whose outcome is unknown.
            lock (submissionSync) {
                return !string.IsNullOrEmpty(clientRequestId) && currentTaskRecord != null && string.IsNullOrEmpty(currentTaskRecord.TaskId) && string.Equals(currentTaskRecord.ClientRequestId, clientRequestId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 检查是否有活跃的轮询任务（用于窗口关闭时的进度条判断）
        /// </summary>
        public bool IsPolling {
            // Remains true from the start of query until that loop's finally block or StopPolling
            // clears the source.
            get {
                lock (pollingSync) {
                    return pollingCancellation != null;
                }
            }
        }

        /// <summary> 当前查询任务的 task id </summary>
        public string CurrentTaskId { get; private set; } = "";

        /// <summary> 当前查询任务对应的图片路径 </summary>
        public string CurrentTaskImagePath { get; private set; } = "";

        /// <summary> 最近一次提交使用的客户端请求编号 </summary>
        public string LastClientRequestId { get; private set; } = "";

        /// <summary>
        /// 按当前图片恢复同一用户可见任务；返回 false 表示该图片不存在可恢复任务。
        /// </summary>
        public bool RestoreTaskForInput(string inputIdentity) {
            // Both keys must be non-empty. An empty user key (not logged in) or an input that
            // yields no key means there is nothing to restore.
            var userKey = GetUserKey();
            var inputKey = RemoveBgTaskIdentity.CreateInputKey(inputIdentity);
            if (string.IsNullOrEmpty(userKey) || string.IsNullOrEmpty(inputKey)) {
                return false;
            }

            // Looks up by user and input key, so a record survives across instances when the store
            // persists it.
            var record = taskStore.Find(userKey, inputKey);
            if (record == null) {
                return false;
            }

            // Makes the found record current and marks a task as pending, even if the record has
            // no task id yet.
            ApplyTaskRecord(record, inputIdentity);
            return true;
        }

        /// <summary> 内存中已下载但尚未投递的结果 </summary>
        public bool TryGetCompletedResult(out ResponseData response) {
            response = null;
            RemoveBgTaskRecord record;
            lock (submissionSync) {
                // Works on a clone taken under the lock, so the checks and edits below do not race
                // with other threads.
                record = currentTaskRecord?.Clone();
            }
            // Only "result_ready" counts. A task that has merely "succeeded" still needs a
            // download.
            if (record == null || !string.Equals(record.Status, "result_ready", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // If the downloaded file has vanished, the record is demoted to "succeeded" with no
            // path. The next query then finds no cached result, asks the server again and
            // re-downloads from the URL.
            if (string.IsNullOrWhiteSpace(record.ResultPath) || !File.Exists(record.ResultPath)) {
                record.ResultPath = "";
                record.Status = "succeeded";
                SaveAndApplyTaskRecord(record, CurrentTaskImagePath);
                return false;
            }

            // Same shape as a successful download: RawData holds the local file path and
            // RawDataObj holds the source URL.
            response = new ResponseData {
                RawData = record.ResultPath,
                RawDataObj = record.ResultUrl
            };
            return true;
        }

        /// <summary> 结果已投递回调端，从持久层清理任务恢复记录 </summary>
        public void AcknowledgeResult(string taskId) {
            // Not logged in or no task id: nothing is removed.
            var userKey = GetUserKey();
            if (string.IsNullOrEmpty(userKey) || string.IsNullOrWhiteSpace(taskId)) {
                return;
            }

            try {
                // If the store removal throws, the method returns with the in-memory state
                // untouched, so the result can still be found again.
                taskStore.RemoveByTaskId(userKey, taskId);
            } catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 确认结果消费失败: " + ex.GetType().Name);
                return;
            }

            // In-memory state is cleared only when the acknowledged id is the current task;
            // acknowledging an older task leaves a newer one in place.
            lock (submissionSync) {
                if (currentTaskRecord != null && string.Equals(currentTaskRecord.TaskId, taskId, StringComparison.OrdinalIgnoreCase)) {
                    currentTaskRecord = null;
                    CurrentTaskId = "";
                    CurrentTaskImagePath = "";
                    LastClientRequestId = "";
                    Volatile.Write(ref hasPendingTask, 0);
                }
            }
        }

        /// <summary>
        /// 提交去背景请求
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent) {
            // Sent before the background work starts, so the UI shows progress at once.
            sendStatus("正在准备图片...");

            // Fire-and-forget on a worker thread with no cancellation. The callback is marshalled
            // back through InvokeResponse.
            Task.Run(async () => {
                var response = await SubmitUserActionAsync(img_file, CancellationToken.None).ConfigureAwait(false);
                InvokeResponse(responseEvent, response);
            });
        }

        /// <summary> 一次点击的幂等提交入口，只在 ambiguous 后安全复用客户端请求编号 </summary>
        internal Task<ResponseData> SubmitUserActionAsync(string imagePath, CancellationToken cancellationToken) {
            // The image path also serves as the identity used for the input key.
            return SubmitUserActionAsync(imagePath, imagePath, cancellationToken);
        }

        internal async Task<ResponseData> SubmitUserActionAsync(string imagePath, string inputIdentity, CancellationToken cancellationToken) {
            // Same key scheme as the store lookup, so two clicks on the same image by the same
            // user wait on one gate.
            var gateKey = GetUserKey() + ":" + RemoveBgTaskIdentity.CreateInputKey(inputIdentity);
            var submissionGate = SubmissionGates.GetOrAdd(gateKey, _ => new SemaphoreSlim(1, 1));
            await submissionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                // Runs inside the gate, so a second click sees the record written by the first.
                if (RestoreTaskForInput(inputIdentity)) {
                    RemoveBgTaskRecord restored;
                    lock (submissionSync) {
                        restored = currentTaskRecord?.Clone();
                    }
                    // The server already assigned an id: a synthetic response is returned without
                    // any network call, and the caller can go straight to polling.
                    if (restored != null && !string.IsNullOrEmpty(restored.TaskId)) {
                        return CreateTaskResponse(restored);
                    }
                    // A record without a task id ("submitting" or "ambiguous") is resent with its
                    // original request id, letting the server match it to the earlier attempt.
                    if (restored != null && IsUuidV4(restored.ClientRequestId)) {
                        LastClientRequestId = restored.ClientRequestId;
                        return await SubmitWithClientRequestIdAsync(imagePath, inputIdentity, restored.ClientRequestId, cancellationToken).ConfigureAwait(false);
                    }
                }

                // No record, or one whose stored request id is not a valid v4 UUID: a fresh id is
                // used, and its new record replaces the old one under the same keys.
                var requestId = CreateClientRequestId();
                return await SubmitWithClientRequestIdAsync(imagePath, inputIdentity, requestId, cancellationToken).ConfigureAwait(false);
            } finally {
                submissionGate.Release();
            }
        }

        /// <summary> 兼容旧调用方；每次使用新的客户端请求编号 </summary>
        internal async Task<ResponseData> SubmitNewRequestAsync(string imagePath, CancellationToken cancellationToken) {
            // No gate and no restore: each call is a brand-new request id even for the same image.
            var requestId = CreateClientRequestId();
            LastClientRequestId = requestId;
            return await SubmitWithClientRequestIdAsync(imagePath, imagePath, requestId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary> 低层入口：使用调用方提供的客户端请求编号 </summary>
        internal Task<ResponseData> SubmitWithClientRequestIdAsync(string imagePath, string clientRequestId, CancellationToken cancellationToken) {
            return SubmitWithClientRequestIdAsync(imagePath, imagePath, clientRequestId, cancellationToken);
        }

        internal async Task<ResponseData> SubmitWithClientRequestIdAsync(string imagePath, string inputIdentity, string clientRequestId, CancellationToken cancellationToken) {
            // Set before validation, so even a rejected id is visible to callers.
            LastClientRequestId = clientRequestId;

            var appToken = appTokenProvider() ?? "";
            if (string.IsNullOrWhiteSpace(appToken)) {
                return ErrorResponse("请先登录后再使用去背景功能");
            }
            // Only lowercase or uppercase v4 UUIDs in "D" form pass; anything else is refused
            // before any state is written.
            if (!IsUuidV4(clientRequestId)) {
                return ErrorResponse("客户端请求编号无效，请重新点击去背景");
            }

            // Null when the user key or input key is empty.
            var submissionRecord = CreateSubmissionRecord(inputIdentity, clientRequestId);
            if (submissionRecord == null) {
                return ErrorResponse("无法保存去背景任务状态，请重新登录后再试");
            }
            // The record must be saved before any upload. If the store cannot save it, nothing is
            // sent, so no job can exist without a record that allows it to be recovered.
            if (!SaveAndApplyTaskRecord(submissionRecord, inputIdentity)) {
                return ErrorResponse("无法保存去背景任务状态，为避免重复扣费，本次未提交");
            }

            try {
                // Disposing the prepared image after the attempts may delete its file.
                using (var prepared = imagePreprocessor.Prepare(imagePath)) {
                    sendStatus("正在提交去背景任务...");
                    RemoveBgTransportResult result = null;
                    // Retry count plus one. For example, a count of 2 gives 3 attempts, and a
                    // negative count gives 1. Every attempt sends the same request id.
                    var attempts = Math.Max(0, options.SubmitTransportRetryCount) + 1;
                    for (var attempt = 0; attempt < attempts; attempt++) {
                        cancellationToken.ThrowIfCancellationRequested();
                        result = await transport.SubmitAsync(prepared, clientRequestId, appToken, cancellationToken).ConfigureAwait(false);
                        // Stops early on any non-retryable result. On the last attempt it keeps
                        // the retryable result so the code below can classify it.
                        if (!result.CanRetry || attempt == attempts - 1) {
                            break;
                        }
                        sendStatus("网络响应中断，正在安全重试同一任务...");
                        await options.DelayAsync(options.SubmitRetryDelay, cancellationToken).ConfigureAwait(false);
                    }

                    // The fallback applies only when the transport returned null.
                    var response = result?.Response ?? ErrorResponse("去背景服务未返回响应");
                    // A reply with code 0 becomes an error here, before the three-way split below.
                    NormalizeApiFailure(response);
                    // Still retryable after the final attempt means the server may or may not have
                    // the job. The record is kept as "ambiguous" so the next click reuses this
                    // request id.
                    if (result?.CanRetry == true && response.isError) {
                        submissionRecord.Status = "ambiguous";
                        SaveAndApplyTaskRecord(submissionRecord, inputIdentity);
                        response.ErrorInfo = "网络响应仍未确认，再次点击将安全重试同一任务";
                    } else if (response.isError) {
                        RemoveTaskRecord(submissionRecord);
                    } else {
                        // Success: the record gains the server task id and status.
                        RememberSubmittedTask(response, inputIdentity, submissionRecord);
                    }
                    return response;
                }
            } catch (RemoveBgImagePreparationException ex) {
                RemoveTaskRecord(submissionRecord);
                return ErrorResponse(ex.Message);
            } catch (OperationCanceledException) {
                // Cancellation may arrive after the upload reached the server, so the outcome is
                // treated as unknown and kept for a retry with the same id.
                submissionRecord.Status = "ambiguous";
                SaveAndApplyTaskRecord(submissionRecord, inputIdentity);
                return ErrorResponse("去背景请求已停止，任务状态未确认；再次点击将使用同一请求编号");
            } catch (Exception ex) {
                // Same reasoning for any other failure: the record stays "ambiguous". Only the
                // exception type is logged.
                submissionRecord.Status = "ambiguous";
                SaveAndApplyTaskRecord(submissionRecord, inputIdentity);
                System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 图片预处理或提交失败: " + ex.GetType().Name);
                return ErrorResponse("去背景请求状态未确认，再次点击将使用同一请求编号");
            }
        }

        /// <summary>
        /// 查询任务状态（异步）
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null) {
            // Each call replaces the previous loop: the old source is swapped out under the lock,
            // then cancelled, so only the newest query reports back.
            var current = new CancellationTokenSource();
            CancellationTokenSource previous;
            lock (pollingSync) {
                previous = pollingCancellation;
                pollingCancellation = current;
            }
            previous?.Cancel();

            Task.Run(async () => {
                try {
                    var response = await QueryUntilTerminalAsync(id, current.Token).ConfigureAwait(false);
                    // A loop cancelled after it finished, because of a newer query or StopPolling,
                    // does not call back.
                    if (!current.IsCancellationRequested) {
                        InvokeResponse(responseEvent, response);
                    }
                } catch (OperationCanceledException) {
                } finally {
                    lock (pollingSync) {
                        // Clears the field only if it still points at this loop's source, so a
                        // newer query's source is never cleared.
                        if (ReferenceEquals(pollingCancellation, current)) {
                            pollingCancellation = null;
                        }
                    }
                    // Each loop disposes only its own source.
                    current.Dispose();
                }
            });
        }

        /// <summary>
        /// 只有服务端明确返回终态后才结束查询；瞬时失败会保持轮询。
        /// </summary>
        internal async Task<ResponseData> QueryUntilTerminalAsync(string taskId, CancellationToken cancellationToken) {
            // Returns before touching any state or gate.
            if (string.IsNullOrWhiteSpace(taskId)) {
                return ErrorResponse("任务 ID 为空");
            }

            var gateKey = GetUserKey() + ":" + taskId;
            var queryGate = QueryGates.GetOrAdd(gateKey, _ => new SemaphoreSlim(1, 1));
            // Waiting for the gate honours cancellation and throws OperationCanceledException,
            // which query swallows.
            await queryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                return await QueryUntilTerminalCoreAsync(taskId, cancellationToken).ConfigureAwait(false);
            } finally {
                queryGate.Release();
            }
        }

        private async Task<ResponseData> QueryUntilTerminalCoreAsync(string taskId, CancellationToken cancellationToken) {
            // The known image path is kept only when polling the task that is already current;
            // otherwise the applied record gets an empty path.
            var fallbackImagePath = string.Equals(taskId, CurrentTaskId, StringComparison.OrdinalIgnoreCase) ? CurrentTaskImagePath : "";
            // Null only when the user key is empty.
            var taskRecord = GetOrCreateTaskRecord(taskId);
            if (taskRecord == null) {
                return ErrorResponse("无法保存去背景任务状态，请重新登录后再试");
            }
            ApplyTaskRecord(taskRecord, fallbackImagePath);
            // A result already downloaded is delivered without contacting the server.
            if (TryGetCompletedResult(out var completedResult)) {
                return completedResult;
            }

            var appToken = appTokenProvider() ?? "";
            if (string.IsNullOrWhiteSpace(appToken)) {
                return ErrorResponse("请先登录后再查询去背景任务");
            }

            // Marked pending before the first request, so HasPendingTask is true throughout
            // polling.
            Volatile.Write(ref hasPendingTask, 1);
            while (true) {
                cancellationToken.ThrowIfCancellationRequested();
                var result = await transport.QueryAsync(taskId, appToken, cancellationToken).ConfigureAwait(false);
                // Retryable transport failures never end the loop. It waits PollInterval and tries
                // again until cancelled.
                if (result.CanRetry) {
                    sendStatus("网络波动，稍后继续查询当前任务...");
                    await DelayBeforeNextQuery(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var response = result.Response;
                NormalizeApiFailure(response);
                if (response.isError) {
                    // Only a message recognized as "task missing" deletes the record. Other errors
                    // keep it so a later query can resume the same task.
                    if (IsAuthoritativeMissingTask(response)) {
                        RemoveTaskRecord(taskRecord);
                    } else {
                        SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                    }
                    return response;
                }

                var status = GetStatus(response);
                // Queue states are persisted on every pass, so a restart knows the last status
                // seen.
                if (status == "starting" || status == "pending") {
                    taskRecord.Status = status;
                    SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                    sendStatus("任务服务器排队中，请稍后...");
                    await DelayBeforeNextQuery(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (status == "processing") {
                    taskRecord.Status = status;
                    SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                    sendStatus("正在去除背景，请稍后...");
                    await DelayBeforeNextQuery(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Prefers the server's own error text and falls back to a generic message. The
                // record is removed because the task cannot finish.
                if (status == "failed") {
                    response.isError = true;
                    response.ErrorInfo = GetErrorMessage(response);
                    if (string.IsNullOrEmpty(response.ErrorInfo)) {
                        response.ErrorInfo = "去背景任务失败";
                    }
                    RemoveTaskRecord(taskRecord);
                    return response;
                }

                if (status == "canceled" || status == "cancelled") {
                    response.isError = true;
                    response.ErrorInfo = "去背景任务已取消";
                    RemoveTaskRecord(taskRecord);
                    return response;
                }

                if (status == "succeeded" || status == "completed") {
                    var outputUrl = GetOutputUrl(response);
                    // Status and URL are saved before the download starts. If the download fails
                    // or the app closes, the record still says the task succeeded.
                    taskRecord.Status = "succeeded";
                    taskRecord.ResultUrl = outputUrl ?? "";
                    SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                    if (string.IsNullOrWhiteSpace(outputUrl)) {
                        response.isError = true;
                        response.ErrorInfo = "任务已完成，但没有返回结果图片";
                        return response;
                    }

                    sendStatus("生成成功，正在下载透明 PNG...");
                    // On success, RawData is expected to hold the local file path, which becomes
                    // ResultPath for TryGetCompletedResult.
                    var download = await transport.DownloadAsync(outputUrl, cancellationToken).ConfigureAwait(false);
                    if (!download.isError) {
                        download.RawDataObj = outputUrl;
                        taskRecord.Status = "result_ready";
                        taskRecord.ResultPath = download.RawData ?? "";
                        taskRecord.ResultUrl = outputUrl;
                        SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                    } else {
                        SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                    }
                    return download;
                }

                // An unrecognized status ends the loop with an error but keeps the record for a
                // later retry.
                response.isError = true;
                response.ErrorInfo = "服务器返回了未知的任务状态";
                SaveAndApplyTaskRecord(taskRecord, CurrentTaskImagePath);
                return response;
            }
        }

        /// <summary>
        /// 停止轮询任务状态
        /// </summary>
        public void StopPolling() {
            // Cancels only. The store record and the pending flag stay, so the task can be resumed
            // with query.
            CancellationTokenSource current;
            lock (pollingSync) {
                current = pollingCancellation;
                pollingCancellation = null;
            }
            current?.Cancel();
        }

        /// <summary>
        /// 发送生成状态消息
        /// </summary>
        public void sendStatus(string msg) {
            // Tagged with this API's name so listeners can tell whose progress it is.
            var geningStatusData = new GeningStatusData {
                api_name = "RemoveBgAPI",
                status = msg
            };
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = geningStatusData
            });
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public void download(string url, HttpUtils.ResponseEvent responseEvent = null) {
            // Independent of the task store: nothing is saved or cleared. RawDataObj gets the URL
            // only on success.
            Task.Run(async () => {
                var response = await transport.DownloadAsync(url, CancellationToken.None).ConfigureAwait(false);
                if (!response.isError) {
                    response.RawDataObj = url;
                }
                InvokeResponse(responseEvent, response);
            });
        }

        /// <summary>
        /// Stops polling and disposes the transport when it supports it. Stored task records are
        /// left for a later restore.
        /// </summary>
        public void Dispose() {
            StopPolling();
            (transport as IDisposable)?.Dispose();
        }

        internal static string CreateClientRequestId() {
            // Guid.NewGuid yields a random version 4 GUID. Format "D" gives 36 characters with
            // hyphens, which are then lowercased.
            return Guid.NewGuid().ToString("D").ToLowerInvariant();
        }

        internal static bool IsUuidV4(string value) {
            // The cheap checks come first: exactly 36 characters and a '4' at index 14, the first
            // digit of the third group, which is the version.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 36 || value[14] != '4') {
                return false;
            }
            // Rejects braces, missing hyphens and non-hex characters.
            if (!Guid.TryParseExact(value, "D", out var _)) {
                return false;
            }
            // Index 19 is the first digit of the fourth group. Values 8, 9, a or b mark the
            // standard variant.
            var variant = char.ToLowerInvariant(value[19]);
            return variant == '8' || variant == '9' || variant == 'a' || variant == 'b';
        }

        internal static string GetStatus(ResponseData responseData) {
            // Lookup order: "msg.status", then top-level "status", then "status" inside msg when
            // msg is a JSON object or a JSON string.
            var status = responseData?.GetString("msg.status");
            if (IsMissing(status)) {
                status = responseData?.GetString("status");
            }
            if (IsMissing(status)) {
                status = TryParseMsgJson(responseData)?["status"]?.ToString() ?? "";
            }
            // Normalized for comparisons. For example, " Succeeded " becomes "succeeded", and
            // nothing found gives "".
            return (status ?? "").Trim().ToLowerInvariant();
        }

        internal static string GetOutputUrl(ResponseData responseData) {
            // msg.output may be a single string or an array. For an array, only the first element
            // is used.
            var output = responseData?.GetString("msg.output");
            if (IsMissing(output)) {
                var outputArray = responseData?.GetArray("msg.output");
                if (outputArray != null && outputArray.Count > 0) {
                    output = outputArray[0]?.ToString();
                }
            }
            if (IsMissing(output)) {
                // Falls back to a top-level "output", then to "output" inside msg parsed from
                // JSON, accepting a string or the first element of an array.
                output = responseData?.GetString("output");
            }
            if (IsMissing(output)) {
                var outputToken = TryParseMsgJson(responseData)?["output"];
                if (outputToken != null && outputToken.Type == JTokenType.Array) {
                    var outputArray = (JArray)outputToken;
                    output = outputArray.Count > 0 ? outputArray[0]?.ToString() : "";
                } else if (outputToken != null && outputToken.Type == JTokenType.String) {
                    output = outputToken.ToString();
                }
            }
            // Returns "" rather than null when nothing is found.
            return IsMissing(output) ? "" : output;
        }

        internal static string GetErrorMessage(ResponseData responseData) {
            // Tries "msg.error", top-level "error", and "error" inside a parsed msg, then the
            // whole msg when it is plain text, and finally the response's own ErrorInfo.
            var message = responseData?.GetString("msg.error");
            if (IsMissing(message)) {
                message = responseData?.GetString("error");
            }
            if (IsMissing(message)) {
                message = TryParseMsgJson(responseData)?["error"]?.ToString() ?? "";
            }
            if (IsMissing(message)) {
                message = responseData?.GetString("msg");
            }
            if (IsMissing(message)) {
                message = responseData?.ErrorInfo;
            }
            return IsMissing(message) ? "" : message;
        }

        private async Task DelayBeforeNextQuery(CancellationToken cancellationToken) {
            // Goes through options.DelayAsync, so the waiting strategy can be replaced from
            // outside.
            await options.DelayAsync(options.PollInterval, cancellationToken).ConfigureAwait(false);
        }

        private void RememberSubmittedTask(ResponseData response, string imagePath, RemoveBgTaskRecord taskRecord) {
            if (response == null || response.isError) {
                return;
            }

            // A success without "msg.id" leaves the saved record in "submitting", so the next
            // click resends with the same request id.
            var taskId = response.GetString("msg.id");
            if (IsMissing(taskId)) {
                return;
            }

            var status = GetStatus(response);
            taskRecord.TaskId = taskId;
            // An empty status is stored as "starting" so the record looks queued.
            taskRecord.Status = string.IsNullOrEmpty(status) ? "starting" : status;
            taskRecord.ResultUrl = GetOutputUrl(response);

            // The server may reject the job in its first reply; then the record is removed instead
            // of kept.
            if (status == "failed" || status == "canceled" || status == "cancelled") {
                RemoveTaskRecord(taskRecord);
            } else {
                SaveAndApplyTaskRecord(taskRecord, imagePath);
            }
        }

        private RemoveBgTaskRecord CreateSubmissionRecord(string imagePath, string clientRequestId) {
            // Null when either key is empty. The caller then returns an error before anything is
            // sent.
            var userKey = GetUserKey();
            var inputKey = RemoveBgTaskIdentity.CreateInputKey(imagePath);
            if (string.IsNullOrEmpty(userKey) || string.IsNullOrEmpty(inputKey)) {
                return null;
            }
            return new RemoveBgTaskRecord {
                UserKey = userKey,
                InputKey = inputKey,
                ClientRequestId = clientRequestId ?? "",
                Status = "submitting"
            };
        }

        private RemoveBgTaskRecord GetOrCreateTaskRecord(string taskId) {
            var userKey = GetUserKey();
            if (string.IsNullOrEmpty(userKey)) {
                return null;
            }
            // Lookup order: the persisted record, then the in-memory current record (cloned), then
            // a new placeholder.
            var existing = taskStore.FindByTaskId(userKey, taskId);
            if (existing != null) {
                return existing;
            }
            lock (submissionSync) {
                if (currentTaskRecord != null && string.Equals(currentTaskRecord.TaskId, taskId, StringComparison.OrdinalIgnoreCase)) {
                    return currentTaskRecord.Clone();
                }
            }
            // A task id never submitted here gets a placeholder keyed by "task:" plus the id,
            // starting as "processing".
            existing = new RemoveBgTaskRecord {
                UserKey = userKey,
                InputKey = RemoveBgTaskIdentity.CreateInputKey("task:" + taskId),
                TaskId = taskId,
                Status = "processing"
            };
            try {
                // A save failure is only logged. The record is still returned, so polling proceeds
                // without being able to recover later.
                taskStore.Save(existing);
            } catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 初始化任务恢复状态失败: " + ex.GetType().Name);
            }
            return existing;
        }

        private bool SaveAndApplyTaskRecord(RemoveBgTaskRecord record, string inputIdentity) {
            if (record == null) {
                return false;
            }
            try {
                // Timestamped on each save.
                record.UpdatedAtUtc = DateTime.UtcNow;
                taskStore.Save(record);
                // Applied only after a successful save, so in-memory state never shows a record
                // the store lacks.
                ApplyTaskRecord(record, inputIdentity);
                return true;
            } catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 保存任务恢复状态失败: " + ex.GetType().Name);
                return false;
            }
        }

        private void ApplyTaskRecord(RemoveBgTaskRecord record, string inputIdentity) {
            if (record == null) {
                return;
            }
            lock (submissionSync) {
                // Stores a clone, so later edits to the caller's record object do not leak into
                // the current state.
                currentTaskRecord = record.Clone();
                CurrentTaskId = record.TaskId ?? "";
                // The identity is turned into a URL or a full path for CurrentTaskImagePath.
                CurrentTaskImagePath = NormalizeImagePath(inputIdentity);
                LastClientRequestId = record.ClientRequestId ?? "";
                Volatile.Write(ref hasPendingTask, 1);
            }
        }

        private void RemoveTaskRecord(RemoveBgTaskRecord record) {
            if (record == null) {
                return;
            }
            // Removal failures are logged and ignored; in-memory state below is still cleared.
            try {
                taskStore.Remove(record.UserKey, record.InputKey);
            } catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 清理任务恢复状态失败: " + ex.GetType().Name);
            }
            lock (submissionSync) {
                // The condition reads as "no current record, or the same user key and the same
                // input key", since && binds tighter than ||. A different current task is left
                // alone.
                if (currentTaskRecord == null || string.Equals(currentTaskRecord.UserKey, record.UserKey, StringComparison.OrdinalIgnoreCase) && string.Equals(currentTaskRecord.InputKey, record.InputKey, StringComparison.OrdinalIgnoreCase)) {
                    currentTaskRecord = null;
                    CurrentTaskId = "";
                    CurrentTaskImagePath = "";
                    LastClientRequestId = "";
                    Volatile.Write(ref hasPendingTask, 0);
                }
            }
        }

        private string GetUserKey() {
            // A null user key becomes "". The callers treat that as not logged in.
            return userKeyProvider() ?? "";
        }

        private static bool IsAuthoritativeMissingTask(ResponseData response) {
            // Lowercased before matching, so the English phrases match in any case. Any other
            // error is treated as transient.
            var message = GetErrorMessage(response).ToLowerInvariant();
            return message.Contains("任务不存在") || message.Contains("任务 id 无效") || message.Contains("任务id无效") || message.Contains("task not found") || message.Contains("invalid task");
        }

        private static ResponseData CreateTaskResponse(RemoveBgTaskRecord record) {
            // Maps internal states to server terms: "result_ready" becomes "succeeded".
            // "submitting", "ambiguous" or an empty status become "processing", so callers keep
            // polling.
            var status = record?.Status ?? "processing";
            if (string.Equals(status, "result_ready", StringComparison.OrdinalIgnoreCase)) {
                status = "succeeded";
            }
            if (string.IsNullOrEmpty(status) || status == "submitting" || status == "ambiguous") {
                status = "processing";
            }
            var msg = new JObject {
                ["status"] = status,
                ["id"] = record?.TaskId ?? "",
                ["output"] = record?.ResultUrl ?? ""
            };
            // Same shape as a server reply, {"code":1,"msg":{...}}. NormalizeApiFailure and the
            // Get* helpers therefore treat it like a real response.
            var raw = new JObject {
                ["code"] = 1,
                ["msg"] = msg
            };
            var response = new ResponseData { RawData = raw.ToString() };
            // Parsed so that path lookups such as "msg.status" work on this response.
            response.ParseJSON(response.RawData);
            return response;
        }

        private static string NormalizeImagePath(string imagePath) {
            // http and https URLs are kept as absolute URIs. Any other string, including other
            // schemes, is treated as a file path.
            if (Uri.TryCreate(imagePath, UriKind.Absolute, out var absolute)) {
                if (string.Equals(absolute.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || string.Equals(absolute.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                    return absolute.AbsoluteUri;
                }
            }
            try {
                // Relative paths resolve against the process's current directory. Empty or
                // whitespace gives "".
                return string.IsNullOrWhiteSpace(imagePath) ? "" : Path.GetFullPath(imagePath);
            } catch {
                // Strings that Path.GetFullPath rejects are returned unchanged.
                return imagePath ?? "";
            }
        }

        private static void NormalizeApiFailure(ResponseData response) {
            // Transport-level errors are kept as they are, so their message is not overwritten.
            if (response == null || response.isError) {
                return;
            }
            // Only a code of exactly 0 marks the reply as failed.
            if (response.GetInt("code") == 0) {
                response.isError = true;
                response.ErrorInfo = GetErrorMessage(response);
                if (string.IsNullOrEmpty(response.ErrorInfo)) {
                    response.ErrorInfo = "去背景服务返回错误";
                }
            }
        }

        private static ResponseData ErrorResponse(string message) {
            // A null message falls back to a generic failure text.
            return new ResponseData {
                isError = true,
                ErrorInfo = message ?? "去背景请求失败"
            };
        }

        private static JObject TryParseMsgJson(ResponseData responseData) {
            if (responseData == null) {
                return null;
            }
            try {
                // msg may already be a JSON object, or a string that holds one. Only strings
                // wrapped in braces are parsed.
                var obj = responseData.GetJObject("msg");
                if (obj != null) {
                    return obj;
                }
                var raw = responseData.GetString("msg");
                if (!string.IsNullOrEmpty(raw) && raw.StartsWith("{", StringComparison.Ordinal) && raw.EndsWith("}", StringComparison.Ordinal)) {
                    return JObject.Parse(raw);
                }
            } catch {
            }
            return null;
        }

        private static bool IsMissing(string value) {
            // True for null or empty. Whitespace counts as present.
            return string.IsNullOrEmpty(value) || value == "";
        }

        private static void InvokeResponse(HttpUtils.ResponseEvent responseEvent, ResponseData response) {
            if (responseEvent == null) {
                return;
            }
            try {
                // Any failure while finding the WPF dispatcher falls through to a direct call.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // Off the UI thread, the callback is posted asynchronously and this method returns
                // before it runs. On the UI thread, or with no WPF Application, it runs inline.
                if (dispatcher != null && !dispatcher.CheckAccess()) {
                    dispatcher.BeginInvoke((Action)(() => responseEvent(response)));
                    return;
                }
            } catch {
            }
            responseEvent(response);
        }
    }

    /// <summary>
    /// Describes the image file that is actually uploaded: path, name, content type and pixel size.
    /// When the flag is set, disposing it deletes that file.
    /// </summary>
    internal sealed class PreparedRemoveBgImage : IDisposable {
        private readonly bool deleteOnDispose;

        public PreparedRemoveBgImage(string filePath, string fileName, string contentType, int width, int height, bool deleteOnDispose) {
            FilePath = filePath;
            FileName = fileName;
            ContentType = contentType;
            Width = width;
            Height = height;
            this.deleteOnDispose = deleteOnDispose;
        }

        public string FilePath { get; }
        public string FileName { get; }
        public string ContentType { get; }
        public int Width { get; }
        public int Height { get; }

        public void Dispose() {
            // Does nothing when deletion is not requested or there is no path.
            if (!deleteOnDispose || string.IsNullOrEmpty(FilePath)) {
                return;
            }
            // A missing file and any delete error are both ignored, so disposal never throws.
            try {
                if (File.Exists(FilePath)) {
                    File.Delete(FilePath);
                }
            } catch {
            }
        }
    }
}
