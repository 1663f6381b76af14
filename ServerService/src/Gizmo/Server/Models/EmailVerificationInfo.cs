/*
 * Extends the shared verification record (id, user, status) with an email address.
 */
namespace Gizmo.Server.Models;

internal sealed class EmailVerificationInfo : VerificationInfoBase
{
    public string Email { get; init; }
}
