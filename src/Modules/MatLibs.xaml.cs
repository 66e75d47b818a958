/*
 * Shows the material library as tags plus the entries of the selected tag. The tags are built once
 * from MatLibTags, and the entries come from the server. Each tag selection clears the list and
 * bumps a version counter. The reply is handled on the UI thread and used only if the counter has
 * not moved since, so a late reply for an earlier tag never mixes into the current list. Clicking
 * an entry selects it, then either opens its folder when it is already downloaded or starts its
 * download, unless a download is already showing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// The material library: the server's entries of one tag, downloaded into the matlibs folder
    /// on a click and opened there once they are.
    /// </summary>
    public partial class MatLibs : UserControl
    {
        private readonly ServerAPI serverAPI = new ServerAPI();
        private MatLibTagItem curTagItem;
        /// <summary>
        /// Counts entry loads; each load captures its own value, and a reply is dropped if the
        /// count has moved on.
        /// </summary>
        private int loadVersion = 0;

        public ObservableCollection<MatLibTagItem> MatLibTagItems { get; } = new ObservableCollection<MatLibTagItem>();
        public ObservableCollection<MatLibItem> MatLibItems { get; } = new ObservableCollection<MatLibItem>();

        public MatLibs()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void doInit(MainWindow mainWindow)
        {
            // A filled tag list means init already ran, so a repeat call neither duplicates tags
            // nor resets the current selection.
            if (MatLibTagItems.Count > 0)
            {
                return;
            }
            foreach (string tag in MatLibTags.getTags())
            {
                // The shown text comes from the language key "MatLib_" plus the tag, while Tag
                // keeps the raw tag that is sent to the server.
                MatLibTagItems.Add(new MatLibTagItem(LanguageManager.GetString("MatLib_" + tag)) { Tag = tag });
            }
            // Needs at least one tag from getTags, and the first one is selected on open.
            selectTag(MatLibTagItems[0]);
        }

        private void selectTag(MatLibTagItem tagItem)
        {
            // Kept so that a click on the already selected tag can be ignored.
            curTagItem = tagItem;
            tagItem.setChecked(MatLibTagItems, true);
            loadItems(tagItem.Tag);
        }

        /// <summary>
        /// A reply for a tag that is no longer selected is dropped.
        /// </summary>
        private void loadItems(string tag)
        {
            // Example: tag A's load takes version 1, then a click on tag B takes version 2; A's
            // reply arrives, sees 1 != 2 and is discarded.
            int version = ++loadVersion;
            MatLibItems.Clear();
            // The empty hint stays hidden while the request is pending, so it doesn't show before
            // any reply.
            TBL_Empty.Visibility = Visibility.Collapsed;
            serverAPI.get_matlibs(tag, (ResponseData resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    // Both the increment and this check run on the UI thread, so they cannot
                    // interleave.
                    if (version != loadVersion)
                    {
                        return;
                    }
                    if (resp.IsError())
                    {
                        // After the error box, the method carries on with no items, so the empty
                        // hint ends up shown.
                        MessageBoxUtils.UCError(resp.GetErrorInfo(), this);
                    }
                    JArray items = resp.IsError() ? null : resp.GetArray("msg");
                    if (items != null)
                    {
                        foreach (JToken token in items)
                        {
                            // SelectedIdx is the entry's position at the time it is added; missing
                            // fields fall back to "" or 0.
                            MatLibItem item = new MatLibItem
                            {
                                SelectedIdx = MatLibItems.Count,
                                Title = token["title"]?.ToString() ?? "",
                                Thumb = token["thumb"]?.ToString() ?? "",
                                Res_Url = token["res_url"]?.ToString() ?? "",
                                Desc_Url = token["desc_url"]?.ToString() ?? "",
                                Tag = tag,
                                Sort = token["sort"]?.ToObject<int>() ?? 0,
                                Gh_Action = token["gh_action"]?.ToObject<int>() ?? 0
                            };
                            item.SetSelected(false);
                            item.update();
                            MatLibItems.Add(item);
                        }
                    }
                    // Visible both for an empty list and for a failed request.
                    TBL_Empty.Visibility = MatLibItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                });
            });
        }

        private void B_Tag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the current tag does nothing, so the list is not reloaded needlessly.
            if ((sender as FrameworkElement)?.DataContext is MatLibTagItem tagItem && tagItem != curTagItem)
            {
                selectTag(tagItem);
            }
        }

        /// <summary>
        /// A downloaded entry is shown in its folder; any other starts its download.
        /// </summary>
        private void B_Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is MatLibItem item))
            {
                return;
            }
            // Selection happens before the branch, so both the open path and the download path
            // highlight the entry.
            item.SetSelected(true, MatLibItems);
            if (item.isDownloaded())
            {
                FileUtils.OpenFolderAndSelectFile(item.getResFile());
                return;
            }
            // A visible download layout means a download is under way, so a second click doesn't
            // start another.
            if (item.DownloadLayoutVisible == Visibility.Visible)
            {
                return;
            }
            // Only the finished signal is used here; progress values are ignored, and update runs
            // again as it did at load.
            item.startDownload((isFinished, progress) =>
            {
                if (isFinished)
                {
                    item.update();
                }
            });
        }
    }
}
