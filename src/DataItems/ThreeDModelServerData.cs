/*
 * Plain data record of four strings: mode id, API name, component name and title.
 */
namespace AIDesktopTools.DataItems
{
    public class ThreeDModelServerData
    {
        public string mode_id { get; set; }
        public string api_name { get; set; }
        public string component_name { get; set; }
        public string title { get; set; }
    }
}
