/*
 * Shows a history sidebar that merges edit history and render history, filters it by kind and
 * lists it newest first. Loads run on a thread-pool task and are applied on the UI dispatcher. A
 * generation counter drops results from any load that a newer load has replaced. Applied and
 * pending filter/version pairs, compared with MsgBroadcaster.ImageHistoryVersion, skip reloads
 * when the shown list is current or an identical load is already running. History-update
 * broadcasts restart a 150 ms debounce timer, and the subscription is held only between the Loaded
 * and Unloaded events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;


namespace AIDesktopTools.Modules.Components
{
    public partial class SI_HistorySidebar : UserControl, INotifyPropertyChanged
    {
        public enum HistoryFilter
        {
            All,
            Images,
            Video,
            ImageToPrompt
        }

        private SaveImages parentModule; // To access Edit flow later
        private HistoryFilter filter = HistoryFilter.All;
        /// <summary>
        /// Filter and history version of the list currently shown; they are valid only after
        /// hasLoadedHistory is set.
        /// </summary>
        private HistoryFilter appliedFilter = HistoryFilter.All;
        private long appliedHistoryVersion = -1;
        private bool hasLoadedHistory;
        /// <summary>
        /// Raised for every load; only the load whose number still matches when its results reach
        /// the dispatcher may apply them.
        /// </summary>
        private int historyLoadGeneration;
        private bool historyLoadPending;
        /// <summary>
        /// Filter and version of the load in flight, used to skip starting a duplicate load.
        /// </summary>
        private HistoryFilter pendingFilter = HistoryFilter.All;
        private long pendingHistoryVersion = -1;
        private bool isSubscribed;
        private readonly DispatcherTimer historyRefreshDebounceTimer;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A changed filter bypasses the already-shown check, but a load already pending for the
        /// same filter and version still suppresses a new one.
        /// </summary>
        public void SetFilter(HistoryFilter f)
        {
            bool filterChanged = filter != f;
            filter = f;
            RefreshHistoryIfNeeded(filterChanged);
        }

        /// <summary>
        /// The setter notifies only when a different collection is assigned; LoadHistory clears and
        /// refills the existing collection instead.
        /// </summary>
        public ObservableCollection<EditHistoryItem> EditHistoryItems
        {
            get { return editHistoryItems; }
            set
            {
                if (editHistoryItems != value)
                {
                    editHistoryItems = value;
                    OnPropertyChanged("EditHistoryItems");
                }
            }
        }
        private ObservableCollection<EditHistoryItem> editHistoryItems = new ObservableCollection<EditHistoryItem>();

        public SI_HistorySidebar()
        {
            InitializeComponent();
            this.DataContext = this;
            
            // The title falls back to the built-in text when the language lookup returns null.
            TB_Title.Text = LanguageManager.GetString("Edit_History") ?? "编辑历史";
            historyRefreshDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            // The tick stops the timer first, so each burst of restarts causes a single refresh.
            historyRefreshDebounceTimer.Tick += (sender, args) =>
            {
                historyRefreshDebounceTimer.Stop();
                RefreshHistoryIfNeeded();
            };
        }

        public void doInit(SaveImages parent)
        {
            parentModule = parent;
        }

        /// <summary>
        /// Example: the Images filter was shown at version 5. A call while the filter is still
        /// Images and the version is still 5 returns at once. If the version is now 6 and a load
        /// for Images at 6 is already pending, it also returns. Otherwise it records the pending
        /// pair and starts a load.
        /// </summary>
        private void RefreshHistoryIfNeeded(bool filterChanged = false)
        {
            long currentVersion = MsgBroadcaster.ImageHistoryVersion;
            if (!filterChanged &&
                hasLoadedHistory &&
                appliedFilter == filter &&
                appliedHistoryVersion == currentVersion)
            {
                return;
            }

            if (historyLoadPending &&
                pendingFilter == filter &&
                pendingHistoryVersion == currentVersion)
            {
                return;
            }

            historyLoadPending = true;
            pendingFilter = filter;
            pendingHistoryVersion = currentVersion;
            LoadHistory(filter, currentVersion);
        }

        private void LoadHistory(HistoryFilter requestedFilter, long requestedVersion)
        {
            int requestGeneration = Interlocked.Increment(ref historyLoadGeneration);
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var items = EditHistoryStore.GetHistoryItems();
                    var merged = new List<EditHistoryItem>();
                    merged.AddRange(items);
                    var renderItems = RenderHistoryStore.GetHistoryItems();
                    foreach (var it in renderItems)
                    {
                        // Render entries are converted to EditHistoryItem with ToolTitle taken
                        // from ModelName and ToolApiName set to "RenderHistory", so they count as
                        // images under the filters below.
                        merged.Add(new EditHistoryItem
                        {
                            Id = it.Id,
                            OutputImagePath = it.OutputImagePath,
                            ThumbnailPath = it.ThumbnailPath,
                            Prompt = it.Prompt,
                            ToolTitle = it.ModelName,
                            ToolApiName = "RenderHistory",
                            Timestamp = it.Timestamp
                        });
                    }

                    // Images keeps entries that are neither video nor QwenVLImg2PromptAPI results,
                    // Video keeps only video, ImageToPrompt keeps only QwenVLImg2PromptAPI
                    // results, and All keeps everything.
                    if (requestedFilter == HistoryFilter.Images)
                    {
                        merged = merged.FindAll(x => !IsVideoHistoryItem(x) && x.ToolApiName != "QwenVLImg2PromptAPI");
                    }
                    else if (requestedFilter == HistoryFilter.Video)
                    {
                        merged = merged.FindAll(IsVideoHistoryItem);
                    }
                    else if (requestedFilter == HistoryFilter.ImageToPrompt)
                    {
                        merged = merged.FindAll(x => x.ToolApiName == "QwenVLImg2PromptAPI");
                    }
                    // Comparing b to a sorts by Timestamp in descending order, so the newest entry
                    // comes first.
                    merged.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // CompareExchange with 0 and 0 serves as an atomic read of the counter
                        // here. A load that a newer load has replaced returns without changing the
                        // list or the pending state.
                        if (requestGeneration != Interlocked.CompareExchange(ref historyLoadGeneration, 0, 0))
                        {
                            return;
                        }
                        historyLoadPending = false;
                        EditHistoryItems.Clear();
                        foreach (var it in merged)
                        {
                            EditHistoryItems.Add(it);
                        }
                        appliedFilter = requestedFilter;
                        appliedHistoryVersion = requestedVersion;
                        hasLoadedHistory = true;

                        TB_Empty.Visibility = EditHistoryItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                        // If the filter or history version changed while this load ran, a new
                        // refresh starts at once.
                        if (filter != requestedFilter || MsgBroadcaster.ImageHistoryVersion != requestedVersion)
                        {
                            RefreshHistoryIfNeeded();
                        }
                    }));
                }
                catch (Exception)
                {
                    // On failure the current list stays as it is, and the pending flag is cleared
                    // only for the latest load, so a later refresh can retry.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (requestGeneration == Interlocked.CompareExchange(ref historyLoadGeneration, 0, 0))
                        {
                            historyLoadPending = false;
                        }
                    }));
                }
            });
        }

        /// <summary>
        /// Example: a null path becomes "", whose extension is "" and counts as not video;
        /// "clip.MP4" lowercases to ".mp4" and counts as video. The tool-name check ignores case.
        /// </summary>
        private static bool IsVideoHistoryItem(EditHistoryItem item)
        {
            if (item == null)
            {
                return false;
            }
            if (string.Equals(item.ToolApiName, "ReplicateImg2VideoAPI", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string ext = System.IO.Path.GetExtension(item.OutputImagePath ?? "").ToLowerInvariant();
            return ext == ".mp4" || ext == ".webm" || ext == ".mov" || ext == ".avi" || ext == ".mkv";
        }

        private void B_HistoryRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border b))
            {
                return;
            }
            if (!(b.DataContext is EditHistoryItem item))
            {
                return;
            }
            // Nothing happens if doInit has not supplied a parent module.
            parentModule?.RestoreHistoryItem(item);
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.EditHistoryUpdated ||
                e.Data.Action == MsgBroadcastAction.RenderHistoryUpdated)
            {
                // Restarting the timer on the UI thread means that several updates within 150 ms
                // lead to one refresh, 150 ms after the last update.
                SysUtils.RunOnMain(() =>
                {
                    historyRefreshDebounceTimer.Stop();
                    historyRefreshDebounceTimer.Start();
                });
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, so the flag keeps the handler from being attached
            // twice.
            if (!isSubscribed)
            {
                MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
                isSubscribed = true;
            }
            RefreshHistoryIfNeeded();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            historyRefreshDebounceTimer.Stop();
            if (isSubscribed)
            {
                // Detaching from the static event lets it drop its reference to this control once
                // it is unloaded.
                MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
                isSubscribed = false;
            }
        }
    }
}
