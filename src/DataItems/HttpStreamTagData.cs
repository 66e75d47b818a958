/*
 * Name and end-flag strings set together through HttpStreamData.SetTag; both default to empty.
 */
namespace AIDesktopTools.DataItems
{
    public class HttpStreamTagData
    {
        public string Name { get; set; } = "";
        public string EndFlag { get; set; } = "";
    }
}
