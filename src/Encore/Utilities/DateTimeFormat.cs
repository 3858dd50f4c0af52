namespace Encore.Utilities
{
    /// <summary>How a device displays the date and time.</summary>
    public enum DateTimeFormat
    {
        MonthDayYearTime = 0,
        DayMonthYearTime = 1,
        YearMonthDayTime = 2
    }
}
