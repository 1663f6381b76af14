namespace Gizmo.PaymentProviders.Enums;

/// <summary>
/// Status of a Tinkoff payment.
/// </summary>
public enum TinkoffPaymentStatus
{
    Unknown,
    Authorized,
    Confirmed,
    Reversed,
    Refunded,
    PartialRefunded,
    Rejected,
}
