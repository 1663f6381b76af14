namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// VAT rate of a line (Tax on the wire); None is no VAT.
/// </summary>
public enum VatRateType
{
    None = -1,
    Vat0 = 0,
    Vat10 = 10,
    Vat20 = 20,
    Vat110 = 110,
    Vat120 = 120,
}
