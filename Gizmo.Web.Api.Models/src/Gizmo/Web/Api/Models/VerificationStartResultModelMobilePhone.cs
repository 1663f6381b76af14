using Gizmo;

namespace Gizmo.Web.Api.Models;

public class VerificationStartResultModelMobilePhone
{
    public int CodeLength { get; set; }

    public ConfirmationCodeDeliveryMethod DeliveryMethod { get; set; }

    public string MobilePhone { get; set; }

    /// <summary>
    /// Left unset, Result is zero, which reads as Success.
    /// </summary>
    public VerificationStartResultCode Result { get; set; }

    public string Token { get; set; }
}
