namespace System
{
    /// <summary>
    /// Dates shown the way a phone shows them: the time for today, the weekday within the last
    /// week, the date otherwise.
    /// </summary>
    public static class DateTimeExtensions
    {
        public static string ToShortSmartString(this DateTime date)
        {
            DateTime today = DateTime.Now.Date;

            if (date.Date == today)
                return date.ToShortTimeString();
            if (date.Date < today && date.Date > today.AddDays(-7))
                return date.ToString("dddd");

            return date.ToShortDateString();
        }

        public static string ToLongSmartString(this DateTime date)
        {
            DateTime today = DateTime.Now.Date;

            if (date.Date == today)
                return date.ToShortTimeString();
            if (date.Date < today && date.Date > today.AddDays(-7))
                return date.ToString("dddd") + " " + date.ToShortTimeString();

            return date.ToShortDateString() + " " + date.ToShortTimeString();
        }
    }
}
