/*
 * Pairs an api_name with a display title for one Img2Desc server entry.
 */
namespace AIDesktopTools.DataItems
{
    public class Img2DescServerData
    {
        public string api_name { get; set; }
        public string title { get; set; }
    }
}
