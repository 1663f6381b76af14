namespace Gizmo.Web.Api.Models;

public class BillingProfileRateModelStep
{
    public DateTime? ChangeAt { get; set; }

    public int Rate { get; set; }
}
