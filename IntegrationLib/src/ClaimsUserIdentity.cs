using System.Collections.Generic;
using System.Security.Claims;

namespace IntegrationLib
{
    /// <summary>
    /// Identity of a logged in user: name, id and role, with any further claims.
    /// </summary>
    public class ClaimsUserIdentity : ClaimsIdentity
    {
        public ClaimsUserIdentity(string name, int userId, UserRoles role, IEnumerable<Claim> claims = null)
            : base(claims, "Gizmo", ClaimTypes.Name, ClaimTypes.Role)
        {
            UserId = userId;
            Role = role;
            AddClaim(new Claim(ClaimTypes.Name, name ?? string.Empty));
            AddClaim(new Claim(ClaimTypes.NameIdentifier, userId.ToString()));
            // Members and guests take the role the server names its users by (User, "user" on the web).
            AddClaim(new Claim(ClaimTypes.Role, (role == UserRoles.Operator ? role : UserRoles.User).ToString()));
        }

        public int UserId { get; }

        public UserRoles Role { get; }
    }
}
