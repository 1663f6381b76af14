/*
 * Abstract base for authenticated end-user controllers. Requires the user role through Basic or
 * Bearer authentication and routes under api/user/v{version}/[controller]. Documents JSON or
 * MessagePack responses, with WebApiErrorResponse for 400 and 500 errors.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.User.Controllers
{
    [ApiExplorerSettings(GroupName = "User")]
    [Authorize(AuthenticationSchemes = "Basic,Bearer", Roles = "user")]
    [Route("api/user/v{version:apiVersion}/[controller]")]
    [Produces("application/json", "application/x-msgpack")]
    [ProducesErrorResponseType(typeof(WebApiErrorResponse))]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError, Type = typeof(WebApiErrorResponse))]
    [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(WebApiErrorResponse))]
    public abstract class SecuredUserApiControllerBase : Gizmo.Server.Web.Api.Controllers.ApiControllerBase
    {

    }
}
