/*
 * Pairs an integer result code with a signed license, as plain fields.
 */
namespace Gizmo.Server.Models;

internal sealed class AuthorizationData
{
    public int Result;
    public SignedLicense License;
}
