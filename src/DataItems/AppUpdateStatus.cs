/*
 * String constants naming update-check outcomes, matched by their text.
 */
namespace AIDesktopTools.DataItems
{
    public class AppUpdateStatus
    {
        public const string Newest = "newest";                  //没更新
        public const string Nothing = "nothing";
    }
}
