using AIDesktopTools.Modules.sub_modules;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Shows and saves the StableFast3D models kept in the history; the shell starts no new jobs of this kind.
    /// </summary>
    public partial class TDM_StableFast3D : SubModuleBase
    {
        public TDM_StableFast3D()
        {
            InitializeComponent();
        }
    }
}
