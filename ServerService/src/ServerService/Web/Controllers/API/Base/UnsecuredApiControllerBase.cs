/*
 * Abstract base that gives API controllers the Manager explorer group, a versioned route, and JSON
 * or MessagePack output.
 */
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;

namespace ServerService.Web.Controllers.API.Base
{
    [ApiExplorerSettings(GroupName = "Manager")]
    [Route("api/v{version:apiVersion}/[controller]")]
    [Produces("application/json", "application/x-msgpack")]
    public abstract class UnsecuredApiControllerBase : ApiControllerBase
    {
    }
}
