namespace Gizmo.Server.Services
{
    internal static class DayOfWeekExtensions
    {
        /// <summary>
        /// The day after this one; Saturday is followed by Sunday.
        /// </summary>
        public static DayOfWeek Next(this DayOfWeek dayOfWeek)
        {
            return (DayOfWeek)(((int)dayOfWeek + 1) % 7);
        }
    }
}
