using AIDesktopTools.Modules.sub_modules;
using AIDesktopTools.Modules.ThreeDWorkspace;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Hunyuan 3D Turbo: one image to one GLB, through FalHunyuanTurboAPI.
    /// </summary>
    public partial class TDM_HunyuanTurbo : SubModuleBase
    {
        public TDM_HunyuanTurbo()
        {
            InitializeComponent();
        }

        public void doGenModel(string selected_upfile)
        {
            RunJob("hunyuan_turbo", new[] { selected_upfile }, ThreeDTaskServices.HunyuanTurbo.Runner);
        }
    }
}
