using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// A history kept as a JSON list under the save folder's "history" folder, newest first, at most
    /// maxCount entries. A missing or unreadable file reads as an empty list; a failed save is traced.
    /// </summary>
    public sealed class JsonHistoryFile<T> where T : class
    {
        private readonly string fileName;
        private readonly int maxCount;
        private readonly object locker = new object();

        public JsonHistoryFile(string fileName, int maxCount)
        {
            this.fileName = fileName;
            this.maxCount = maxCount;
        }

        private string FilePath
        {
            // The save folder is read from Config on every access, so changing it moves where
            // history is read and written.
            get { return Path.Combine(Config.get().SaveImgPath, "history", fileName); }
        }

        public List<T> Load()
        {
            lock (locker)
            {
                try
                {
                    string path = FilePath;
                    if (File.Exists(path))
                    {
                        var items = JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path));
                        if (items != null)
                        {
                            // Null entries in the file are dropped rather than handed to callers.
                            items.RemoveAll(x => x == null);
                            return items;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(fileName + " load failed: " + ex.Message);
                }
                // This is also what comes back after a read or parse failure, so the next Add
                // overwrites an unreadable file with just the new item.
                return new List<T>();
            }
        }

        public void Add(T item)
        {
            lock (locker)
            {
                // Load takes the same lock again. Monitor is reentrant, so this does not deadlock.
                // The lock covers this instance only, not other instances using the same file.
                var items = Load();
                items.Insert(0, item);
                // With maxCount 50 and 50 stored, adding gives 51 and the oldest, at index 50, is
                // removed.
                if (items.Count > maxCount)
                {
                    items.RemoveRange(maxCount, items.Count - maxCount);
                }
                try
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JsonConvert.SerializeObject(items, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(fileName + " save failed: " + ex.Message);
                }
            }
        }
    }
}
