/*
 * Distinct integer identifiers from 0 to 4 for the main panel, the render selector pages and the
 * cloud service layouts.
 */
namespace AIDesktopTools.DataItems
{
    public class SwitchOpLayoutActions
    {
        public const int WR_CloudService = 0;
        public const int WR_MainPanel = 1;                      //AI工具主页面
        public const int WR_AILocalRender_Selector = 2;         //AI本地渲染选择页面
        public const int WR_AICloudRender_Selector = 3;         //AI云渲染选择页面
        public const int WR_CloudService_Arch = 4;
    }
}
