namespace Gizmo.PaymentProviders.Models.Click;

/// <summary>
/// Value of the "action" field of a Click callback.
/// </summary>
public enum ClickPaymentAction
{
    Prepare = 0,
    Complete = 1,
}
