using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user credit limit as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserCreditLimitModel
{
    public decimal? CreditLimit { get; set; }

    public bool IsTimeCreditEnabledByDefault { get; set; }

    public bool IsUserTimeCreditEnabled { get; set; }

    public CreditType SalesCreditType { get; set; }

    public CreditType TimeCreditType { get; set; }
}
