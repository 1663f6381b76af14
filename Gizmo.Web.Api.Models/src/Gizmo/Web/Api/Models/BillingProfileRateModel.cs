using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A billing profile rate as the web API returns it.
/// </summary>
public class BillingProfileRateModel : IBillingProfileRateModel
{
    public int ChargeAfter { get; set; }

    public int ChargeEvery { get; set; }

    public IEnumerable<BillingProfileRateModelDay> Days { get; set; }

    public int Id { get; set; }

    public bool IsStepBased { get; set; }

    public decimal MinimumFee { get; set; }

    public decimal Rate { get; set; }

    public List<BillingProfileRateModelStep> RateSteps { get; set; }

    public decimal StartFee { get; set; }
}
