/*
 * Submits an image-to-video job to a remote HTTP service, polls it until it ends, and keeps a task
 * record per account in a task store so that an interrupted submission or poll can be resumed
 * later. img2video normalizes the form and adds a fresh client_request_id, then saves a record.
 * PrepareAndSubmit then uploads the input on a background thread, falling back to a multipart post
 * when no URL is obtained, and Submit posts it with one retry. HandleSubmitResult turns the answer
 * into the record's next status. query and Query poll every three seconds through ScheduleQuery,
 * updating or removing the record as answers arrive. Two pieces of state are shared under
 * stateLock: the current-task snapshot and the polling cancellation source. Starting a new query
 * or submission cancels the previous poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 图生视频 API。
    /// 接口走 Skillvideo 服务器，任务记录按当前登录账号保存。
    /// </summary>
    public class ReplicateImg2VideoAPI
    {
        /// <summary>
        /// All submits and queries go through this one client, which is bound to the service base
        /// address.
        /// </summary>
        private readonly HttpUtils httpUtils;
        /// <summary>
        /// Records live here, keyed by user and by request key or server task id, so a later
        /// instance can find and resume them.
        /// </summary>
        private readonly IKlingVideoTaskStore taskStore;
        /// <summary>
        /// Guards pollingCancellation and currentTask, which are touched from HTTP callbacks and
        /// from background workers.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Source of the poll now running. query replaces it and StopPolling clears it, so an older
        /// poll loop stops at its next cancellation check.
        /// </summary>
        private CancellationTokenSource pollingCancellation;
        /// <summary>
        /// Holds the result of Clone on the latest known record. AcknowledgeTask clears it when its
        /// TaskId matches.
        /// </summary>
        private KlingVideoTaskRecord currentTask;

        private const string API_BASE = "https://api.example/api/skillvideo";
        /// <summary>
        /// With one retry, a submission is posted at most twice before its failure reaches the
        /// callback.
        /// </summary>
        private const int SubmitTransportRetryCount = 1;
        /// <summary>
        /// Counts transient query failures in a row only. The count returns to zero after any
        /// answer that is not transient.
        /// </summary>
        private const int QueryTransportRetryCount = 6;
        private const int QueryIntervalMilliseconds = 3000;
        /// <summary>
        /// At 3000 ms between polls, 800 attempts give roughly 40 minutes of waiting, plus request
        /// time, before a timeout is reported.
        /// </summary>
        private const int MaxQueryAttempts = 800;

        /// <summary>
        /// Uses the shared file-backed store instance.
        /// </summary>
        public ReplicateImg2VideoAPI() : this(FileKlingVideoTaskStore.Shared)
        {
        }

        /// <summary>
        /// Lets a caller supply another store. A null store is rejected at once.
        /// </summary>
        internal ReplicateImg2VideoAPI(IKlingVideoTaskStore taskStore)
        {
            httpUtils = new HttpUtils(API_BASE);
            this.taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
        }

        /// <summary>
        /// client_request_id 使用 UUIDv4，作为本次提交的幂等键。
        /// </summary>
        public static string CreateClientRequestId()
        {
            // The "D" format gives 36 hex-and-hyphen characters. Guid.NewGuid yields random
            // version-4 values, so the result passes IsUuidV4.
            return Guid.NewGuid().ToString("D").ToLowerInvariant();
        }

        /// <summary>
        /// Re-formats the parsed Guid, which is lowercase, and checks the version digit at index 14
        /// and the variant digit at index 19. For example, "…-4xxx-8xxx-…" gives true and
        /// "…-1xxx-8xxx-…" gives false. Uppercase input is accepted because of the re-format. Null,
        /// blank and non-"D" strings return false.
        /// </summary>
        public static bool IsUuidV4(string value)
        {
            Guid guid;
            if (string.IsNullOrWhiteSpace(value) ||
                !Guid.TryParseExact(value, "D", out guid))
            {
                return false;
            }

            string normalized = guid.ToString("D");
            char variant = normalized[19];
            return normalized[14] == '4' &&
                   (variant == '8' || variant == '9' || variant == 'a' || variant == 'b');
        }

        /// <summary>
        /// Stops any running poll, builds a normalized copy of the form, and saves a "submitting"
        /// record before anything goes over the network, so a crash still leaves something for
        /// ResumeLatestPending. The callback runs after HandleSubmitResult has updated the record.
        /// Polling is not started here: the caller passes msg.id to query.
        /// </summary>
        public void img2video(Dictionary<string, object> formData, HttpUtils.ResponseEvent responseEvent)
        {
            if (formData == null)
            {
                throw new ArgumentNullException(nameof(formData));
            }

            // 幂等键是“这一次表单提交”的身份，跟随本地任务记录一起持久化。
            StopPolling();
            Dictionary<string, object> normalized = NormalizeRequest(formData);
            string clientRequestId = CreateClientRequestId();
            normalized["client_request_id"] = clientRequestId;

            KlingVideoTaskRecord record = CreateTaskRecord(normalized, clientRequestId);
            // The snapshot is set before the save so that the in-memory state and the store both
            // show the new submission.
            SetCurrentTask(record);
            SaveTask(record);

            PrepareAndSubmit(record, normalized, SubmitTransportRetryCount, responseData =>
            {
                HandleSubmitResult(record, responseData);
                responseEvent?.Invoke(responseData);
            });
        }

        /// <summary>
        /// A blank id is reported to the callback as an error right away, and nothing is posted.
        /// Otherwise polling starts from attempt 0, with no transient failures counted.
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                ResponseData responseData = new ResponseData
                {
                    isError = true,
                    ErrorInfo = "视频任务 ID 无效"
                };
                responseEvent?.Invoke(responseData);
                return;
            }

            // The linked source is cancelled by either the caller's token or this instance's
            // StopPolling or next query, whichever comes first.
            CancellationTokenSource localCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ReplacePollingCancellation(localCancellation);
            Query(id, 0, 0, responseEvent, localCancellation.Token);
        }

        /// <summary>
        /// 启动应用时恢复当前账号最近一个未完成的任务。
        /// </summary>
        internal bool ResumeLatestPending(HttpUtils.ResponseEvent responseEvent, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns true once a poll or a resubmission has been started. It returns false when
            // there is nothing pending, or when a pending record cannot be resent and is removed.
            // A record that already has a server TaskId is only polled. One without a TaskId is
            // resubmitted with its stored client_request_id, so the server can recognise a repeat.
            string userKey = RemoveBgTaskIdentity.GetCurrentUserKey();
            KlingVideoTaskRecord record = taskStore.FindLatestPending(userKey);
            if (record == null)
            {
                return false;
            }

            StopPolling();
            SetCurrentTask(record);

            if (!string.IsNullOrWhiteSpace(record.TaskId))
            {
                query(record.TaskId, responseEvent, cancellationToken);
                return true;
            }

            // A record can be resent only if its image is reachable, either as an uploaded URL or
            // as an existing file, and its idempotency key is a valid UUIDv4.
            if ((string.IsNullOrWhiteSpace(record.InputUrl) && !File.Exists(record.InputPath)) ||
                !IsUuidV4(record.ClientRequestId))
            {
                taskStore.Remove(userKey, record.RequestKey);
                return false;
            }

            Dictionary<string, object> request = BuildRequestFromRecord(record);
            PrepareAndSubmit(record, request, SubmitTransportRetryCount, responseData =>
            {
                HandleSubmitResult(record, responseData);
                // A code of 0 in the body marks an API-level failure. HandleSubmitResult has
                // already turned it into isError and set its message.
                if (responseData == null || responseData.isError || responseData.GetInt("code") == 0)
                {
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // msg.id is the server task id that the query endpoint expects.
                string id = responseData.GetString("msg.id");
                if (string.IsNullOrWhiteSpace(id) || id == "")
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = "服务器未返回视频任务 ID";
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // The caller's token is passed on, so the resumed poll can still be cancelled from
                // outside.
                query(id, responseEvent, cancellationToken);
            });
            return true;
        }

        internal KlingVideoTaskRecord GetLatestPendingTask()
        {
            return taskStore.FindLatestPending(RemoveBgTaskIdentity.GetCurrentUserKey());
        }

        /// <summary>
        /// Takes the source out under the lock and cancels it outside the lock. A source that was
        /// already disposed is ignored. Pending Query callbacks and ScheduleQuery waits see the
        /// token and stop without calling their callbacks.
        /// </summary>
        public void StopPolling()
        {
            CancellationTokenSource oldCancellation = null;
            lock (stateLock)
            {
                oldCancellation = pollingCancellation;
                pollingCancellation = null;
            }

            if (oldCancellation != null)
            {
                try
                {
                    oldCancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// 结果已经展示后，从本地清除当前账号下指定的任务。
        /// </summary>
        public void AcknowledgeTask(string taskId)
        {
            // Blank ids are ignored. If the delete throws, the record is kept but given the status
            // "acknowledged". The outcome counts as settled when either step succeeds, or when no
            // such record exists any more.
            if (string.IsNullOrWhiteSpace(taskId))
            {
                return;
            }

            string userKey = RemoveBgTaskIdentity.GetCurrentUserKey();
            bool settled = false;
            try
            {
                taskStore.RemoveByTaskId(userKey, taskId);
                settled = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Kling task acknowledgement delete failed; falling back to terminal state; exception=" + ex.GetType().Name);
                try
                {
                    KlingVideoTaskRecord ownedRecord = taskStore.FindByTaskId(userKey, taskId);
                    if (ownedRecord == null)
                    {
                        settled = true;
                    }
                    else
                    {
                        ownedRecord.Status = "acknowledged";
                        ownedRecord.UpdatedAtUtc = DateTime.UtcNow;
                        taskStore.Save(ownedRecord);
                        settled = true;
                    }
                }
                catch (Exception fallbackEx)
                {
                    Trace.WriteLine("Kling task acknowledgement fallback failed; exception=" + fallbackEx.GetType().Name);
                }
            }

            if (!settled)
            {
                // 删除和回退都失败时保留内存中的当前任务。
                return;
            }

            lock (stateLock)
            {
                // The task id match ignores case, so ids that differ only in letter case still
                // clear the snapshot.
                if (currentTask != null && string.Equals(currentTask.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
                {
                    currentTask = null;
                }
            }
        }

        private void PrepareAndSubmit(KlingVideoTaskRecord record, Dictionary<string, object> request, int retriesRemaining, HttpUtils.ResponseEvent responseEvent)
        {
            // Upload off the UI thread, then submit the same client_request_id with the
            // server URL. Every retry reuses the persisted record and idempotency key.
            ThreadUtils.StartGuarded(delegate
            {
                // The upload and the submit run in sequence on the same background worker, so the
                // submit always sees the URL the upload produced.
                Dictionary<string, object> transportRequest = PrepareTransportRequest(record, request);
                Submit(transportRequest, retriesRemaining, responseEvent);
            }, "KlingImg2VideoInputUpload");
        }

        /// <summary>
        /// Works in this order: a saved InputUrl is reused with no new upload; a missing file or
        /// missing login token keeps the multipart request. Otherwise the file is uploaded,
        /// blocking this worker thread, and the new URL replaces the file fields. An empty URL or
        /// an exception also keeps the multipart request, so an upload problem never stops the
        /// submission.
        /// </summary>
        private Dictionary<string, object> PrepareTransportRequest(KlingVideoTaskRecord record, Dictionary<string, object> request)
        {
            if (record == null || request == null)
            {
                return request;
            }

            if (!string.IsNullOrWhiteSpace(record.InputUrl))
            {
                return UseDirectInputUrl(request, record.InputUrl);
            }

            if (string.IsNullOrWhiteSpace(record.InputPath) ||
                !File.Exists(record.InputPath))
            {
                return request;
            }

            string token = Config.@get()?.UserBaseInfo?.Token ?? "";
            if (string.IsNullOrWhiteSpace(token))
            {
                // 没有登录 Token 时无法直传，保持 multipart 提交。
                return request;
            }

            try
            {
                AgentImageUploadAPI agentUploadApi = new AgentImageUploadAPI();
                string inputUrl = agentUploadApi.UploadAsync(record.InputPath, token, ImageUploadPolicies.Video).GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(inputUrl))
                {
                    // 直传不可用时回退到 Skillvideo multipart 提交。
                    Trace.WriteLine("Kling direct input upload unavailable; using Skillvideo multipart compatibility.");
                    return request;
                }

                // The URL is saved before the submit so that a resume after a failed submit reuses
                // it instead of uploading again.
                record.InputUrl = inputUrl;
                record.Status = "submitting";
                SaveTask(record);
                SetCurrentTask(record);
                return UseDirectInputUrl(request, inputUrl);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Kling direct input upload failed before submit; using Skillvideo multipart compatibility; exception=" + ex.GetType().Name);
                return request;
            }
        }

        /// <summary>
        /// Works on a copy, so the original request stays whole for a multipart fallback or a
        /// rebuild. It removes the file and upload-policy keys so the post carries only form fields
        /// plus image_url. A null URL becomes an empty string.
        /// </summary>
        internal static Dictionary<string, object> UseDirectInputUrl(Dictionary<string, object> request, string inputUrl)
        {
            Dictionary<string, object> directRequest = new Dictionary<string, object>(request);
            directRequest.Remove("_FILE_");
            directRequest.Remove("_IMAGE_POLICIES_");
            directRequest["image_url"] = inputUrl ?? "";
            return directRequest;
        }

        private void Submit(Dictionary<string, object> request, int retriesRemaining, HttpUtils.ResponseEvent responseEvent)
        {
            // The same request dictionary, and so the same client_request_id, is posted on every
            // retry.
            httpUtils.PostForm("/image_to_video", request, (ResponseData responseData) =>
            {
                Trace.WriteLine("Kling image-to-video submit completed; error=" + responseData.isError
                    + "; status=" + responseData.HttpStatusCode);

                // With retriesRemaining at 1, a first 503 waits 750 ms on a new worker and posts
                // again with 0. A second 503 then goes to the callback. Non-transient errors are
                // never retried.
                if (IsTransientFailure(responseData) && retriesRemaining > 0)
                {
                    ThreadUtils.StartGuarded(delegate
                    {
                        Thread.Sleep(750);
                        Submit(request, retriesRemaining - 1, responseEvent);
                    }, "KlingImg2VideoSubmitRetry");
                    return;
                }

                responseEvent?.Invoke(responseData);
            }, null);
        }

        /// <summary>
        /// The token is checked both before posting and inside the callback. A poll cancelled while
        /// its request is in flight therefore drops the answer and calls no callback.
        /// </summary>
        private void Query(string id, int attempt, int consecutiveTransportFailures, HttpUtils.ResponseEvent responseEvent, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            Dictionary<string, string> param = new Dictionary<string, string>
            {
                { "id", id }
            };

            httpUtils.Post("/image_to_video_query", param, (ResponseData responseData) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                Trace.WriteLine("Kling image-to-video query completed; error=" + responseData.isError
                    + "; status=" + responseData.HttpStatusCode);

                if (IsTransientFailure(responseData))
                {
                    // The failure count starts at 0 and goes up by one per transient answer. When
                    // a transient answer arrives with the count already at 6, the error is
                    // reported. That makes seven transient answers in a row end the poll.
                    if (attempt < MaxQueryAttempts && consecutiveTransportFailures < QueryTransportRetryCount)
                    {
                        // 瞬时网络/代理故障不代表任务失败，继续轮询。
                        ScheduleQuery(delegate
                        {
                            Query(id, attempt + 1, consecutiveTransportFailures + 1, responseEvent, cancellationToken);
                        }, cancellationToken);
                        return;
                    }

                    responseData.isError = true;
                    if (string.IsNullOrWhiteSpace(responseData.ErrorInfo))
                    {
                        // The record is not changed here, so a later resume can poll this task
                        // again.
                        responseData.ErrorInfo = "视频任务暂时无法查询，请稍后重试";
                    }
                    responseEvent?.Invoke(responseData);
                    return;
                }

                string status = responseData.GetString("msg.status") ?? "";
                // msg.output can be a plain string or an array of strings. For the array form, the
                // first element is taken as the video URL.
                string outputUrl = responseData.GetString("msg.output");
                if (string.IsNullOrEmpty(outputUrl) || outputUrl.Equals(""))
                {
                    JArray outputArray = responseData.GetArray("msg.output");
                    if (outputArray != null && outputArray.Count > 0)
                    {
                        outputUrl = outputArray[0].ToString();
                    }
                }

                bool hasOutput = !string.IsNullOrEmpty(outputUrl) && !outputUrl.Equals("");

                // Errors in the body end the poll but leave the stored record in place.
                if (responseData.isError || responseData.GetInt("code") == 0)
                {
                    responseData.isError = true;
                    if (string.IsNullOrWhiteSpace(responseData.ErrorInfo))
                    {
                        responseData.ErrorInfo = ReadApiError(responseData);
                    }
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // An output URL counts as success even while the status is not yet terminal. The
                // record stays as "succeeded" with its URL until AcknowledgeTask removes it.
                if (hasOutput || status.Equals("succeeded", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("completed", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateTaskStatus(id, "succeeded", outputUrl);
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // Failed and canceled tasks cannot be resumed, so their record is deleted before
                // the error is reported.
                if (status.Equals("failed", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("canceled", StringComparison.OrdinalIgnoreCase))
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = ReadApiError(responseData);
                    RemoveTask(id);
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // At the attempt limit the record is not removed, so ResumeLatestPending can pick
                // it up again.
                if (attempt >= MaxQueryAttempts)
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = "视频生成超时，任务已保留，稍后可继续查询";
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // An empty URL keeps any result URL saved earlier, because UpdateTaskStatus only
                // writes a non-blank one.
                UpdateTaskStatus(id, "processing", "");
                ScheduleQuery(delegate
                {
                    // 查询成功一次后重置瞬时失败计数，避免长任务因早前的零散失败被中止。
                    Query(id, attempt + 1, 0, responseEvent, cancellationToken);
                }, cancellationToken);
            }, null);
        }

        /// <summary>
        /// Each wait runs on its own guarded worker. WaitOne returns true if the token is cancelled
        /// during the 3000 ms pause, and then the next query never starts.
        /// </summary>
        private void ScheduleQuery(Action action, CancellationToken cancellationToken)
        {
            ThreadUtils.StartGuarded(delegate
            {
                if (cancellationToken.WaitHandle.WaitOne(QueryIntervalMilliseconds))
                {
                    return;
                }

                action();
            }, "KlingImg2VideoQuery");
        }

        /// <summary>
        /// Order matters: transient failures are also isError, so they must be checked first.
        /// Otherwise a timeout would delete a task the server may have created. Other errors and
        /// code 0 remove the record by request key. A missing id keeps it as "submission_unknown".
        /// Success stores the TaskId with the status "starting". For code 0 it also sets isError on
        /// responseData, so callers see it as an error.
        /// </summary>
        private void HandleSubmitResult(KlingVideoTaskRecord record, ResponseData responseData)
        {
            if (record == null || responseData == null)
            {
                return;
            }

            if (IsTransientFailure(responseData))
            {
                // 超时/网关错误不能证明服务器没有创建任务；保留记录，恢复时继续使用同一个幂等身份。
                record.Status = "submission_unknown";
                SaveTask(record);
                return;
            }

            if (responseData.isError)
            {
                taskStore.Remove(record.UserKey, record.RequestKey);
                return;
            }

            if (responseData.GetInt("code") == 0)
            {
                responseData.isError = true;
                responseData.ErrorInfo = ReadApiError(responseData);
                taskStore.Remove(record.UserKey, record.RequestKey);
                return;
            }

            string id = responseData.GetString("msg.id");
            if (string.IsNullOrWhiteSpace(id) || id == "")
            {
                // The submit was accepted, but with no id the task cannot be polled. The record is
                // kept so a resume resends the same client_request_id.
                record.Status = "submission_unknown";
                SaveTask(record);
                return;
            }

            record.TaskId = id;
            record.Status = "starting";
            SaveTask(record);
            SetCurrentTask(record);
        }

        /// <summary>
        /// Copies the form and the nested file dictionary, so the caller's top-level entries are
        /// left as they were. It maps "mode" to "resolution" and "img" to "input_image" only when
        /// the new key is absent, then drops the old keys. It fills in the fingerprint and aspect
        /// ratio when they are blank, and always sets the video upload policy for input_image.
        /// </summary>
        private static Dictionary<string, object> NormalizeRequest(Dictionary<string, object> formData)
        {
            Dictionary<string, object> normalized = new Dictionary<string, object>(formData);
            object mode;
            if (!normalized.ContainsKey("resolution") && normalized.TryGetValue("mode", out mode))
            {
                normalized["resolution"] = mode;
            }
            normalized.Remove("mode");

            object fileObject;
            if (normalized.TryGetValue("_FILE_", out fileObject) &&
                fileObject is Dictionary<string, object> filePayload)
            {
                Dictionary<string, object> normalizedFile = new Dictionary<string, object>(filePayload);
                object img;
                if (!normalizedFile.ContainsKey("input_image") && normalizedFile.TryGetValue("img", out img))
                {
                    normalizedFile["input_image"] = img;
                }
                normalizedFile.Remove("img");
                normalized["_FILE_"] = normalizedFile;
            }

            string inputPath = ReadInputPath(normalized);

            // 指纹取自输入文件内容；画面比例在未指定时按输入图片尺寸选取。
            if (string.IsNullOrWhiteSpace(ReadValue(normalized, "input_fingerprint")))
            {
                string fingerprint = CreateInputFingerprint(inputPath);
                if (!string.IsNullOrWhiteSpace(fingerprint))
                {
                    normalized["input_fingerprint"] = fingerprint;
                }
            }

            if (string.IsNullOrWhiteSpace(ReadValue(normalized, "aspect_ratio")))
            {
                normalized["aspect_ratio"] = ResolveInputAspectRatio(inputPath);
            }
            normalized["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                ["input_image"] = ImageUploadPolicies.Video
            };
            return normalized;
        }

        /// <summary>
        /// RequestKey comes from the input path, prompt, resolution and duration, so identical
        /// submissions share a key. That key is what the store removes by after a definite submit
        /// failure. InputUrl is filled only when the caller already gave an image_url.
        /// </summary>
        private KlingVideoTaskRecord CreateTaskRecord(Dictionary<string, object> request, string clientRequestId)
        {
            string inputPath = ReadInputPath(request);
            string prompt = ReadValue(request, "prompt");
            string resolution = ReadValue(request, "resolution");
            string duration = ReadValue(request, "duration");
            string userKey = RemoveBgTaskIdentity.GetCurrentUserKey();

            return new KlingVideoTaskRecord
            {
                UserKey = userKey,
                RequestKey = KlingVideoTaskIdentity.CreateRequestKey(inputPath, prompt, resolution, duration),
                ClientRequestId = clientRequestId,
                Status = "submitting",
                InputPath = inputPath,
                InputUrl = ReadValue(request, "image_url"),
                InputFingerprint = ReadValue(request, "input_fingerprint"),
                AspectRatio = ReadValue(request, "aspect_ratio"),
                Prompt = prompt,
                Resolution = resolution,
                Duration = duration
            };
        }

        /// <summary>
        /// Rebuilds a submit request from a stored record, filling defaults when a field is null:
        /// duration "5", resolution "720" and aspect ratio "auto". A saved URL is sent as
        /// image_url. Otherwise the stored file path goes out as a multipart input_image with the
        /// video upload policy. The timeout is 300000 ms, which is five minutes.
        /// </summary>
        private static Dictionary<string, object> BuildRequestFromRecord(KlingVideoTaskRecord record)
        {
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                ["client_request_id"] = record.ClientRequestId,
                ["prompt"] = record.Prompt ?? "",
                ["duration"] = record.Duration ?? "5",
                ["resolution"] = record.Resolution ?? "720",
                ["input_fingerprint"] = record.InputFingerprint ?? "",
                ["aspect_ratio"] = record.AspectRatio ?? "auto",
                // 视频生成通常比静帧生图更慢；给恢复提交足够的等待时间。
                ["_TIMEOUT_"] = 300000
            };

            if (!string.IsNullOrWhiteSpace(record.InputUrl))
            {
                request["image_url"] = record.InputUrl;
            }
            else
            {
                request["_FILE_"] = new Dictionary<string, object>
                {
                    ["input_image"] = record.InputPath
                };
                request["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
                {
                    ["input_image"] = ImageUploadPolicies.Video
                };
            }

            return request;
        }

        /// <summary>
        /// Returns the SHA-256 of the file bytes as 64 lowercase hex characters. It returns an
        /// empty string when the path is blank, the file is missing, or the read throws. The file
        /// is opened with read sharing so other readers are not blocked.
        /// </summary>
        internal static string CreateInputFingerprint(string inputPath)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return "";
            }

            try
            {
                using (FileStream stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha256 = SHA256.Create())
                {
                    return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Kling input fingerprint unavailable; exception=" + ex.GetType().Name);
                return "";
            }
        }

        /// <summary>
        /// Picks whichever supported ratio is nearest to width divided by height. A 1920×1080 image
        /// gives 1.778, which matches 16:9 exactly. A 1000×1200 image gives 0.833, whose distances
        /// to 16:9, 9:16 and 1:1 are 0.944, 0.271 and 0.167, so 1:1 is chosen. A missing file, a
        /// non-positive size, or an exception gives "auto".
        /// </summary>
        internal static string ResolveInputAspectRatio(string inputPath)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return "auto";
            }

            try
            {
                System.Windows.Size size = ImageUtils.GetImageSize(inputPath);
                if (size.Width <= 0 || size.Height <= 0)
                {
                    return "auto";
                }

                double actual = size.Width / size.Height;
                Dictionary<string, double> supported = new Dictionary<string, double>
                {
                    ["16:9"] = 16.0 / 9.0,
                    ["9:16"] = 9.0 / 16.0,
                    ["1:1"] = 1
                };

                string best = "1:1";
                double bestDistance = double.MaxValue;
                foreach (KeyValuePair<string, double> item in supported)
                {
                    double distance = Math.Abs(actual - item.Value);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = item.Key;
                    }
                }

                return best;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Kling input aspect ratio unavailable; exception=" + ex.GetType().Name);
                return "auto";
            }
        }

        /// <summary>
        /// Reads the path only from the input_image entry of a dictionary stored under "_FILE_".
        /// Any other shape, or a null value, gives an empty string.
        /// </summary>
        private static string ReadInputPath(Dictionary<string, object> request)
        {
            object fileObject;
            if (request.TryGetValue("_FILE_", out fileObject) &&
                fileObject is Dictionary<string, object> filePayload &&
                filePayload.TryGetValue("input_image", out fileObject))
            {
                return fileObject?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// A missing key and a null value both come back as an empty string, never null.
        /// </summary>
        private static string ReadValue(Dictionary<string, object> request, string key)
        {
            object value;
            if (!request.TryGetValue(key, out value))
            {
                return "";
            }

            return value?.ToString() ?? "";
        }

        /// <summary>
        /// When the store has no record for this task id, it falls back to a clone of the current
        /// snapshot, writes the task id onto it, and saves that. This lets a poll started from an
        /// unsaved or deleted record recreate it. If neither source has a record, nothing is saved.
        /// </summary>
        private void UpdateTaskStatus(string taskId, string status, string resultUrl)
        {
            string userKey = RemoveBgTaskIdentity.GetCurrentUserKey();
            KlingVideoTaskRecord record = taskStore.FindByTaskId(userKey, taskId);
            if (record == null)
            {
                lock (stateLock)
                {
                    record = currentTask?.Clone();
                }
            }

            if (record == null)
            {
                return;
            }

            record.TaskId = taskId;
            record.Status = status ?? "";
            if (!string.IsNullOrWhiteSpace(resultUrl))
            {
                record.ResultUrl = resultUrl;
            }

            SaveTask(record);
            SetCurrentTask(record);
        }

        /// <summary>
        /// Removes the task under the account that is signed in when the call runs.
        /// </summary>
        private void RemoveTask(string taskId)
        {
            string userKey = RemoveBgTaskIdentity.GetCurrentUserKey();
            taskStore.RemoveByTaskId(userKey, taskId);
        }

        private void SaveTask(KlingVideoTaskRecord record)
        {
            if (record != null)
            {
                taskStore.Save(record);
            }
        }

        /// <summary>
        /// Stores the result of Clone rather than the caller's instance. A null record clears the
        /// snapshot.
        /// </summary>
        private void SetCurrentTask(KlingVideoTaskRecord record)
        {
            lock (stateLock)
            {
                currentTask = record?.Clone();
            }
        }

        /// <summary>
        /// Same swap-then-cancel pattern as StopPolling, but it installs a new source. It skips the
        /// cancel when the old and new sources are the same object, so a repeated call cannot
        /// cancel its own poll.
        /// </summary>
        private void ReplacePollingCancellation(CancellationTokenSource replacement)
        {
            CancellationTokenSource oldCancellation = null;
            lock (stateLock)
            {
                oldCancellation = pollingCancellation;
                pollingCancellation = replacement;
            }

            if (oldCancellation != null && !ReferenceEquals(oldCancellation, replacement))
            {
                try
                {
                    oldCancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Prefers msg.error, then msg. It falls back to a fixed generic message when both are
        /// blank or there is no response.
        /// </summary>
        private static string ReadApiError(ResponseData responseData)
        {
            string msg = responseData?.GetString("msg.error");
            if (string.IsNullOrWhiteSpace(msg) || msg == "")
            {
                msg = responseData?.GetString("msg");
            }

            return string.IsNullOrWhiteSpace(msg) || msg == "" ? "视频生成失败，请重试" : msg;
        }

        /// <summary>
        /// Only answers that are already errors can be transient. These are status 0 (no HTTP
        /// answer), any 5xx, 408 and 429. A 404, for example, returns false and is treated as
        /// final.
        /// </summary>
        internal static bool IsTransientFailure(ResponseData responseData)
        {
            if (responseData == null || !responseData.isError)
            {
                return false;
            }

            return responseData.HttpStatusCode == 0 ||
                   responseData.HttpStatusCode >= 500 ||
                   responseData.HttpStatusCode == 408 ||
                   responseData.HttpStatusCode == 429;
        }
    }
}
