using Gizmo;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Serialized by property name through MessagePack, so a rename changes the key every peer reads.
/// </summary>
[MessagePackObject(true)]
public class AccountCreationResultModelByMobilePhone
{
    public int CodeLength { get; set; }

    public ConfirmationCodeDeliveryMethod DeliveryMethod { get; set; }

    public string MobilePhone { get; set; }

    public VerificationStartResultCode Result { get; set; }

    public string Token { get; set; }
}
