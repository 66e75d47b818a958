using System.Windows.Controls;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The window render's past results, newest first, as RenderHistoryStore keeps them.
    /// </summary>
    public partial class WR_RenderHistory : UserControl
    {
        public WR_RenderHistory()
        {
            InitializeComponent();
            LB_History.ItemsSource = RenderHistoryStore.GetHistoryItems();
        }
    }
}
