/*
 * Base record shared by verification kinds: id, optional user id, status.
 */
using SharedLib;

namespace Gizmo.Server.Models;

internal abstract class VerificationInfoBase
{
    public int Id { get; init; }
    public int? UserId { get; init; }
    public VerificationStatus Status { get; init; }
}
