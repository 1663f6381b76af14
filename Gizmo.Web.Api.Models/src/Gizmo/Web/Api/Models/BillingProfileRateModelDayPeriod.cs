namespace Gizmo.Web.Api.Models;

public class BillingProfileRateModelDayPeriod
{
    public decimal Cost { get; set; }

    /// <summary>
    /// Start and end are DateTime values; Minutes is stored apart, not derived here.
    /// </summary>
    public DateTime EndTime { get; set; }

    public int Minutes { get; set; }

    public DateTime StartTime { get; set; }
}
