/*
 * Wraps one native SQLite connection, reached through P/Invoke and shared by every instance
 * through static fields. The first constructor opens a database file, trying the program folder
 * first and then a per-user local application data folder. It then creates the chat round and
 * history tables and their indexes once, and adds a column to history tables that lack it.
 * Statements run through sqlite3_exec: query results come back as a DataTable of strings, and
 * errors appear in a message box with a failure value returned instead of an exception.
 * CloseDatabase releases the handle so a later constructor can reopen it.
 */
using System.Data;
using System.IO;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.Encodings.Web;

namespace AIDesktopTools.Utils
{
    public class SQLiteHelper
    {
        /// <summary>
        /// Static, so every instance shares one connection. IntPtr.Zero means the database is not
        /// open, and each query method then returns its failure value.
        /// </summary>
        private static IntPtr db;
        /// <summary>
        /// Serialises the open-and-initialise step in the constructor.
        /// </summary>
        private static readonly object dbLock = new object();
        /// <summary>
        /// Set only after every schema statement succeeds, so a failed initialisation is retried on
        /// the next construction; CloseDatabase resets it.
        /// </summary>
        private static bool schemaInitialized = false;

        /// <summary>
        /// Matches sqlite3_exec's row callback: values and columnNames point to arrays of
        /// columnCount native string pointers, and a nonzero return aborts the statement.
        /// </summary>
        public delegate int SQLiteCallback(IntPtr data, int columnCount, IntPtr values, IntPtr columnNames);

        /// <summary>
        /// Where no sqlite3.dll ships beside the program, the system's own SQLite is used:
        /// winsqlite3.dll on Windows, libsqlite3 elsewhere.
        /// </summary>
        static SQLiteHelper()
        {
            // Only the sqlite3.dll import is redirected; returning IntPtr.Zero for other names
            // leaves them to default resolution. The normal search runs first, so a library
            // bundled with the program wins over the system one.
            NativeLibrary.SetDllImportResolver(typeof(SQLiteHelper).Assembly, (name, assembly, path) =>
            {
                if (name != "sqlite3.dll")
                {
                    return IntPtr.Zero;
                }
                if (NativeLibrary.TryLoad(name, assembly, path, out IntPtr handle))
                {
                    return handle;
                }
                string system = OperatingSystem.IsWindows() ? "winsqlite3.dll" : "libsqlite3.so.0";
                return NativeLibrary.TryLoad(system, out handle) ? handle : IntPtr.Zero;
            });
        }

        /// <summary>
        /// The filename is marshalled as UTF-8, so paths with non-ASCII characters reach SQLite
        /// intact.
        /// </summary>
        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out IntPtr db, int flags, IntPtr zVfs);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open(string dbName, out IntPtr db);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close(IntPtr db);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_exec(IntPtr db, string sql, SQLiteCallback callback, IntPtr param, out IntPtr errMsg);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errmsg(IntPtr db);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long sqlite3_last_insert_rowid(IntPtr db);

        /// <summary>
        /// Replaced by the path that TryOpenDatabase actually opens.
        /// </summary>
        private string db_name = AppDomain.CurrentDomain.BaseDirectory + @"\aitools.db";
        private const int SQLITE_OPEN_READWRITE = 0x00000002;
        private const int SQLITE_OPEN_CREATE = 0x00000004;

        /// <summary>
        /// If an earlier instance already opened the connection, this only ensures the schema. When
        /// opening fails, the error is shown and no connection is made, so the query methods return
        /// null or -1.
        /// </summary>
        public SQLiteHelper()
        {
            lock (dbLock)
            {
                string openError;
                if (db == IntPtr.Zero && !TryOpenDatabase(out openError))
                {
                    MessageBoxUtils.HCError($"无法打开数据库,因为：{openError}", "警告");
                    return;
                }

                EnsureSchema();
            }
        }

        /// <summary>
        /// Tries the install folder first and the local application data folder second, skipping
        /// the second when the two paths are equal. The first successful open wins and is stored in
        /// the shared handle. Otherwise errorMsg holds the last failure's message, or a generic one
        /// if none was captured.
        /// </summary>
        private bool TryOpenDatabase(out string errorMsg)
        {
            errorMsg = "";
            List<string> candidatePaths = new List<string>();
            string installDbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aitools.db");
            string localAppDataDbPath = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIDesktopTools"),
                "aitools.db");

