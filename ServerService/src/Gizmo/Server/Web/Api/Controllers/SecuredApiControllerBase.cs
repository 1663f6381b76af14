/*
 * Abstract base for operator controllers. Routes them under api/[controller] and requires Basic or
 * Bearer authentication with the operator role and the access-web-api policy. Documents JSON or
 * MessagePack responses, with WebApiErrorResponse for 400 and 500 errors.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers
{
    [ApiExplorerSettings(GroupName = "Manager")]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Basic,Bearer",
               Roles = "operator",
               Policy = "access-web-api")]
    [Produces("application/json", "application/x-msgpack")]
    [ProducesErrorResponseType(typeof(WebApiErrorResponse))]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError, Type = typeof(WebApiErrorResponse))]
    [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(WebApiErrorResponse))]
    public abstract class SecuredApiControllerBase : ApiControllerBase
    {

    }
}
