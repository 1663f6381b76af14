namespace Gizmo.Web.Api.Models;

public class BillingProfileRateModelDayTime
{
    /// <summary>
    /// Both bounds are int second counts; nothing here checks start precedes end.
    /// </summary>
    public int EndSecond { get; set; }

    public int StartSecond { get; set; }
}
