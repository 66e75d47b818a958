/*
 * Lists the agent's stored chat rounds in a list box and forwards the picked round to the chat
 * host. doInit stores the host and makes the first load, and RefreshHistory can be called again
 * later to re-read the store.
 */
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using AIDesktopTools.Interfaces;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The agent's saved conversations, newest first; picking one loads it into the chat.
    /// </summary>
    public partial class AIA_History : UserControl
    {
        private IAIAChatHost chatHost;

        public AIA_History()
        {
            InitializeComponent();
        }

        public void doInit(IAIAChatHost chatHost)
        {
            this.chatHost = chatHost;
            RefreshHistory();
        }

        public void RefreshHistory()
        {
            // Each refresh queries a fresh table object with the "All time" filter and replaces
            // the whole source.
            LB_Rounds.ItemsSource = new ChatRoundTable().GetRoundHistory("All time");
            TB_Empty.Visibility = LB_Rounds.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LB_Rounds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Replacing ItemsSource can raise this event with nothing selected, and the type check
            // skips that case. Before doInit the host is null, so a pick does nothing.
            if (LB_Rounds.SelectedItem is AIAChatRoundItem item)
            {
                chatHost?.LoadHistory(item);
            }
        }
    }
}
