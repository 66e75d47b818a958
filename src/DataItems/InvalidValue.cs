/*
 * Sentinel values marking a number or string as not set; String is the empty string.
 */
namespace AIDesktopTools.DataItems
{
    public class InvalidValue
    {
        public const int INT = -999999;
        public const int LONG = -999999;
        public const float FLOAT = -1000000f;
        public const double DOUBLE = -1000000;
        public const string String = "";
    }
}
