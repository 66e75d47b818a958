using AIDesktopTools.Modules.sub_modules;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Shows and saves the Runpod models kept in the history; the shell starts no new jobs of this kind.
    /// </summary>
    public partial class TDM_Runpod : SubModuleBase
    {
        public TDM_Runpod()
        {
            InitializeComponent();
        }
    }
}
