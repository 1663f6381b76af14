using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a billing profile rate.
/// </summary>
public class BillingProfileRateModelCreate : IBillingProfileRateModel
{
    /// <summary>
    /// Mirrors BillingProfileRateModel without Id; Days stays an IEnumerable while RateSteps is a
    /// List.
    /// </summary>
    public int ChargeAfter { get; set; }

    public int ChargeEvery { get; set; }

    public IEnumerable<BillingProfileRateModelDay> Days { get; set; }

    public bool IsStepBased { get; set; }

    public decimal MinimumFee { get; set; }

    public decimal Rate { get; set; }

    public List<BillingProfileRateModelStep> RateSteps { get; set; }

    public decimal StartFee { get; set; }
}
