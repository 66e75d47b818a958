/*
 * Lists previously generated 3D model files from a local cache folder and lets the user open one
 * on the 3D page or save a copy of it. doInit starts a background scan that combines the
 * last-write times of the cache folder and each source subfolder into a signature. When the
 * signature is unchanged and the call is not the first, the scan stops early. Otherwise it
 * collects every existing file with each source's extension, sorts them newest first, and refills
 * the bound collection on the UI thread. A one-permit semaphore makes overlapping scans wait their
 * turn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class TDM_GenHistory : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Makes only the first doInit call rescan even when the folder signature matches.
        /// </summary>
        private bool isFirstInit = true;
        private string model_cache_path = Environment.CurrentDirectory + "\\modelcache";

        /// <summary>
        /// Each entry holds the subfolder under the cache, the file extension to scan for, and the
        /// source label given to each HistoryModelItem.
        /// </summary>
        private static readonly string[][] HistoryScanDirectories =
        {
            new[] { "repmesh", ".obj", "RelicateMesh" },
            new[] { "tripo3d", ".glb", "Tripo3D" },
            new[] { "stablefast3d", ".glb", "StableFast3D" },
            new[] { "runpod", ".glb", "Runpod" },
            new[] { "faltrellis", ".glb", "FalTrellis" },
            new[] { "sambody", ".glb", "SamBody" },
            new[] { "hunyuanturbo", ".glb", "HunyuanTurbo" },
            new[] { "faltrellis_multi", ".glb", "FalTrellisMulti" },
            new[] { "multiobjects", ".glb", "MultiObjects" },
        };

        /// <summary>
        /// Holds the signature of the last completed scan. It is read and written through
        /// Interlocked because scans run on pool threads.
        /// </summary>
        private long lastHistorySignature = long.MinValue;
        /// <summary>
        /// A single permit means a second doInit queues behind a running scan instead of scanning
        /// at the same time.
        /// </summary>
        private readonly SemaphoreSlim historyScanSemaphore = new SemaphoreSlim(1, 1);

        private ThreeDModel threeDModel;
        public ObservableCollection<HistoryModelItem> HistoryModelItems
        {
            get => historyModelItems;
            set
            {
                if (historyModelItems != value)
                {
                    historyModelItems = value;
                    OnPropertyChanged();
                }
            }
        }
        private ObservableCollection<HistoryModelItem> historyModelItems = new ObservableCollection<HistoryModelItem>();

        public TDM_GenHistory()
        {
            this.InitializeComponent();
            // XAML bindings resolve against this control's own properties, such as
            // HistoryModelItems.
            this.DataContext = this;
        }

        private void B_ModelItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
                return;

            var modelItem = border.DataContext as HistoryModelItem;
            if (modelItem == null)
                return;

            // From the history page the 3D page is opened first, as the cloud models are.
            if (!(MainWindow.Instance.CurrentModule is ThreeDModel))
            {
                // Switching the nav to the 3D module comes first; the page instance is then taken
                // from MainWindow and cached for later clicks.
                MainWindow.Instance.setNavChecked("ThreeDModel");
                threeDModel = MainWindow.Instance.M_ThreeDModel;
            }
            threeDModel?.loadHistoryModel(modelItem);
        }

        public void doInit(ThreeDModel threeDModel)
        {
            if (threeDModel != null)
                this.threeDModel = threeDModel;

            // Reads the flag and then clears it, so later calls rely on the signature check.
            bool forceRefresh = isFirstInit;
            isFirstInit = false;
            
            loadHistoryModelPreview(forceRefresh);
        }

        private long GetHistoryDirectorySignature()
        {
            // Uses a 17/31 hash combine with wrap-around on overflow. If no folder exists, every
            // term is 0 and the result is 17 multiplied by 31 ten times. Only directory timestamps
            // enter the hash, so it moves when a folder's entries change.
            long signature = 17;

            signature = unchecked(signature * 31 + (Directory.Exists(model_cache_path) ? Directory.GetLastWriteTimeUtc(model_cache_path).Ticks : 0L));

            foreach (var source in HistoryScanDirectories)
            {
                var directoryPath = Path.Combine(model_cache_path, source[0]);
                var writeTimeTicks = Directory.Exists(directoryPath) ? Directory.GetLastWriteTimeUtc(directoryPath).Ticks : 0L;
                signature = unchecked(signature * 31 + writeTimeTicks);
            }

            return signature;
        }

        private void loadHistoryModelPreview(bool forceRefresh = false)
        {
            _ = Task.Run(async () =>
            {
                await historyScanSemaphore.WaitAsync();

                try
                {
                    var currentSignature = GetHistoryDirectorySignature();

                    // Returning here still reaches the finally block, so the semaphore is always
                    // released.
                    if (!forceRefresh && currentSignature == Interlocked.Read(ref lastHistorySignature))
                    {
                        return;
                    }

                    var collected = new List<HistoryModelItem>();

                    foreach (var source in HistoryScanDirectories)
                    {
                        var dirPath = Path.Combine(model_cache_path, source[0]);
                        var files = FileUtils.ScanFiles(dirPath, source[1]);

                        foreach (var modelPath in files)
                        {
                            // Skips paths that no longer exist by the time they are enumerated.
                            if (!File.Exists(modelPath))
                                continue;

                            collected.Add(new HistoryModelItem(modelPath, source[2]));
                        }
                    }

                    var sorted = collected
                        .OrderByDescending(item => item.ModifyTime)
                        .ToList();

                    // Records the signature before the UI update is posted, so a following doInit
                    // with the same signature skips the scan.
                    Interlocked.Exchange(ref lastHistorySignature, currentSignature);

                    // The bound collection must be changed on the dispatcher thread. Clear
                    // followed by Add raises one change notification per item.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        HistoryModelItems.Clear();

                        foreach (var item in sorted)
                        {
                            HistoryModelItems.Add(item);
                        }
                    }));
                }
                finally
                {
                    historyScanSemaphore.Release();
                }
            });
        }
        private void Img_Download_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var img = sender as Image;
            if (img == null)
                return;

            var item = img.DataContext as HistoryModelItem;
            if (item == null)
                return;



            // The callback receives whether the user picked a target and the chosen path. The
            // filter only offers .glb.
            FileUtils.SaveFileSelect((IsSelected, FilePath) =>
            {
                if (IsSelected)
                {
                    try
                    {
                        string sourcePath = item.FilePath;

                        // An .obj history item is saved from a sibling file with ".glb" appended,
                        // for example model.obj becomes model.obj.glb.
                        if (sourcePath.EndsWith(".obj"))
                        {
                            sourcePath = sourcePath + ".glb";
                        }

                        if (File.Exists(sourcePath))
                        {
                            // File.Copy without the overwrite flag throws if the target already
                            // exists. That exception is caught below and shown to the user.
                            File.Copy(sourcePath, FilePath);
                            MessageBoxUtils.UCSuccess("保存成功，文件位置：" + FilePath, this);
                        }
                        else
                        {
                            MessageBoxUtils.UCError("保存失败，模型文件不存在", this);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any copy failure, such as a locked file or missing permission, is
                        // reported with the exception message instead of propagating.
                        MessageBoxUtils.UCError(ex.Message, this);
                    }
                }
            }, "*.glb|*.glb", "");
        }
    }
}
