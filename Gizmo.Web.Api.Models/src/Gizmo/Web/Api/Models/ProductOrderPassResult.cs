namespace Gizmo.Web.Api.Models;

/// <summary>
/// Members are numbered 0 to 8 in declared order. Allowed is 0, which is also the default value.
/// </summary>
public enum ProductOrderPassResult
{
    Allowed,
    DisallowedForGuests,
    OrderOptionDisallowIt,
    OrderingDisallowed,
    OutOfStock,
    PourchasePeriodExpired,
    ProductIsDisallowed,
    ProductIsNotDefined,
    UserGroupIsNotDefined,
}
