namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a billing profile rate.
/// </summary>
public class BillingProfileRateModelUpdate
{
    public IEnumerable<BillingProfileRateModelDay> Days { get; set; }

    public int Id { get; set; }

    public List<BillingProfileRateModelStep> RateSteps { get; set; }
}
