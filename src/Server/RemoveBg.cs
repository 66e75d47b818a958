/*
 * Prepares a local image for a background-removal upload and tracks remote tasks per user and
 * input. Prepare checks the file and detects JPEG or PNG from its header bytes. Small JPEG and PNG
 * files are sent as they are; anything else is scaled and re-encoded into a cache file until it
 * fits 2048 px and 10 MiB. Task records are keyed by SHA-256 hashes of the user and the input, and
 * are kept either in memory or in a JSON journal that is written through a temp file and expires
 * records after 30 days. RemoveWatermarkAPI submits a form and then polls every 2 s, up to 60
 * times; a generation counter and a cancel flag stop stale polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Prepare and EncodeWithinLimits throw this for missing, empty, unreadable or still-too-large
    /// images; its message is a user-facing prompt.
    /// </summary>
    internal sealed class RemoveBgImagePreparationException : Exception
    {
        public RemoveBgImagePreparationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Prepare either returns the original path or writes a re-encoded copy into the cache
    /// directory. The last constructor argument of PreparedRemoveBgImage is false for the original
    /// file and true for a new cache file.
    /// </summary>
    internal sealed class RemoveBgImagePreprocessor : IRemoveBgImagePreprocessor
    {
        /// <summary>
        /// Limit on the long side in pixels for passthrough and for encoding; for example,
        /// 4000x3000 gets scale 2048/4000 = 0.512, which gives 2048x1536.
        /// </summary>
        internal const int MaxLongSide = 2048;
        /// <summary>
        /// 10 MiB is 10,485,760 bytes; both the passthrough check and every encoding attempt
        /// compare the file length against it.
        /// </summary>
        internal const long MaxUploadBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Shrinking stops once an attempt's long side is at or below this, and EncodeWithinLimits
        /// then throws.
        /// </summary>
        private const int MinimumLongSide = 256;
        /// <summary>
        /// Created on demand in Prepare; each re-encode writes a new remove_bg_&lt;guid&gt; file
        /// here, and this class deletes one only when its encoding fails.
        /// </summary>
        private readonly string cacheDirectory;

        /// <summary>
        /// The default cache is a per-user folder under the local application data directory.
        /// </summary>
        public RemoveBgImagePreprocessor() : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AIDesktopTools", "cache"))
        {
        }

        internal RemoveBgImagePreprocessor(string cacheDirectory)
        {
            this.cacheDirectory = cacheDirectory;
        }

        public PreparedRemoveBgImage Prepare(string imagePath)
        {
            // Rejects null, blank or missing paths before anything is read.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                throw new RemoveBgImagePreparationException("原图文件不存在，请重新选择图片");
            }

            var source = new FileInfo(imagePath);
            // A zero-length file is rejected before any decoding is tried.
            if (source.Length <= 0)
            {
                throw new RemoveBgImagePreparationException("图片文件为空，请重新选择图片");
            }

            // The kind comes from the header bytes, not the extension, so a PNG file named .jpg is
            // handled as PNG.
            var kind = DetectImageKind(imagePath);
            var bitmap = ImageUtils.getImageSource(imagePath);
            // A null bitmap or one with a zero dimension means the file could not be decoded as an
            // image.
            if (bitmap == null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
            {
                throw new RemoveBgImagePreparationException(
                    "无法读取图片，请选择有效的 JPEG、PNG、WebP、GIF 或 AVIF 图片");
            }

            // Passthrough needs all three: JPEG or PNG, long side ≤ 2048 and size ≤ 10 MiB. A
            // 1920x1080 PNG of 3 MB passes; a 3000x2000 JPEG, or any WebP, GIF or AVIF, is
            // re-encoded.
            int longSide = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
            if ((kind == ImageKind.Jpeg || kind == ImageKind.Png) &&
                longSide <= MaxLongSide && source.Length <= MaxUploadBytes)
            {
                return new PreparedRemoveBgImage(
                    imagePath,
                    kind == ImageKind.Jpeg ? "input_image.jpg" : "input_image.png",
                    kind == ImageKind.Jpeg ? "image/jpeg" : "image/png",
                    bitmap.PixelWidth,
                    bitmap.PixelHeight,
                    false);
            }

            Directory.CreateDirectory(cacheDirectory);
            // Only JPEG sources are re-encoded as JPEG; PNG and every Other kind become PNG.
            bool encodeJpeg = kind == ImageKind.Jpeg;
            string extension = encodeJpeg ? ".jpg" : ".png";
            // A new GUID per call gives each preparation its own file, so two calls never write to
            // the same path.
            string outputPath = Path.Combine(cacheDirectory, "remove_bg_" + Guid.NewGuid().ToString("N") + extension);

            try
            {
                EncodedImageInfo encoded = EncodeWithinLimits(bitmap, outputPath, encodeJpeg);
                return new PreparedRemoveBgImage(
                    outputPath,
                    encodeJpeg ? "input_image.jpg" : "input_image.png",
                    encodeJpeg ? "image/jpeg" : "image/png",
                    encoded.Width,
                    encoded.Height,
                    true);
            }
            catch
            {
                // On any failure the partial cache file is removed; errors from the delete are
                // swallowed so that the bare throw rethrows the original exception with its stack.
                try
                {
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// These helpers expose the header detection; a file that cannot be read reports false.
        /// </summary>
        internal static bool IsJpegFile(string path)
        {
            return DetectImageKind(path) == ImageKind.Jpeg;
        }

        internal static bool IsPngFile(string path)
        {
            return DetectImageKind(path) == ImageKind.Png;
        }

        /// <summary>
        /// Makes up to 16 attempts. Each attempt scales, saves and checks the size. JPEG first
        /// steps quality down 90, 80, 70, 60, 50 at one scale; after that each shrink of 15% resets
        /// quality to 70 and steps down again. PNG has no quality setting, so every failed PNG
        /// attempt shrinks.
        /// </summary>
        private static EncodedImageInfo EncodeWithinLimits(
            BitmapSource source,
            string outputPath,
            bool encodeJpeg)
        {
            // The scale is capped at 1 so images are never enlarged; 5000x2500 gives 2048/5000 =
            // 0.4096, which is 2048x1024.
            double scale = Math.Min(1d, MaxLongSide / (double)Math.Max(source.PixelWidth, source.PixelHeight));
            int jpegQuality = 90;
            for (int attempt = 0; attempt < 16; attempt++)
            {
                // Math.Max(1, …) keeps extreme aspect ratios valid: a 2048x1 strip at scale 0.5
                // rounds to 0 (banker's rounding) and becomes 1.
                int targetWidth = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
                int targetHeight = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
                BitmapSource scaled = CreateScaledBitmap(source, targetWidth, targetHeight);
                // Every attempt overwrites the same outputPath, so only the last encoding remains
                // on disk.
                SaveBitmap(scaled, outputPath, encodeJpeg, jpegQuality);

                var output = new FileInfo(outputPath);
                // An empty output counts as a failed attempt as well as an oversized one.
                if (output.Length > 0 && output.Length <= MaxUploadBytes)
                {
                    return new EncodedImageInfo(targetWidth, targetHeight);
                }

                // Lowering JPEG quality is tried before shrinking, as long as the current quality
                // is above 55.
                if (encodeJpeg && jpegQuality > 55)
                {
                    jpegQuality -= 10;
                    continue;
                }

                // Reaching 256 px or less means shrinking further is not allowed, so the loop
                // gives up.
                if (Math.Max(targetWidth, targetHeight) <= MinimumLongSide)
                {
                    break;
                }

                // After a JPEG has dropped to quality 50, this raises it back to 70 for the
                // smaller size; for PNG the value is unused.
                scale *= 0.85;
                jpegQuality = Math.Max(jpegQuality, 70);
            }

            // Reached when the minimum size was hit or all 16 attempts produced files that were
            // still too large.
            throw new RemoveBgImagePreparationException("图片预处理后仍超过 10 MiB，请换一张尺寸更小的图片");
        }

        /// <summary>
        /// Returns the source itself when no resize is needed, for example on the first attempt for
        /// a 1500x1000 image that is over 10 MiB. Otherwise it returns a frozen WPF
        /// TransformedBitmap, which is immutable and can be used from any thread.
        /// </summary>
        private static BitmapSource CreateScaledBitmap(BitmapSource source, int targetWidth, int targetHeight)
        {
            if (source.PixelWidth == targetWidth && source.PixelHeight == targetHeight)
            {
                return source;
            }

            // The scale factors are computed per axis from the rounded targets, so the output
            // matches targetWidth and targetHeight rather than the raw scale.
            var transformed = new TransformedBitmap(
                source,
                new ScaleTransform(
                    targetWidth / (double)source.PixelWidth,
                    targetHeight / (double)source.PixelHeight));
            transformed.Freeze();
            return transformed;
        }

        private static void SaveBitmap(BitmapSource source, string outputPath, bool encodeJpeg, int jpegQuality)
        {
            BitmapEncoder encoder;
            if (encodeJpeg)
            {
                encoder = new JpegBitmapEncoder { QualityLevel = jpegQuality };
            }
            else
            {
                encoder = new PngBitmapEncoder();
            }

            // The JPEG path first passes the frame through ImageUtils.FlattenOnWhite; PNG frames
            // are encoded unchanged.
            encoder.Frames.Add(BitmapFrame.Create(encodeJpeg ? ImageUtils.FlattenOnWhite(source) : source));
            // FileMode.Create truncates the previous attempt's file, and FileShare.None blocks
            // other readers while it is written.
            using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(output);
            }
        }

        /// <summary>
        /// Reads at most 12 bytes and compares them with the JPEG start marker FF D8 FF and the
        /// 8-byte PNG signature. Shorter files, other formats and any I/O error all give Other.
        /// </summary>
        private static ImageKind DetectImageKind(string path)
        {
            try
            {
                byte[] header = new byte[12];
                int read;
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    read = input.Read(header, 0, header.Length);
                }

                if (read >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
                {
                    return ImageKind.Jpeg;
                }

                if (read >= 8 &&
                    header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 &&
                    header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A)
                {
                    return ImageKind.Png;
                }
            }
            catch
            {
            }

            return ImageKind.Other;
        }

        /// <summary>
        /// Holds the final pixel size of a successful encoding, which Prepare passes into the
        /// result.
        /// </summary>
        private sealed class EncodedImageInfo
        {
            public EncodedImageInfo(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; }
            public int Height { get; }
        }

        /// <summary>
        /// Other covers everything that is not JPEG or PNG, including WebP, GIF and AVIF, and those
        /// kinds are always re-encoded.
        /// </summary>
        private enum ImageKind
        {
            Other,
            Jpeg,
            Png
        }
    }

    /// <summary>
    /// Both stores use the UserKey and InputKey pair, compared case-insensitively, as the identity
    /// of a record. The stores overwrite UpdatedAtUtc on every save.
    /// </summary>
    internal sealed class RemoveBgTaskRecord
    {
        public string UserKey { get; set; } = "";
        public string InputKey { get; set; } = "";
        public string ClientRequestId { get; set; } = "";
        public string TaskId { get; set; } = "";
        public string Status { get; set; } = "";
        public string ResultPath { get; set; } = "";
        public string ResultUrl { get; set; } = "";
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Replaces null strings with empty ones; the stores keep and return only clones, so a
        /// caller editing a record does not change what is stored.
        /// </summary>
        public RemoveBgTaskRecord Clone()
        {
            return new RemoveBgTaskRecord
            {
                UserKey = UserKey ?? "",
                InputKey = InputKey ?? "",
                ClientRequestId = ClientRequestId ?? "",
                TaskId = TaskId ?? "",
                Status = Status ?? "",
                ResultPath = ResultPath ?? "",
                ResultUrl = ResultUrl ?? "",
                UpdatedAtUtc = UpdatedAtUtc
            };
        }
    }

    /// <summary>
    /// An in-process, lock-guarded list with the same replace-on-save rules as the file store, but
    /// with no retention cutoff and nothing written to disk.
    /// </summary>
    internal sealed class MemoryRemoveBgTaskStore : IRemoveBgTaskStore
    {
        private readonly object sync = new object();
        private readonly List<RemoveBgTaskRecord> records = new List<RemoveBgTaskRecord>();

        public RemoveBgTaskRecord Find(string userKey, string inputKey)
        {
            lock (sync)
            {
                // LastOrDefault returns the most recently added match, or null when none exists.
                return records.LastOrDefault(record => Same(record.UserKey, userKey) && Same(record.InputKey, inputKey))?.Clone();
            }
        }

        public RemoveBgTaskRecord FindByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                return records.LastOrDefault(record => Same(record.UserKey, userKey) && Same(record.TaskId, taskId))?.Clone();
            }
        }

        public void Save(RemoveBgTaskRecord record)
        {
            // A null record, or one with a blank UserKey or InputKey, is dropped without any
            // error.
            if (!IsValid(record))
            {
                return;
            }

            lock (sync)
            {
                // Removing existing matches first keeps at most one record for each user and input
                // pair.
                records.RemoveAll(existing => Same(existing.UserKey, record.UserKey) && Same(existing.InputKey, record.InputKey));
                var clone = record.Clone();
                clone.UpdatedAtUtc = DateTime.UtcNow;
                records.Add(clone);
            }
        }

        public void Remove(string userKey, string inputKey)
        {
            lock (sync)
            {
                records.RemoveAll(record => Same(record.UserKey, userKey) && Same(record.InputKey, inputKey));
            }
        }

        public void RemoveByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                // Removes every record of the user that carries this TaskId, even when several
                // inputs share it.
                records.RemoveAll(record => Same(record.UserKey, userKey) && Same(record.TaskId, taskId));
            }
        }

        private static bool IsValid(RemoveBgTaskRecord record)
        {
            return record != null && !string.IsNullOrWhiteSpace(record.UserKey) && !string.IsNullOrWhiteSpace(record.InputKey);
        }

        private static bool Same(string left, string right)
        {
            // Null and empty compare equal, and case is ignored, so "ABC" matches "abc".
            return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Every call reads the whole JSON journal under this instance's lock, changes the list, and
    /// writes it back. There is no in-memory copy, so instances that share a path see each other's
    /// changes only through the file.
    /// </summary>
    internal sealed class FileRemoveBgTaskStore : IRemoveBgTaskStore
    {
        /// <summary>
        /// Records whose UpdatedAtUtc is older than 30 days are dropped on every read, so they
        /// disappear from the file on the next write.
        /// </summary>
        private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
        private static readonly System.Text.Encoding Utf8WithoutBom =
            new System.Text.UTF8Encoding(false);
        private readonly string journalPath;
        private readonly object sync = new object();

        /// <summary>
        /// The one process-wide instance; using it keeps every access behind a single lock.
        /// </summary>
        internal static FileRemoveBgTaskStore Shared { get; } = new FileRemoveBgTaskStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AIDesktopTools", "remove_bg_tasks.json"));

        internal FileRemoveBgTaskStore(string journalPath)
        {
            this.journalPath = journalPath ?? throw new ArgumentNullException("journalPath");
        }

        public RemoveBgTaskRecord Find(string userKey, string inputKey)
        {
            lock (sync)
            {
                return ReadRecords().LastOrDefault(record =>
                    Same(record.UserKey, userKey) && Same(record.InputKey, inputKey))?.Clone();
            }
        }

        public RemoveBgTaskRecord FindByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                return ReadRecords().LastOrDefault(record =>
                    Same(record.UserKey, userKey) && Same(record.TaskId, taskId))?.Clone();
            }
        }

        public void Save(RemoveBgTaskRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.UserKey) ||
                string.IsNullOrWhiteSpace(record.InputKey))
            {
                return;
            }

            lock (sync)
            {
                List<RemoveBgTaskRecord> records = ReadRecords();
                records.RemoveAll(existing =>
                    Same(existing.UserKey, record.UserKey) && Same(existing.InputKey, record.InputKey));
                RemoveBgTaskRecord clone = record.Clone();
                clone.UpdatedAtUtc = DateTime.UtcNow;
                records.Add(clone);
                WriteRecords(records);
            }
        }

        public void Remove(string userKey, string inputKey)
        {
            lock (sync)
            {
                List<RemoveBgTaskRecord> records = ReadRecords();
                // The file is rewritten only when at least one record was removed.
                if (records.RemoveAll(record =>
                    Same(record.UserKey, userKey) && Same(record.InputKey, inputKey)) > 0)
                {
                    WriteRecords(records);
                }
            }
        }

        public void RemoveByTaskId(string userKey, string taskId)
        {
            lock (sync)
            {
                List<RemoveBgTaskRecord> records = ReadRecords();
                if (records.RemoveAll(record =>
                    Same(record.UserKey, userKey) && Same(record.TaskId, taskId)) > 0)
                {
                    WriteRecords(records);
                }
            }
        }

        /// <summary>
        /// Merges the main journal with any leftover .tmp file from an interrupted write, drops
        /// invalid and expired records, and keeps the newest record for each pair. Example: main
        /// holds a pair saved at 10:00 and .tmp holds the same pair at 10:05, so the 10:05 record
        /// wins. The newline separator keeps "a"+"bc" distinct from "ab"+"c".
        /// </summary>
        private List<RemoveBgTaskRecord> ReadRecords()
        {
            var loaded = new List<RemoveBgTaskRecord>();
            if (TryReadRecords(journalPath, out List<RemoveBgTaskRecord> mainRecords))
            {
                loaded.AddRange(mainRecords);
            }

            if (TryReadRecords(journalPath + ".tmp", out List<RemoveBgTaskRecord> pendingRecords))
            {
                loaded.AddRange(pendingRecords);
            }

            DateTime cutoff = DateTime.UtcNow.Subtract(Retention);
            return loaded.Where(record => record != null &&
                    !string.IsNullOrWhiteSpace(record.UserKey) &&
                    !string.IsNullOrWhiteSpace(record.InputKey) &&
                    record.UpdatedAtUtc >= cutoff)
                .GroupBy(record => record.UserKey + "\n" + record.InputKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(record => record.UpdatedAtUtc).First())
                .ToList();
        }

        /// <summary>
        /// Returns false with an empty list when the file is missing or cannot be read or parsed.
        /// JSON that is the literal null gives true and an empty list.
        /// </summary>
        private static bool TryReadRecords(
            string path,
            out List<RemoveBgTaskRecord> records)
        {
            records = new List<RemoveBgTaskRecord>();
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                string raw = File.ReadAllText(path, Utf8WithoutBom);
                records = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RemoveBgTaskRecord>>(raw)
                    ?? new List<RemoveBgTaskRecord>();
                return true;
            }
            catch
            {
                records = new List<RemoveBgTaskRecord>();
                return false;
            }
        }

        /// <summary>
        /// Writes the full list to .tmp, then moves it over the journal. File.Replace is used when
        /// the journal exists and File.Move when it does not. If that fails, the temp file is
        /// copied over the journal and then deleted. If the copy also throws, the .tmp file
        /// remains, and the next ReadRecords merges it.
        /// </summary>
        private void WriteRecords(List<RemoveBgTaskRecord> records)
        {
            string directory = Path.GetDirectoryName(journalPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tmpPath = journalPath + ".tmp";
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(
                records ?? new List<RemoveBgTaskRecord>(),
                Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(tmpPath, json, Utf8WithoutBom);
            try
            {
                if (File.Exists(journalPath))
                {
                    File.Replace(tmpPath, journalPath, null);
                }
                else
                {
                    File.Move(tmpPath, journalPath);
                }
            }
            catch
            {
                File.Copy(tmpPath, journalPath, true);
                File.Delete(tmpPath);
            }
        }

        private static bool Same(string left, string right)
        {
            return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Turns the user identity and the input identity into lowercase SHA-256 hex strings that serve
    /// as store keys. The prefixes "account:", "device:", "token:" and "input:" keep equal raw
    /// values from different sources apart.
    /// </summary>
    internal static class RemoveBgTaskIdentity
    {
        /// <summary>
        /// Priority is account (trimmed and lowercased), then device id (trimmed), then token (used
        /// as is). With none of these it returns "", which both stores refuse to save.
        /// </summary>
        internal static string GetCurrentUserKey()
        {
            string account = Config.@get()?.UserBaseInfo?.Account ?? "";
            if (!string.IsNullOrWhiteSpace(account))
            {
                return Hash("account:" + account.Trim().ToLowerInvariant());
            }

            string deviceId = Config.@get()?.UserBaseInfo?.DeviceId ?? "";
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                return Hash("device:" + deviceId.Trim());
            }

            string token = Config.@get()?.UserBaseInfo?.Token ?? "";
            return string.IsNullOrWhiteSpace(token) ? "" : Hash("token:" + token);
        }

        internal static string CreateInputKey(string inputIdentity)
        {
            string normalized = NormalizeInputIdentity(inputIdentity);
            // Blank input gives "" instead of a hash, so such records cannot be saved.
            return string.IsNullOrEmpty(normalized) ? "" : Hash("input:" + normalized);
        }

        /// <summary>
        /// An http or https URL becomes its AbsoluteUri, with the path's case kept. Anything else
        /// becomes an uppercased full path, resolved against the current directory, so
        /// "c:\img\A.png" and "C:\IMG\a.png" match. If GetFullPath throws, the trimmed and
        /// uppercased input is used instead.
        /// </summary>
        internal static string NormalizeInputIdentity(string inputIdentity)
        {
            string value = (inputIdentity ?? "").Trim();
            if (value.Length == 0)
            {
                return "";
            }

            if (Uri.TryCreate(value, UriKind.Absolute, out Uri uri) &&
                (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                return uri.AbsoluteUri;
            }

            try
            {
                return Path.GetFullPath(value).ToUpperInvariant();
            }
            catch
            {
                return value.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, two per byte.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? ""));
                var builder = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte current in hash)
                {
                    builder.Append(current.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Predictions submits the job; Query then polls until success, failure, cancellation or
    /// timeout, and SendStatus reports progress. queryCount, isCancelled and queryGeneration are
    /// shared by all polls, so ResetQueryCount must be called before each new task.
    /// </summary>
    public class RemoveWatermarkAPI
    {
        private const string API_BASE = "https://obnorex.ai/api/winbflabs";
        /// <summary>
        /// 60 polls at 2 s apart give about 120 s of waiting, plus request time.
        /// </summary>
        private const int MAX_QUERY_TIMES = 60; // 最多查询次数；轮询本身等待 2 秒
        private HttpUtils httpUtils;
        private int queryCount = 0;
        private volatile bool isCancelled = false;
        /// <summary>
        /// Each reset increments this value; polls capture it, so callbacks and sleeping threads
        /// from an earlier task see a different value and stop.
        /// </summary>
        private volatile int queryGeneration = 0;

        public RemoveWatermarkAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 重置查询计数器（用于重新开始任务）
        /// </summary>
        public void ResetQueryCount()
        {
            queryCount = 0;
            // Invalidates polls still in flight before the cancel flag is cleared.
            queryGeneration++;
            isCancelled = false;
        }

        /// <summary>
        /// 取消正在进行的轮询
        /// </summary>
        public void CancelQuery()
        {
            // Only sets the flag. A request already in flight still completes, but its callback
            // returns without invoking responseEvent.
            isCancelled = true;
        }

        /// <summary>
        /// 提交去水印任务，参数：
        /// form_data["input_image"]: 图片地址
        /// </summary>
        /// <param name="form_data"></param>
        public void Predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 添加 token
            if (Config.@get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.@get().UserBaseInfo.Token))
            {
                // The token is added to the form only when one is configured.
                form_data["token"] = Config.@get().UserBaseInfo.Token;
            }
            
            // 添加固定的 mode 参数
            form_data["mode"] = "flux_1.0_fast";
            // Assigns the ImageUploadPolicies.EditPng1024 policy to the input_image field; the log
            // loop below skips this entry and the token.
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                ["input_image"] = ImageUploadPolicies.EditPng1024
            };

            // 详细日志：输出所有发送的参数
            Trace.WriteLine("=== RemoveWatermark predictions 请求数据 ===");
            foreach (var item in form_data)
            {
                if (item.Key != "token" && item.Key != "_IMAGE_POLICIES_")
                {
                    // For file entries only the file name, whether the file exists and its size
                    // are logged, not the full path.
                    if (item.Key == "_FILE_" && item.Value is Dictionary<string, object> files)
                    {
                        Trace.WriteLine("  " + item.Key + " (文件字典):");
                        foreach (var file in files)
                        {
                            string path = file.Value?.ToString() ?? "null";
                            bool exists = File.Exists(path);
                            long size = exists ? new FileInfo(path).Length : 0;
                            Trace.WriteLine($"    - {file.Key}: {Path.GetFileName(path)} " +
                                $"(存在={exists}, 大小={size} bytes)");
                        }
                    }
                    else
                    {
                        Trace.WriteLine($"  {item.Key}: {item.Value}");
                    }
                }
            }
            Trace.WriteLine("==============================================");

            httpUtils.PostForm("/flux_1_fast", form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("RemoveWatermark predictions 响应: " + resp.RawData);
                // The callback runs on whatever thread HttpUtils calls it on; nothing here
                // switches to the main thread.
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 轮询查询任务状态
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="responseEvent">完成时的回调</param>
        public void Query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 检查是否已被取消
            if (isCancelled)
            {
                Trace.WriteLine($"⚠ RemoveWatermark query: 已被取消，跳过本轮轮询, task_id={id}");
                return;
            }

            // The counter goes up before the timeout check, so the 61st call is the one that times
            // out.
            queryCount++;
            // Captured before the request so that the response handler can detect a
            // ResetQueryCount that happens while the request is in flight.
            int generation = queryGeneration;

            // 超时判断（默认最多查询 60 次）
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine($"❌ RemoveWatermark query: 查询超时");
                SendStatus("任务超时，请重试");

                var timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务超时，请重试";

                // On timeout, the error dialog and the callback both run on the main thread.
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error("任务超时，请重试");
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            Dictionary<string, string> query_data = new Dictionary<string, string>
            {
                { "id", id }
            };

            // 添加 token（可选）
            if (Config.@get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.@get().UserBaseInfo.Token))
            {
                query_data["token"] = Config.@get().UserBaseInfo.Token;
            }

            httpUtils.Post("/query", query_data, responseData =>
            {
                // 检查是否已被取消（防止回调执行时已经停止）
                if (isCancelled || generation != queryGeneration)
                {
                    return;
                }

                Trace.WriteLine("RemoveWatermark query 响应: " + responseData.RawData);

                // 1️⃣ 检查服务器响应是否有效
                if (responseData.RawData == null || responseData.RawData.Length == 0)
                {
                    Trace.WriteLine("❌ RemoveWatermark query: 服务器无响应");
                    SendStatus("服务器无响应，请重试");
                    responseData.isError = true;
                    responseData.ErrorInfo = "服务器无响应，请重试";

                    SysUtils.RunOnMain(() =>
                    {
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }

                // 2️⃣ 检查消息结果状态（业务层错误）
                if (responseData.IsError(resp2 => !resp2.GetString("msg.status").Equals("succeeded")))
                {
                    // 不是成功状态，继续轮询
                    string status = responseData.GetString("msg.status");
                    
                    // 如果状态为空或未知，也继续轮询（给服务器时间处理）
                    if (status.Length == 0)
                    {
                        status = "processing";
                    }

                    if (status.Equals("starting") || status.Equals("processing"))
                    {
                        // 显示处理中状态消息
                        SendStatus("去水印处理中，请稍后...");
                        
                        // Each "starting" or "processing" round starts a new guarded thread that
                        // sleeps 2 s and then calls Query again; the cancel and generation checks
                        // are repeated after the sleep.
                        ThreadUtils.StartGuarded(() =>
                        {
                            // 处理中，继续轮询
                            Thread.Sleep(2000);

                            // 轮询前再次检查是否已被取消
                            if (isCancelled || generation != queryGeneration)
                            {
                                return;
                            }

                            Query(id, responseEvent);
                        }, "RemoveWatermark");
                        return;
                    }
                    else if (status.Equals("failed"))
                    {
                        SendStatus("处理失败");
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                        if (string.IsNullOrEmpty(responseData.ErrorInfo))
                        {
                            responseData.ErrorInfo = "处理失败，请重试";
                        }
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error(responseData.ErrorInfo);
                        });
                    }
                    else if (status.Equals("canceled"))
                    {
                        SendStatus("任务已取消");
                        responseData.isError = true;
                        responseData.ErrorInfo = "任务已取消";
                    }
                    
                    // Failed, canceled and any other unrecognised status all reach the callback
                    // here; for unrecognised statuses ErrorInfo is not set.
                    responseEvent?.Invoke(responseData);
                }
                else
                {
                    // 任务完成
                    responseEvent?.Invoke(responseData);
                }
            });
        }

        /// <summary>
        /// 发送状态消息到画布
        /// </summary>
        public void SendStatus(string msg)
        {
            // Broadcasts the message with api_name "RemoveWatermarkAPI" so that listeners can tell
            // which API sent the status.
            GeningStatusData geningStatusData = new GeningStatusData();
            geningStatusData.api_name = "RemoveWatermarkAPI";
            geningStatusData.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = geningStatusData
            });
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        /// <param name="url"></param>
        /// <param name="save_path">保存路径</param>
        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Delegates directly to HttpUtils; the URL is not checked here.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
