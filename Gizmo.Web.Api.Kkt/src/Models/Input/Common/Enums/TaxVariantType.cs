namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Tax system (СНО) as the server numbers it.
/// </summary>
public enum TaxVariantType
{
    Base = 0,
    SimplifiedIncome = 1,
    SimplifiedIncomeOutcome = 2,
    Imputation = 3,
    ESHN = 4,
    Patent = 5,
}
