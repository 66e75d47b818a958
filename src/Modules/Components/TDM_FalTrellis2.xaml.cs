using AIDesktopTools.Modules.sub_modules;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Shows and saves the Trellis 2 models kept in the history; the shell starts no new jobs of this kind.
    /// </summary>
    public partial class TDM_FalTrellis2 : SubModuleBase
    {
        public TDM_FalTrellis2()
        {
            InitializeComponent();
        }
    }
}
