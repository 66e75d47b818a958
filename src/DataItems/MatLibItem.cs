/*
 * Describes one downloadable material library entry and downloads its resource, thumbnail and
 * description files into a folder named after Title under the config path's matlibs folder. update
 * must run before either download method, because it fills the parallel save_paths and
 * download_urls arrays and refreshes DownIconVisible. startDownload walks the three files in order
 * on background tasks and reports progress on the main thread; downloadRes fetches one file by
 * URL. Every local path passes through EnsureUnder, which throws if a Title or file name would
 * place it outside that folder.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class MatLibItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int SelectedIdx { get; set; }

        public int Sort { get; set; }
        public int Gh_Action { get; set; }

        public string Title { get; set; } = "";
        public string Thumb { get; set; } = "";
        public string Res_Url { get; set; } = "";
        public string Desc_Url { get; set; } = "";
        public string Tag { get; set; } = "";

        /// <summary>
        /// Unlike the other setters this one notifies on every set, even with an equal value.
        /// </summary>
        public double downloadProgress { get; set; }
        public double DownloadProgress
        {
            get { return downloadProgress; }
            set
            {
                downloadProgress = value;
                OnPropertyChanged();
            }
        }

        public Visibility downIconVisible { get; set; }
        public Visibility DownIconVisible
        {
            get { return downIconVisible; }
            set
            {
                if (downIconVisible != value)
                {
                    downIconVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public Visibility downloadLayoutVisible { get; set; } = Visibility.Collapsed;
        public Visibility DownloadLayoutVisible
        {
            get { return downloadLayoutVisible; }
            set
            {
                if (downloadLayoutVisible != value)
                {
                    downloadLayoutVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Filled by update in the order resource, thumbnail, description; index i of save_paths is
        /// where download_urls[i] is written.
        /// </summary>
        private string[] save_paths;
        private string[] download_urls;

        private HttpUtils httpUtils = new HttpUtils("");

        public MatLibItem()
        {

        }

        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush borderColor { get; set; }

        public SolidColorBrush BorderColor
        {
            get { return borderColor; }
            set
            {
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged();
                }
            }
        }

        public void SetSelected(bool isSelected, ObservableCollection<MatLibItem> matLibItems = null)
        {
            if (matLibItems != null)
            {
                foreach (var item in matLibItems)
                {
                    item.SetSelected(false);
                }
            }
            if (isSelected)
            {
                BorderThickness = new Thickness(3);
                BorderColor = ThemeUtils.getSolidColorBrush("SCB_17");
            }
            else
            {
                BorderThickness = ThemeUtils.getThickness("THI_2");
                BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            }
        }

        public void update()
        {
            DownIconVisible = isDownloaded() ? Visibility.Collapsed : Visibility.Visible;
            // getResFile(false) is used so a Grasshopper item downloads its real file rather than
            // pointing at command.txt.
            save_paths = new string[] { getResFile(false), getThumbFile(), getDescFile() };
            download_urls = new string[] { Res_Url, Thumb, Desc_Url };
        }

        /// <summary>
        /// Shows the download layout at 0, then chains doDownload; each callback is marshalled to
        /// the main thread, where the layout stays visible until isFinished is true and action
        /// receives the same values.
        /// </summary>
        public void startDownload(Action<bool, double>? action)
        {
            Task.Run(() =>
            {
                updateDownloadStatus(true, 0);
                doDownload(0, (isFinished, progress) =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        updateDownloadStatus(!isFinished, progress);
                        action?.Invoke(isFinished, progress);
                    });
                });
            });
        }

        private void updateDownloadStatus(bool isShow, double progress)
        {
            SysUtils.RunOnMain(() =>
            {
                DownloadLayoutVisible = isShow ? Visibility.Visible : Visibility.Collapsed;
                DownloadProgress = progress;
            });
        }

        /// <summary>
        /// Looks the URL up in download_urls by exact match. If it is found and its file exists,
        /// action runs at once; otherwise the file is downloaded and any file left after an error
        /// response is deleted before action runs. An unlisted URL returns without calling action.
        /// </summary>
        public void downloadRes(string url, Action? action)
        {
            var idx = -1;
            for (var i = 0; i < download_urls.Length; i++)
            {
                if (download_urls[i].Equals(url))
                {
                    idx = i;
                    break;
                }
            }
            if (idx >= 0 && File.Exists(save_paths[idx]))
            {
                action?.Invoke();
                return;
            }
            if (idx >= 0)
            {
                httpUtils.DownloadFile(url, save_paths[idx], (ResponseData resp) =>
                {
                    if (resp.IsError() && File.Exists(save_paths[idx]))
                    {
                        File.Delete(save_paths[idx]);
                    }
                    action?.Invoke();
                });
            }
        }

        /// <summary>
        /// Handles file res_idx and schedules res_idx + 1 on a new task, so the three files load
        /// one after another. After the last index it writes command.txt for a Grasshopper item
        /// whose resource exists, then reports (true, 100).
        /// </summary>
        private void doDownload(int res_idx, Action<bool, double>? action)
        {
            if (res_idx > download_urls.Length - 1)
            {
                if (Tag.Equals("Grasshopper") && File.Exists(getResFile(false)))
                {
                    File.WriteAllText(getResPath() + "\\command.txt", "-GrasshopperPlayer \"" + getResFile(false) + "\"");
                }
                action?.Invoke(true, 100);
                return;
            }
            // A relative URL gets the server base URL prefixed, and the stored entry is replaced
            // so later lookups see the full URL.
            if (!HttpUtils.isHttpUrl(download_urls[res_idx]))
            {
                download_urls[res_idx] = ServerAPI.getServerBaseUrl() + download_urls[res_idx];
            }
            // A file already present and non-empty is skipped without a progress report; an empty
            // one is downloaded again.
            if (File.Exists(save_paths[res_idx]) && new FileInfo(save_paths[res_idx]).Length > 0)
            {
                res_idx++;
                Task.Run(() =>
                {
                    doDownload(res_idx, action);
                });
                return;
            }
            httpUtils.DownloadFile(download_urls[res_idx], save_paths[res_idx], (ResponseData resp) =>
            {
                // A failed download deletes the partial file but does not stop the chain; the next
                // file is still attempted.
                if (resp.IsError())
                {
                    if (File.Exists(save_paths[res_idx]))
                    {
                        File.Delete(save_paths[res_idx]);
                    }
                }
                res_idx++;
                // Progress counts handled files over all files: after the first of three, 1 / 3 *
                // 100 ≈ 33.3.
                action?.Invoke(false, (res_idx * 1.0 / download_urls.Length) * 100);
                Task.Run(() =>
                {
                    doDownload(res_idx, action);
                });
            });
        }


        public string getFileName()
        {
            return StringUtils.URLDecode(FileUtils.getFileName(Res_Url));
        }

        /// <summary>
        /// With the default checkTagType, a Grasshopper item with Gh_Action 0 resolves to
        /// command.txt in its folder, so isDownloaded checks that file; otherwise it is the
        /// URL-decoded file name of Res_Url inside the folder.
        /// </summary>
        public string getResFile(bool checkTagType = true)
        {
            if (checkTagType && Tag.Equals("Grasshopper"))
            {
                if (Gh_Action == 0)
                {
                    return getResPath() + "\\command.txt";
                }
            }

            var resPath = getResPath();
            return EnsureUnder(resPath, resPath + "\\" + StringUtils.URLDecode(FileUtils.getFileName(Res_Url)));
        }

        public bool isDownloaded()
        {
            return File.Exists(getResFile());
        }

        public string getThumbFile()
        {
            var resPath = getResPath();
            return EnsureUnder(resPath, resPath + "\\" + StringUtils.URLDecode(FileUtils.getFileName(Thumb)));
        }

        public string getDescFile()
        {
            var resPath = getResPath();
            return EnsureUnder(resPath, resPath + "\\" + StringUtils.URLDecode(FileUtils.getFileName(Desc_Url)));
        }

        /// <summary>
        /// Builds the folder from Config's CustomConfigPath, checks that Title keeps it inside
        /// matlibs, and passes it to FileUtils.CreateDirectory on every call before returning it.
        /// </summary>
        public string getResPath()
        {
            var matlibsRoot = Config.get().CustomConfigPath + "\\matlibs";
            var matlibPath = EnsureUnder(matlibsRoot, matlibsRoot + "\\" + Title);
            FileUtils.CreateDirectory(matlibPath, false);
            return matlibPath;
        }

        /// <summary>
        /// Compares normalized full paths, each ending in exactly one separator, ignoring case. The
        /// added separator keeps a sibling such as matlibs2 from matching matlibs, and ".."
        /// segments are resolved before the check. The original, unnormalized path is returned.
        /// </summary>
        private static string EnsureUnder(string baseDir, string path)
        {
            var seps = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var root = Path.GetFullPath(baseDir).TrimEnd(seps) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path).TrimEnd(seps) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Path is outside the material library folder: " + path);
            }
            return path;
        }
    }
}
