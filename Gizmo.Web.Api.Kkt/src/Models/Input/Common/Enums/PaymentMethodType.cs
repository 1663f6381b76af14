namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Payment method sign of a line (SignMethodCalculation on the wire).
/// </summary>
public enum PaymentMethodType
{
    PreSettlement = 1,
    Prepayment = 2,
    Advance = 3,
    Full = 4,
    Partial = 5,
    Post = 6,
    PaymentInCash = 7,
    BonusPoints = 8,
    CashlessPayment = 9,
    Cash = 11,
    Electrically = 10,
}
