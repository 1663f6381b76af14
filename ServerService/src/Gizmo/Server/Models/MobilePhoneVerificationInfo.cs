/*
 * Extends the shared verification record (id, user, status) with a phone number.
 */
namespace Gizmo.Server.Models;

internal sealed class MobilePhoneVerificationInfo : VerificationInfoBase
{
    public string PhoneNumber { get; init; }
}
