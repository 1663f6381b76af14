using System;

namespace CoreLib
{
    public static class DateTimeExtensions
    {
        private const int SECONDS_PER_DAY = 86400;

        /// <summary>
        /// Gets the second of the week (Sunday 00:00:00 is second 0) of the date's time.
        /// </summary>
        public static double WeeklySecond(this DateTime dateTime)
        {
            return WeeklySecond(dateTime.DayOfWeek, dateTime.TimeOfDay.TotalSeconds);
        }

        /// <summary>
        /// Gets the second of the week of the second of the day on the day of week.
        /// </summary>
        public static double WeeklySecond(DayOfWeek dayOfWeek, double daySecond)
        {
            return (int)dayOfWeek * SECONDS_PER_DAY + daySecond;
        }
    }
}
