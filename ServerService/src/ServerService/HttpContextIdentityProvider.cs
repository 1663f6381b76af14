using Microsoft.AspNetCore.Http;

using System.Security.Claims;

namespace ServerService
{
    /// <summary>
    /// Gives the principal of the caller the server is working for.
    /// </summary>
    public interface IPrincipalProvider
    {
        ClaimsPrincipal CurrentPrincipal { get; }
    }

    /// <summary>
    /// Holds the principal provider that the server asks for the web caller's identity.
    /// </summary>
    public static class HttpContextIdentityProvider
    {
        public static IPrincipalProvider Current { get; set; }
    }

    /// <summary>
    /// The principal of the web request being served, null outside a request.
    /// </summary>
    public class HttpPrincipalProvider : IPrincipalProvider
    {
        private readonly HttpContextAccessor _httpContextAccessor = new HttpContextAccessor();

        public ClaimsPrincipal CurrentPrincipal => _httpContextAccessor.HttpContext?.User;
    }
}
