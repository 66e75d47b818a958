using AIDesktopTools.Modules.sub_modules;
using AIDesktopTools.Modules.ThreeDWorkspace;
using System.Collections.Generic;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Trellis multi-view: two to four views of one object to one GLB, through FalTrellisAPI's
    /// multi-view calls.
    /// </summary>
    public partial class TDM_FalTrellisMulti : SubModuleBase
    {
        public TDM_FalTrellisMulti()
        {
            InitializeComponent();
        }

        public void doGenModel(List<string> imagePaths)
        {
            RunJob("trellis_multi", imagePaths, ThreeDTaskServices.TrellisMulti.Runner);
        }
    }
}
