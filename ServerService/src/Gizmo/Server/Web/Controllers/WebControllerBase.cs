using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Gizmo.Server.Web.Controllers
{
    /// <summary>
    /// Base class for web controllers.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public abstract class WebControllerBase : Controller
    {
        /// <summary>
        /// Id of the currently signed in user, if any.
        /// </summary>
        public int? CurrentUserId
        {
            get
            {
                // Reads the NameIdentifier claim; a missing or blank claim means no signed-in
                // user, so the result is null rather than an error.
                var claim = User.FindFirst(ClaimTypes.NameIdentifier);
                if (claim is null)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(claim.Value))
                {
                    return null;
                }

                // A non-numeric claim value makes int.Parse throw, so only integer ids may be
                // issued as NameIdentifier.
                return int.Parse(claim.Value);
            }
        }
    }
}
