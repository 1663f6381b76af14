namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Subject of a line (SignCalculationObject on the wire).
/// </summary>
public enum CalculationItemType
{
    Product = 1,
    Service = 4,
    Payment = 10,
}
