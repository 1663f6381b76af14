namespace Gizmo.Web.Api.Models;

/// <summary>
/// Carries the login outcome together with the user's id and balance.
/// </summary>
public class UserCredentialLoginResult
{
    public decimal BalanceAmount { get; set; }

    public CredentialLoginResult Result { get; set; }

    public int UserId { get; set; }
}
