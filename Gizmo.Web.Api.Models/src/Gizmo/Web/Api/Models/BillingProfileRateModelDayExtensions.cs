namespace Gizmo.Web.Api.Models;

public static class BillingProfileRateModelDayExtensions
{
    /// <summary>
    /// The entry for <paramref name="day"/>, or null when the list has none.
    /// </summary>
    public static BillingProfileRateModelDay TryGetDay(this IEnumerable<BillingProfileRateModelDay> days, DayOfWeek day)
    {
        return days?.FirstOrDefault(d => d.Day == day);
    }
}
