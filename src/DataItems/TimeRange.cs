/*
 * Start and end timestamps; SignInInfo treats both ends as inclusive.
 */
namespace AIDesktopTools.DataItems
{
    public class TimeRange
    {
        public long TimeStart { get; set; }
        public long TimeEnd { get; set; }
    }
}
