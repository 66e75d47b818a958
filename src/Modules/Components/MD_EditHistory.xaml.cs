using System.Windows.Controls;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The module keeps a field of this panel but never makes one: the function sidebar took its
    /// place, and the edit history is listed by the skills' history sidebar.
    /// </summary>
    public partial class MD_EditHistory : UserControl
    {
        public MD_EditHistory()
        {
            InitializeComponent();
        }
    }
}
