/*
 * Holds the outcome of matching a user: the matched account's identifying fields and flags, plus
 * which kind of match occurred.
 */
namespace Gizmo.Server.Services.Repositories
{
    public sealed class UserMatchResult
    {
        public int? UserId { get; init; }

        public string? Email { get; init; }

        public string? MobilePhone { get; init; }

        public string? Username { get; init; }

        public bool IsDeleted { get; init; }

        public bool IsDisabled { get; init; }

        public UserMatchType Match { get; init; }

        /// <summary>
        /// Success means exactly one kind of match was found. Both None and Multiple count as
        /// failure.
        /// </summary>
        public bool IsSuccess => Match is not UserMatchType.None and not UserMatchType.Multiple;
    }
}
