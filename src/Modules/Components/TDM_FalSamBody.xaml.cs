using AIDesktopTools.Modules.sub_modules;
using AIDesktopTools.Modules.ThreeDWorkspace;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// SAM Body: a GLB of the person in one image, through FalSamBodyAPI.
    /// </summary>
    public partial class TDM_FalSamBody : SubModuleBase
    {
        public TDM_FalSamBody()
        {
            InitializeComponent();
        }

        public void doGenModel(string selected_upfile)
        {
            RunJob("sam_body", new[] { selected_upfile }, ThreeDTaskServices.SamBody.Runner);
        }
    }
}
