using SharedLib;

namespace Gizmo.Server.Models;

/// <summary>
/// Model describing user's token in table dbo.Tokens
/// Used to select needed data from the table
/// </summary>
internal sealed class TokenInfo
{
    public int Id { get; init; }
    /// <summary>
    /// Nullable, so a token need not belong to a user.
    /// </summary>
    public int? UserId { get; init; }
    public DateTime? Expires { get; init; }
    public TokenStatus Status { get; init; }
}