            candidatePaths.Add(installDbPath);
            if (!string.Equals(installDbPath, localAppDataDbPath, StringComparison.OrdinalIgnoreCase))
            {
                candidatePaths.Add(localAppDataDbPath);
            }

            foreach (string candidatePath in candidatePaths)
            {
                try
                {
                    string dbDir = Path.GetDirectoryName(candidatePath);
                    if (!string.IsNullOrWhiteSpace(dbDir) && !Directory.Exists(dbDir))
                    {
                        Directory.CreateDirectory(dbDir);
                    }

                    // READWRITE | CREATE (0x2 | 0x4 = 6) creates the file if it is missing. If the
                    // folder cannot be written, this call or CreateDirectory fails, and the next
                    // candidate is tried.
                    if (sqlite3_open_v2(candidatePath, out db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, IntPtr.Zero) == 0)
                    {
                        db_name = candidatePath;
                        return true;
                    }

                    // SQLite can hand back a handle even when opening fails, so the message is
                    // read from that handle and the handle is closed before the next try.
                    errorMsg = Marshal.PtrToStringAnsi(sqlite3_errmsg(db));
                    if (db != IntPtr.Zero)
                    {
                        sqlite3_close(db);
                        db = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                }
            }

            if (string.IsNullOrWhiteSpace(errorMsg))
            {
                errorMsg = "unknown sqlite open error";
            }

            return false;
        }

