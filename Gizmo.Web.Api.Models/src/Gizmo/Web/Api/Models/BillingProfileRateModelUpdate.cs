using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a billing profile rate.
/// </summary>
public class BillingProfileRateModelUpdate : IBillingProfileRateModel
{
    public int ChargeAfter { get; set; }

    public int ChargeEvery { get; set; }

    public IEnumerable<BillingProfileRateModelDay> Days { get; set; }

    /// <summary>
    /// Carries the Id of the rate being updated alongside the same fields as the create data.
    /// </summary>
    public int Id { get; set; }

    public bool IsStepBased { get; set; }

    public decimal MinimumFee { get; set; }

    public decimal Rate { get; set; }

    public List<BillingProfileRateModelStep> RateSteps { get; set; }

    public decimal StartFee { get; set; }
}
