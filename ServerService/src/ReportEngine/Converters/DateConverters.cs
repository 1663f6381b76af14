using System;

namespace ReportEngine.Converters
{
    /// <summary>
    /// Text forms of report durations and week days.
    /// </summary>
    public static class DateConverters
    {
        /// <summary>
        /// Minutes as hours and minutes, e.g. 125 gives "2:05".
        /// </summary>
        public static string MinutesToHoursString(long minutes)
        {
            string sign = minutes < 0 ? "-" : string.Empty;
            minutes = Math.Abs(minutes);
            return $"{sign}{minutes / 60}:{minutes % 60:00}";
        }

        /// <summary>
        /// A week-day setting, given as a day number (0 = Sunday) or a day name, as a DayOfWeek.
        /// </summary>
        public static DayOfWeek DayToWeekDay(string day)
        {
            if (int.TryParse(day, out int number))
                return (DayOfWeek)(((number % 7) + 7) % 7);
            return Enum.Parse<DayOfWeek>(day.Trim(), true);
        }
    }
}
