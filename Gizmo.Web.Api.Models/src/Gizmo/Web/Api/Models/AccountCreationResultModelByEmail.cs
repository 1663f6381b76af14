using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Property names are the MessagePack keys, so renaming a property changes what clients read.
/// </summary>
[MessagePackObject(true)]
public class AccountCreationResultModelByEmail
{
    public int CodeLength { get; set; }

    public string Email { get; set; }

    public VerificationStartResultCode Result { get; set; }

    public string Token { get; set; }
}
