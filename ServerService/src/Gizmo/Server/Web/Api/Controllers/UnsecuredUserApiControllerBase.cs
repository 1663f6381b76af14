/*
 * Base for user API controllers with no Authorize attribute, routed under api/user/v{version} and
 * producing JSON or MessagePack.
 */
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers
{
    [ApiExplorerSettings(GroupName = "User")]
    [Produces("application/json", "application/x-msgpack")]
    [Route("api/user/v{version:apiVersion}/[controller]")]
    public abstract class UnsecuredUserApiControllerBase : ApiControllerBase
    {
    }
}
