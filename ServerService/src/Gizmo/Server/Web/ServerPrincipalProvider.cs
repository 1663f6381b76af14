using System.Security.Claims;
using Gizmo.Server.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Web
{
    /// <summary>
    /// Signs in a Basic authentication caller: an operator account first, else a member account.
    /// </summary>
    public sealed class ServerPrincipalProvider
    {
        private const string SCHEME = "Basic";

        /// <summary>
        /// Gets the caller's principal, or null when the credentials match no enabled account.
        /// </summary>
        public ClaimsPrincipal CreatePrincipal(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return null;

            var claimsService = ServerService.Service.Current.ServiceProvider.GetRequiredService<ClaimsService>();

            var principal = claimsService.GetPrincipalAsync(username, password, false, SCHEME).GetAwaiter().GetResult()
                ?? claimsService.GetPrincipalAsync(username, password, true, SCHEME).GetAwaiter().GetResult();

            if (principal == null)
                return null;

            // The web API names its roles in lower case ("operator", "user"), as the access tokens carry them.
            var claims = principal.Claims.Select(claim => claim.Type == ClaimTypes.Role ? new Claim(claim.Type, claim.Value.ToLowerInvariant()) : claim);
            return new ClaimsPrincipal(new ClaimsIdentity(claims, SCHEME));
        }
    }
}
