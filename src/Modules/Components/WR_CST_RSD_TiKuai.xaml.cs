using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Massing (TiKuai) render of a white-model screenshot, its prompt naming style, materials and
    /// lighting.
    /// </summary>
    public partial class WR_CST_RSD_TiKuai : WR_CST_InteriorRenderPanel
    {
        public WR_CST_RSD_TiKuai() : base("Cloud_TiKuaiPromptHint", CloudExampleMaps.TiKuai)
        {
            InitializeComponent();
        }
    }
}