        private void EnsureSchema()
        {
            // Runs once per open connection; later instances skip it.
            if (db == IntPtr.Zero || schemaInitialized)
            {
                return;
            }

            string roundSql =
                @"CREATE TABLE IF NOT EXISTS ChatRound (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ChatRound INTEGER NOT NULL,
                    RoundTitle TEXT,
                    ChatTimestamp INTEGER
                );";
            string roundIndexSql = "CREATE INDEX IF NOT EXISTS idx_chatround_round ON ChatRound(ChatRound);";
            string roundTimeIndexSql = "CREATE INDEX IF NOT EXISTS idx_chatround_time ON ChatRound(ChatTimestamp);";
            string sql =
                @"CREATE TABLE IF NOT EXISTS ChatHistory (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ChatMsg TEXT,
                    ChatTimestamp INTEGER,
                    ChatRole TEXT,
                    ChatRound INTEGER,
                    ChatImages TEXT,
                    ChatAttachments TEXT
                );";
            string indexSql = "CREATE INDEX IF NOT EXISTS idx_chathistory_round ON ChatHistory(ChatRound);";
            string timestampIndexSql = "CREATE INDEX IF NOT EXISTS idx_chathistory_time ON ChatHistory(ChatTimestamp);";

            // Tables and their indexes are created in order, and IF NOT EXISTS makes reruns
            // harmless. The first failure stops the remaining statements and leaves
            // schemaInitialized false.
            foreach (string statement in new[] { roundSql, roundIndexSql, roundTimeIndexSql, sql, indexSql, timestampIndexSql })
            {
                IntPtr errMsg;
                int ret = sqlite3_exec(db, statement, null, IntPtr.Zero, out errMsg);
                if (ret != 0)
                {
                    string error = Marshal.PtrToStringAnsi(errMsg);
                    MessageBoxUtils.HCError("数据库初始化失败：" + error, "警告");
                    return;
                }
            }

            // CREATE TABLE IF NOT EXISTS leaves an existing ChatHistory table as it is, so a table
            // without ChatAttachments is checked and given the column here.
            EnsureColumn("ChatHistory", "ChatAttachments", "TEXT");

            schemaInitialized = true;
        }

        private void EnsureColumn(string tableName, string columnName, string columnType)
        {
            bool exists = false;
            SQLiteCallback callback = (data, columnCount, values, columnNames) =>
            {
                for (int i = 0; i < columnCount; i++)
                {
                    string currentColumnName = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(columnNames, i * IntPtr.Size));
                    if (string.Equals(currentColumnName, "name", StringComparison.OrdinalIgnoreCase))
                    {
                        string currentValue = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(values, i * IntPtr.Size));
                        if (string.Equals(currentValue, columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                        }
                        break;
                    }
                }
                return 0;
            };

            IntPtr errMsg;
            string pragmaSql = $"PRAGMA table_info({tableName});";
            int ret = sqlite3_exec(db, pragmaSql, callback, IntPtr.Zero, out errMsg);
            if (ret != 0)
            {
                string error = Marshal.PtrToStringAnsi(errMsg);
                MessageBoxUtils.HCError("数据库结构检查失败：" + error, "警告");
                return;
            }

            if (exists)
            {
                return;
            }

            string alterSql = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType};";
            ret = sqlite3_exec(db, alterSql, null, IntPtr.Zero, out errMsg);
            if (ret != 0)
            {
                string error = Marshal.PtrToStringAnsi(errMsg);
                MessageBoxUtils.HCError("数据库迁移失败：" + error, "警告");
            }
        }

        /// <summary>
        /// Resetting schemaInitialized makes the next constructor reopen the file and recheck the
        /// schema.
        /// </summary>
        public void CloseDatabase()
        {
            if (db != IntPtr.Zero)
            {
                sqlite3_close(db);
                db = IntPtr.Zero;
                schemaInitialized = false;
            }
        }

        /// <summary>
        /// Every value is stored as a string. Returns null if the connection is closed or the
        /// statement fails. A query that returns no rows gives an empty table with no columns,
        /// because columns come only from the callback.
        /// </summary>
        public DataTable __ExecuteQuery(string query)
        {
            if (db == IntPtr.Zero)
            {
                return null;
            }

            DataTable dt = new DataTable();
            SQLiteCallback callback = (data, columnCount, values, columnNames) =>
            {
                string[] acolumnNames = new string[columnCount];
                for (int i = 0; i < columnCount; i++)
                {
                    acolumnNames[i] = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(columnNames, i * IntPtr.Size));
                }


                string[] avalues = new string[columnCount];
                for (int i = 0; i < columnCount; i++)
                {
                    IntPtr valuePtr = Marshal.ReadIntPtr(values, i * IntPtr.Size);
                    avalues[i] = Marshal.PtrToStringAnsi(valuePtr);
                }

                // Columns are defined once, from the first row's column names.
                if (dt.Columns.Count == 0)
                {
                    foreach (var colName in acolumnNames)
                    {
                        dt.Columns.Add(colName);
                    }
                }

                dt.Rows.Add(avalues);
                return 0;
            };

            IntPtr errMsg;
            int ret = sqlite3_exec(db, query, callback, IntPtr.Zero, out errMsg);

            if (ret != 0)
            {
                string error = Marshal.PtrToStringAnsi(errMsg);
                MessageBoxUtils.HCError(error, "错误");
                return null;
            }

            return dt;
        }


        /// <summary>
        /// Returns 0 on success and -1 when the connection is closed or the statement fails; it
        /// does not report the number of rows affected.
        /// </summary>
        public int __ExecuteNonQuery(string query)
        {
            if (db == IntPtr.Zero)
            {
                return -1;
            }

            IntPtr errMsg;
            int ret = sqlite3_exec(db, query, null, IntPtr.Zero, out errMsg);

            if (ret != 0)
            {
                string error = Marshal.PtrToStringAnsi(errMsg);
                MessageBoxUtils.HCError(error, "错误");
                return -1;
            }

            return ret;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal; null or empty input
        /// becomes an empty string. Example: it's becomes it''s.
        /// </summary>
        protected static string EscapeSql(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Static, unlike the other query methods, so it uses the shared handle without an
        /// instance. Returns -1 if no connection is open or the statement fails; otherwise it
        /// returns the rowid of the most recent successful INSERT on the connection.
        /// </summary>
        public static long __InsertAndGetId(string query)
        {
            if (db == IntPtr.Zero)
            {
                return -1;
            }

            IntPtr errMsg;
            int ret = sqlite3_exec(db, query, null, IntPtr.Zero, out errMsg);

            if (ret != 0)
            {
                string error = Marshal.PtrToStringAnsi(errMsg);
                MessageBoxUtils.HCError(error, "错误");
                return -1;
            }

            return sqlite3_last_insert_rowid(db);
        }



    }

}
