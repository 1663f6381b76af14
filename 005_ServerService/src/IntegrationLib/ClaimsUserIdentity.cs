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
            AddClaim(new Claim(ClaimTypes.Role, role.ToString()));
        }

        public int UserId { get; }

        public UserRoles Role { get; }
    }
}
