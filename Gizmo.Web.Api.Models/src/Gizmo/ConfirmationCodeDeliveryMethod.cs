namespace Gizmo;

public enum ConfirmationCodeDeliveryMethod
{
    /// <summary>
    /// Value 0, so an unset field reads as Undefined; Default is the same value.
    /// </summary>
    Undefined,
    SMS,
    FlashCall,
    Auto,
    UseResponseConfirmationCode,
    /// <summary>
    /// Sms and Text share SMS's value and serialize as the same number.
    /// </summary>
    Sms = SMS,
    Text = SMS,
    Default = Undefined,
}
