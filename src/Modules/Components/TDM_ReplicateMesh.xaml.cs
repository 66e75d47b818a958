using AIDesktopTools.Modules.sub_modules;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Shows and saves the 3D-mesh models kept in the history; the shell starts no new jobs of this kind.
    /// </summary>
    public partial class TDM_ReplicateMesh : SubModuleBase
    {
        public TDM_ReplicateMesh()
        {
            InitializeComponent();
        }
    }
}
