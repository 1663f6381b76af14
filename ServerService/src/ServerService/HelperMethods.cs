using System;

namespace ServerService
{
    /// <summary>
    /// Day bounds for date filters.
    /// </summary>
    internal static class HelperMethods
    {
        /// <summary>
        /// First moment of the day of <paramref name="date"/>.
        /// </summary>
        public static DateTime FirstHourOfDay(DateTime date) => date.Date;

        /// <summary>
        /// Last moment of the day of <paramref name="date"/>.
        /// </summary>
        public static DateTime LastHourOfDay(DateTime date) => date.Date.AddDays(1).AddTicks(-1);
    }
}
