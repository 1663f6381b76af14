namespace SharedLib
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The clock the program stamps its records with.
    /// </summary>
    public static class InternalDate
    {
        public static DateTime Now => DateTime.Now;

        public static DateTime UtcNow => DateTime.UtcNow;

        /// <summary>
        /// The local time as culture invariant text, for stored settings.
        /// </summary>
        public static string CultureInvariantNow => DateTime.Now.ToString(CultureInfo.InvariantCulture);
    }
}
