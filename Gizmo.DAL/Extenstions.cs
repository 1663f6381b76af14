using System.Security.Claims;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Http;

namespace Gizmo.DAL
{
    /// <summary>
    /// The operator or member the current web request or thread works for.
    /// </summary>
    public static class Extenstions
    {
        /// <summary>
        /// HttpContextAccessor keeps the context in static async-local storage, so this one shared
        /// instance still sees the current request.
        /// </summary>
        private static readonly HttpContextAccessor _httpContextAccessor = new();

        public static int? GetCurrentOperatorId() => GetCurrentId(User.OperatorRoleName);

        public static int? GetCurrentUserId() => GetCurrentId(User.UserRoleName);

        private static int? GetCurrentId(string role)
        {
            // The thread principal is read only when there is no HttpContext or its User is null.
            var principal = _httpContextAccessor.HttpContext?.User ?? Thread.CurrentPrincipal as ClaimsPrincipal;
            // The role must match exactly, ignoring case. An operator claim does not count as the
            // user role, and without the matching role the result is null.
            if (principal == null || !principal.Claims.Any(claim => claim.Type == ClaimTypes.Role && string.Equals(claim.Value, role, StringComparison.OrdinalIgnoreCase)))
                return null;
            // A missing or non-numeric NameIdentifier yields null, and only the first such claim
            // is read.
            return int.TryParse(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value, out int id) ? id : null;
        }
    }
}
