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

        /// <summary>
        /// Compares the two times cut to whole minutes, like <see cref="DateTime.CompareTo(DateTime)"/>.
        /// </summary>
        public static int CompareToMinute(this DateTime value, DateTime other)
        {
            return TruncateToMinute(value).CompareTo(TruncateToMinute(other));
        }

        /// <summary>
        /// Gets the time with its fraction of a second dropped.
        /// </summary>
        public static DateTime WithoutMilliSeconds(this DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
        }

        private static DateTime TruncateToMinute(DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerMinute, value.Kind);
        }
    }
}
