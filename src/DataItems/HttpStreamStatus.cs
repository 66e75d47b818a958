/*
 * Integer status codes for HttpStreamData.Status, whose default is Success.
 */
namespace AIDesktopTools.DataItems
{
    public class HttpStreamStatus
    {
        public const int Success = 1;
        public const int Error = 2;
        public const int Finished = 3;
    }
}
