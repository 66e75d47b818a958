/*
 * Holds the professional-tier code and label; getTypeStr returns ProStr for every input, whether
 * it matches or not.
 */
namespace AIDesktopTools.DataItems
{
    public class UPType
    {
        //UP专业版
        public const string Pro = "pro";
        public const string ProStr = "专业版";

        public static string getTypeStr(string type)
        {
            string result = ProStr;
            if (type == Pro)
            {
                result = ProStr;
            }
            return result;
        }
    }
}
