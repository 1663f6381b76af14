namespace Gizmo.Web.Api.Models;

public class BillingProfileRateModelDay
{
    /// <summary>
    /// TryGetDay returns the first entry with a matching Day, so later duplicates are ignored.
    /// </summary>
    public DayOfWeek Day { get; set; }

    public List<BillingProfileRateModelDayTime> DayTimesApplicable { get; set; }

    public List<BillingProfileRateModelDayPeriod> Periods { get; set; }
}
