using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// MessagePack keys the members by name, so renaming one breaks compatibility.
/// </summary>
[MessagePackObject(true)]
public class PasswordRecoveryStartResultModelByEmail
{
    public int CodeLength { get; set; }

    public string Email { get; set; }

    public PasswordRecoveryStartResultCode Result { get; set; }

    public string Token { get; set; }
}
