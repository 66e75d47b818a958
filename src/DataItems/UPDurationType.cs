/*
 * Maps the duration codes year, season and month to their display labels through
 * getDurationTypeStr.
 */
namespace AIDesktopTools.DataItems
{
    public class UPDurationType
    {
        //UP年度
        public const string Year = "year";
        public const string YearStr = "年度";

        //UP季度
        public const string Season = "season";
        public const string SeasonStr = "季度";

        //UP月度
        public const string Month = "month";
        public const string MonthStr = "月度";


        public static string getDurationTypeStr(string durationType)
        {
            // Starting from the year label means any unknown or null code also displays as year;
            // for example, "week" returns YearStr.
            string result = YearStr;

            switch (durationType)
            {
                case Year:
                    result = YearStr;
                    break;
                case Season:
                    result = SeasonStr;
                    break;
                case Month:
                    result = MonthStr;
                    break;
                default:
                    break;
            }
            return result;
        }
    }
}
