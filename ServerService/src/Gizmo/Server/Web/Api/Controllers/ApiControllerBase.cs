/*
 * Abstract base for API controllers. It applies the response-wrapping and exception filters,
 * resolved from the service container, to every action, and reads the caller's user and branch
 * identifiers from the request claims.
 */
using Gizmo.Server.Web.Api.Controllers.Filters;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Gizmo.Server.Web.Api.Controllers
{
    [ApiController]
    [ServiceFilter(typeof(Filters.ApiResponseWrapperActionFilter), IsReusable = true)]
    [ServiceFilter(typeof(Filters.ApiExceptionFilter), IsReusable = true)]
    public abstract class ApiControllerBase : ControllerBase
    {
        /// <summary>
        /// Get the current authenitcated user identifier.
        /// </summary>
        public int? CurrentUserId
        {
            get
            {
                // Yields null when the NameIdentifier claim is missing or not an integer; "42"
                // gives 42, "abc" gives null.
                var _ = int.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out int result);
                return _ ? result : null;
            }
        }

        /// <summary>
        /// Get the current authenticated branch identifier.
        /// </summary>
        public int? CurrentBranchId
        {
            get
            {
                // Parses the "branch" claim the same way.
                var _ = int.TryParse(User.FindFirst("branch")?.Value, out int result);
                return _ ? result : null;
            }
        }
    }
}
