using System;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Utils;

/// <summary>
/// Timestamps are Unix seconds; day boundaries follow the local time zone.
/// </summary>
public class DateTimeUtils
{
    public static long GetNowTimestamp()
    {
        return DateTimeOffset.Now.ToUnixTimeSeconds();
    }

    /// <summary>
    /// The timestamp of today's local midnight.
    /// </summary>
    public static long GetNowDayTimestamp()
    {
        return ToTimestamp(DateTime.Today);
    }

    /// <summary>
    /// The local date of a timestamp, e.g. "2024-05-01".
    /// </summary>
    public static string FormatDayTimestamp(long timestamp)
    {
        return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Seconds from time to timestamp; negative when the timestamp lies before time.
    /// </summary>
    public static long TimeDiffSeconds(long timestamp, DateTime time)
    {
        return timestamp - ToTimestamp(time);
    }

    /// <summary>
    /// "Today", "Near 3 days" or "Near a week", each up to the end of today; any other value, such
    /// as "All time", covers all time.
    /// </summary>
    public static TimeRange GetTimeRange(string dateTimeType)
    {
        DateTime today = DateTime.Today;
        DateTime start;
        DateTime end = today.AddDays(1);
        switch (dateTimeType)
        {
            case "Today":
                start = today;
                break;
            case "Near 3 days":
                start = today.AddDays(-2);
                break;
            case "Near a week":
                start = today.AddDays(-6);
                break;
            default:
                return new TimeRange { TimeStart = 0, TimeEnd = long.MaxValue };
        }
        return new TimeRange { TimeStart = ToTimestamp(start), TimeEnd = ToTimestamp(end) - 1 };
    }

    /// <summary>
    /// The whole day of the current week with the given number, 1 for Monday to 7 for Sunday.
    /// </summary>
    public static TimeRange GetWeekDayTimeRange(int dayWhich)
    {
        DateTime today = DateTime.Today;
        int todayWhich = today.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)today.DayOfWeek;
        DateTime day = today.AddDays(dayWhich - todayWhich);
        return new TimeRange { TimeStart = ToTimestamp(day), TimeEnd = ToTimestamp(day.AddDays(1)) - 1 };
    }

    private static long ToTimestamp(DateTime time)
    {
        return new DateTimeOffset(time).ToUnixTimeSeconds();
    }
}
