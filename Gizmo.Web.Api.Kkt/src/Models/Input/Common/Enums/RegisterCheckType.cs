namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Kind of fiscal check (TypeCheck on the wire).
/// </summary>
public enum RegisterCheckType
{
    Sale = 0,
    SaleReturn = 1,
    SaleCorrect = 2,
    SaleReturnCorrect = 3,
    ReceivedOrder = 10,
    ExpenseOrder = 11,
}
