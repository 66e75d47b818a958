/*
 * Shows the entries of the static Img2DescHistoryStore in a list box and sends the content of the
 * picked entry to the owning Img2Desc tool. The list reloads on Init, on each Loaded, and whenever
 * the store raises HistoryChanged while the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The image-to-description results, newest first; picking one puts its text back into the
    /// tool.
    /// </summary>
    public partial class Img2DescHistory : UserControl
    {
        private Img2Desc owner;

        public Img2DescHistory()
        {
            InitializeComponent();
        }

        public void Init(Img2Desc owner)
        {
            this.owner = owner;
            reload();
        }

        private void reload()
        {
            LB_History.ItemsSource = Img2DescHistoryStore.GetHistoryItems();
            TB_Empty.Visibility = LB_History.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Img2DescHistoryStore_HistoryChanged()
        {
            // The reload replaces the list's source, so it is run on the UI thread.
            SysUtils.RunOnMain(reload);
        }

        private void LB_History_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LB_History.SelectedItem is Img2DescHistoryItem item)
            {
                // Before Init the owner is null, and a pick is ignored.
                owner?.ApplyHistoryResult(item.Content);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Img2DescHistoryStore.HistoryChanged += Img2DescHistoryStore_HistoryChanged;
            reload();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing here stops the static event from holding this control and reloading it
            // while it is off screen.
            Img2DescHistoryStore.HistoryChanged -= Img2DescHistoryStore_HistoryChanged;
        }
    }
}
