using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace AIDesktopTools.Utils;

public class FileUtils
{
    /// <summary>
    /// Creates the folder; with isFilePath the path names a file and its parent folder is created.
    /// </summary>
    public static void CreateDirectory(string path, bool isFilePath = false)
    {
        string dir = isFilePath ? Path.GetDirectoryName(path) : path;
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Deletes the files directly in dir whose names start with prefix and end with ext; a null or
    /// empty filter matches every file. Files that cannot be deleted are skipped.
    /// </summary>
    public static void ClearAllFiles(string dir, string prefix = null, string ext = null)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        foreach (string file in Directory.GetFiles(dir))
        {
            string name = Path.GetFileName(file);
            if ((string.IsNullOrEmpty(prefix) || name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(ext) || name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            {
                delFile(file);
            }
        }
    }

    /// <summary>
    /// The files directly in dir with the given extension (e.g. ".json"); empty when dir is missing.
    /// </summary>
    public static List<string> ScanFiles(string dir, string ext)
    {
        if (!Directory.Exists(dir))
        {
            return new List<string>();
        }
        return Directory.GetFiles(dir)
            .Where(f => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static bool copyFile(string source, string target, bool overwrite)
    {
        try
        {
            File.Copy(source, target, overwrite);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("copyFile failed: " + ex.Message);
            return false;
        }
    }

    public static bool delFile(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("delFile failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A new image file name such as "20240501_153012123_4821.png"; the date comes first so names
    /// sort by time.
    /// </summary>
    public static string genImageName(string ext, string prefix = "", string suffix = "")
    {
        return $"{prefix}{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(4)}{suffix}{ext}";
    }

    /// <summary>
    /// The last segment of a path or URL, without any query string.
    /// </summary>
    public static string getFileName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }
        int query = path.IndexOf('?');
        if (query >= 0)
        {
            path = path.Substring(0, query);
        }
        return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
    }

    /// <summary>
    /// Makes sure the parent folder of the file path exists and gives the path back.
    /// </summary>
    public static string getSaveFilePath(string path)
    {
        CreateDirectory(path, true);
        return path;
    }

    /// <summary>
    /// Shows an open dialog; the callback gets (true, path) or (false, null) when cancelled.
    /// </summary>
    public static void OpenFileSelect(Action<bool, string> callback, string filter)
    {
        OpenFileDialog dialog = new OpenFileDialog { Filter = filter };
        bool ok = dialog.ShowDialog() == true;
        callback?.Invoke(ok, ok ? dialog.FileName : null);
    }

    /// <summary>
    /// Shows a save dialog and returns after the callback has run with (true, path) or (false,
    /// null) when cancelled.
    /// </summary>
    public static void SaveFileSelect(Action<bool, string> callback, string filter, string defaultName)
    {
        SaveFileDialog dialog = new SaveFileDialog { Filter = filter, FileName = defaultName ?? "" };
        bool ok = dialog.ShowDialog() == true;
        callback?.Invoke(ok, ok ? dialog.FileName : null);
    }

    /// <summary>
    /// Opens Explorer on the file's folder with the file selected.
    /// </summary>
    public static void OpenFolderAndSelectFile(string path)
    {
        Process.Start("explorer.exe", "/select,\"" + path + "\"");
    }
}
