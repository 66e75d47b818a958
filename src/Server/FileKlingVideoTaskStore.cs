/*
 * Persists Kling video task records as one JSON array on disk, keyed by user key plus request key
 * and compared case-insensitively. Every public call takes the instance lock and loads the whole
 * journal through ReadRecords. It then either answers from that list or changes it and rewrites it
 * through WriteRecords, so no records are held in memory between calls. ReadRecords merges the
 * main file with any leftover .tmp file, drops entries past the retention window and keeps only
 * the newest entry per key, so each write also purges expired and duplicate records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace AIDesktopTools.Server
{
    internal sealed class FileKlingVideoTaskStore : IKlingVideoTaskStore
    {
        /// <summary>
        /// Records whose UpdatedAtUtc is older than this are skipped on read and disappear at the
        /// next write. For example, on day 40 the cutoff is day 10.
        /// </summary>
        private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
        /// <summary>
        /// The reader and the writer both use this encoding, so the journal is written and read
        /// without a byte order mark.
        /// </summary>
        private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);
        private readonly string journalPath;
        private readonly object sync = new object();

        /// <summary>
        /// Process-wide instance whose journal sits in an AIDesktopTools folder under the user's
        /// local application data.
        /// </summary>
        internal static FileKlingVideoTaskStore Shared { get; } = new FileKlingVideoTaskStore(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AIDesktopTools",
                "kling_video_tasks.json"));

        internal FileKlingVideoTaskStore(string journalPath)
        {
            this.journalPath = journalPath ?? throw new ArgumentNullException(nameof(journalPath));
        }

        public KlingVideoTaskRecord Find(string userKey, string requestKey)
        {
            // LastOrDefault only breaks ties, because ReadRecords already leaves at most one
            // record per user and request key.
            lock (sync)
                return ReadRecords()
                    .LastOrDefault(item =>
                        Same(item.UserKey, userKey) &&
                        Same(item.RequestKey, requestKey))
                    ?.Clone();
        }

        public KlingVideoTaskRecord FindByTaskId(string userKey, string taskId)
        {
            lock (sync)
                return ReadRecords()
                    .LastOrDefault(item =>
                        Same(item.UserKey, userKey) &&
                        Same(item.TaskId, taskId))
                    ?.Clone();
        }

        public KlingVideoTaskRecord FindLatestPending(string userKey)
        {
            // Any status other than failed or acknowledged counts as pending, null included. The
            // newest such record by UpdatedAtUtc wins.
            lock (sync)
                return ReadRecords()
                    .Where(item => Same(item.UserKey, userKey) && IsPending(item.Status))
                    .OrderByDescending(item => item.UpdatedAtUtc)
                    .FirstOrDefault()
                    ?.Clone();
        }

        public void Save(KlingVideoTaskRecord record)
        {
            // Records lacking either key are dropped silently, as ReadRecords would filter them
            // out anyway.
            if (record == null || string.IsNullOrWhiteSpace(record.UserKey) ||
                string.IsNullOrWhiteSpace(record.RequestKey))
                return;

            lock (sync)
            {
                var records = ReadRecords();
                // Removing first keeps a single record per key, even when the caller uses
                // different casing for the keys.
                records.RemoveAll(item =>
                    Same(item.UserKey, record.UserKey) &&
                    Same(item.RequestKey, record.RequestKey));

                var clone = record.Clone();
                // The save time is stamped on the clone rather than on the caller's object, and it
                // restarts this record's retention window.
                clone.UpdatedAtUtc = DateTime.UtcNow;
                records.Add(clone);
                WriteRecords(records);
            }
        }

        public void Remove(string userKey, string requestKey)
        {
            lock (sync)
            {
                var records = ReadRecords();
                // The file is rewritten only when something matched. After a miss the disk is left
                // untouched, expired entries included.
                if (records.RemoveAll(item =>
                        Same(item.UserKey, userKey) &&
                        Same(item.RequestKey, requestKey)) > 0)
                    WriteRecords(records);
            }
        }

        public void RemoveByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                var records = ReadRecords();
                // Every record of this user with that task id is removed, whatever its request
                // key.
                if (records.RemoveAll(item =>
                        Same(item.UserKey, userKey) &&
                        Same(item.TaskId, taskId)) > 0)
                    WriteRecords(records);
            }
        }

        private List<KlingVideoTaskRecord> ReadRecords()
        {
            var loaded = new List<KlingVideoTaskRecord>();
            // A .tmp file is left behind only when WriteRecords fails after writing it, so its
            // records are merged in to keep that last write.
            if (TryReadRecords(journalPath, out var primary))
                loaded.AddRange(primary);
            if (TryReadRecords(journalPath + ".tmp", out var temporary))
                loaded.AddRange(temporary);

            var cutoff = DateTime.UtcNow.Subtract(Retention);
            return loaded
                .Where(item =>
                    item != null &&
                    !string.IsNullOrWhiteSpace(item.UserKey) &&
                    !string.IsNullOrWhiteSpace(item.RequestKey) &&
                    item.UpdatedAtUtc >= cutoff)
                .GroupBy(item => item.UserKey + "\n" + item.RequestKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.UpdatedAtUtc).First())
                .ToList();
        }

        private static bool TryReadRecords(string path, out List<KlingVideoTaskRecord> records)
        {
            records = new List<KlingVideoTaskRecord>();
            // A missing file and unreadable or malformed JSON both give false and an empty list,
            // so a corrupt journal reads as empty instead of throwing.
            if (!File.Exists(path))
                return false;

            try
            {
                // A file holding the JSON literal null deserializes to null and becomes an empty
                // list.
                records = JsonConvert.DeserializeObject<List<KlingVideoTaskRecord>>(
                              File.ReadAllText(path, Utf8WithoutBom)) ??
                          new List<KlingVideoTaskRecord>();
                return true;
            }
            catch
            {
                records = new List<KlingVideoTaskRecord>();
                return false;
            }
        }

        private void WriteRecords(List<KlingVideoTaskRecord> records)
        {
            var directory = Path.GetDirectoryName(journalPath);
            // For a bare file name GetDirectoryName returns an empty result, and there is no
            // folder to create.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var temporaryPath = journalPath + ".tmp";
            var json = JsonConvert.SerializeObject(
                records ?? new List<KlingVideoTaskRecord>(),
                Formatting.Indented);
            // The full array goes to the .tmp file first, so the main journal is swapped only once
            // the new content is completely on disk.
            File.WriteAllText(temporaryPath, json, Utf8WithoutBom);

            try
            {
                // File.Replace needs an existing target and Move needs a missing one, hence the
                // split. Passing null keeps no backup copy.
                if (File.Exists(journalPath))
                    File.Replace(temporaryPath, journalPath, null);
                else
                    File.Move(temporaryPath, journalPath);
            }
            catch
            {
                // If the swap throws, copying over the journal is the fallback. Should the copy
                // fail too, the exception leaves the .tmp file behind, and ReadRecords later
                // merges it.
                File.Copy(temporaryPath, journalPath, true);
                File.Delete(temporaryPath);
            }
        }

        private static bool Same(string left, string right)
        {
            // Null and empty compare equal, so Same(null, "") is true.
            return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPending(string status)
        {
            return !string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(status, "acknowledged", StringComparison.OrdinalIgnoreCase);
        }
    }
}
