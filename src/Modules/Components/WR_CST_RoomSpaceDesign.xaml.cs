using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Room space design, the detailed 3D render of a model screenshot.
    /// </summary>
    public partial class WR_CST_RoomSpaceDesign : WR_CST_InteriorRenderPanel
    {
        public WR_CST_RoomSpaceDesign() : base("Cloud_Render3DPromptHint", CloudExampleMaps.Render3DDetailed)
        {
            InitializeComponent();
        }
    }
}
