/*
 * Keeps Kling video task records in memory, keyed by user and request. KlingVideoTaskRecord holds
 * one task's identifiers, inputs, status and result address, and Clone copies it with nulls turned
 * into empty strings. The store guards one list with a lock and hands out and stores only clones,
 * so callers never share an instance with the list. Keys are matched ignoring case, with null
 * treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIDesktopTools.Server
{
    internal sealed class KlingVideoTaskRecord
    {
        public string UserKey { get; set; } = "";
        public string RequestKey { get; set; } = "";
        public string ClientRequestId { get; set; } = "";
        public string TaskId { get; set; } = "";
        public string Status { get; set; } = "";
        public string InputPath { get; set; } = "";
        public string InputUrl { get; set; } = "";
        public string InputFingerprint { get; set; } = "";
        public string AspectRatio { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string Duration { get; set; } = "";
        public string ResultUrl { get; set; } = "";
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Copies field by field. Every string comes back non-null, and UpdatedAtUtc is copied as
        /// is.
        /// </summary>
        public KlingVideoTaskRecord Clone()
        {
            return new KlingVideoTaskRecord
            {
                UserKey = UserKey ?? "",
                RequestKey = RequestKey ?? "",
                ClientRequestId = ClientRequestId ?? "",
                TaskId = TaskId ?? "",
                Status = Status ?? "",
                InputPath = InputPath ?? "",
                InputUrl = InputUrl ?? "",
                InputFingerprint = InputFingerprint ?? "",
                AspectRatio = AspectRatio ?? "",
                Prompt = Prompt ?? "",
                Resolution = Resolution ?? "",
                Duration = Duration ?? "",
                ResultUrl = ResultUrl ?? "",
                UpdatedAtUtc = UpdatedAtUtc
            };
        }
    }

    internal sealed class MemoryKlingVideoTaskStore : IKlingVideoTaskStore
    {
        /// <summary>
        /// Every read and write of records holds this lock.
        /// </summary>
        private readonly object sync = new object();
        private readonly List<KlingVideoTaskRecord> records = new List<KlingVideoTaskRecord>();

        /// <summary>
        /// Returns a copy, or null if nothing matches. A null, empty or blank requestKey finds
        /// nothing, because Save rejects blank request keys.
        /// </summary>
        public KlingVideoTaskRecord Find(string userKey, string requestKey)
        {
            lock (sync)
            {
                return records.LastOrDefault(item =>
                    Same(item.UserKey, userKey) && Same(item.RequestKey, requestKey))?.Clone();
            }
        }

        /// <summary>
        /// Several requests may carry the same task id. The last one added wins, which is the one
        /// saved most recently.
        /// </summary>
        public KlingVideoTaskRecord FindByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                return records.LastOrDefault(item =>
                    Same(item.UserKey, userKey) && Same(item.TaskId, taskId))?.Clone();
            }
        }

        /// <summary>
        /// Pending means any status except failed or acknowledged in any case, so empty, null and
        /// succeeded count as pending. The record with the newest UpdatedAtUtc wins.
        /// </summary>
        public KlingVideoTaskRecord FindLatestPending(string userKey)
        {
            lock (sync)
            {
                return records
                    .Where(item => Same(item.UserKey, userKey) && IsPending(item.Status))
                    .OrderByDescending(item => item.UpdatedAtUtc)
                    .FirstOrDefault()?
                    .Clone();
            }
        }

        /// <summary>
        /// A null record, or one with a blank UserKey or RequestKey, is dropped without notice.
        /// Otherwise any record for the same user and request is replaced, so at most one exists
        /// per pair. The stored copy is stamped with the current UTC time, ignoring the caller's
        /// UpdatedAtUtc.
        /// </summary>
        public void Save(KlingVideoTaskRecord record)
        {
            if (!IsValid(record))
                return;

            lock (sync)
            {
                records.RemoveAll(item =>
                    Same(item.UserKey, record.UserKey) && Same(item.RequestKey, record.RequestKey));
                var copy = record.Clone();
                copy.UpdatedAtUtc = DateTime.UtcNow;
                records.Add(copy);
            }
        }

        public void Remove(string userKey, string requestKey)
        {
            lock (sync)
            {
                records.RemoveAll(item =>
                    Same(item.UserKey, userKey) && Same(item.RequestKey, requestKey));
            }
        }

        /// <summary>
        /// Removes every record of that user with this task id, across all requests.
        /// </summary>
        public void RemoveByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                records.RemoveAll(item =>
                    Same(item.UserKey, userKey) && Same(item.TaskId, taskId));
            }
        }

        private static bool IsValid(KlingVideoTaskRecord record)
        {
            return record != null &&
                   !string.IsNullOrWhiteSpace(record.UserKey) &&
                   !string.IsNullOrWhiteSpace(record.RequestKey);
        }

        /// <summary>
        /// Null equals empty and case is ignored, e.g. Same(null, "") and Same("AB", "ab") are both
        /// true.
        /// </summary>
        private static bool Same(string left, string right)
        {
            return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPending(string status)
        {
            return !string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(status, "acknowledged", StringComparison.OrdinalIgnoreCase);
        }
    }
}
