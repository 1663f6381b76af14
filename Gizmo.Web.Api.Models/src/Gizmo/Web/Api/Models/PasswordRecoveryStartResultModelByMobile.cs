using MessagePack;
using Gizmo;

namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class PasswordRecoveryStartResultModelByMobile
{
    public int CodeLength { get; set; }

    /// <summary>
    /// DeliveryMethod is the extra member that sets this apart from the email variant.
    /// </summary>
    public ConfirmationCodeDeliveryMethod DeliveryMethod { get; set; }

    public string MobilePhone { get; set; }

    public PasswordRecoveryStartResultCode Result { get; set; }

    public string Token { get; set; }
}
