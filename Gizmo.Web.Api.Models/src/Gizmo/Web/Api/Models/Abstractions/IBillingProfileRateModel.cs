using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the billing profile rate model and its create and update models share.
/// </summary>
public interface IBillingProfileRateModel
{
    int ChargeAfter { get; set; }

    int ChargeEvery { get; set; }

    IEnumerable<BillingProfileRateModelDay> Days { get; set; }

    bool IsStepBased { get; set; }

    decimal MinimumFee { get; set; }

    decimal Rate { get; set; }

    List<BillingProfileRateModelStep> RateSteps { get; set; }

    decimal StartFee { get; set; }
}
