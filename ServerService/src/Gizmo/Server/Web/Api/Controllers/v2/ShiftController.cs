/*
 * Exposes shift endpoints for API version 2.0 and passes every request to the injected
 * IShiftService. Each call also passes the request's CancellationToken, which ASP.NET Core binds
 * to the request-aborted token so a dropped client can stop the work. Besides listing shifts and
 * fetching one by id, the controller ends, locks and unlocks a shift through PUT sub-routes of its
 * id, and returns a ShiftExpectedModel for a shift.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class ShiftController : SecuredApiControllerBase
    {
        private readonly IShiftService _shiftService;

        public ShiftController(IShiftService shiftService)
        {
            _shiftService = shiftService;
        }

        [HttpGet]
        public async Task<PagedList<ShiftModel>> Get([FromQuery] ShiftFilterModel filter, CancellationToken cancellationToken)
        {
            return await _shiftService.GetAsync(filter, cancellationToken);
        }

        [Route("{id:int}")]
        [HttpGet]
        public async Task<ShiftModel?> Get(int id, CancellationToken cancellationToken)
        {
            return await _shiftService.GetAsync(id, cancellationToken);
        }

        /// <summary>
        /// The shift id comes from the route and the closing data from the JSON body; both go to
        /// EndAsync unchanged.
        /// </summary>
        [Route("{id:int}/end")]
        [HttpPut]
        public async Task<UpdateResult> End([FromRoute] int id, [FromBody] ShiftEndModel endModel, CancellationToken cancellationToken)
        {
            return await _shiftService.EndAsync(id, endModel, cancellationToken);
        }

        [Route("{id:int}/lock")]
        [HttpPut]
        public async Task<UpdateResult> Lock([FromRoute] int id, CancellationToken cancellationToken)
        {
            return await _shiftService.LockAsync(id, cancellationToken);
        }

        [Route("{id:int}/unlock")]
        [HttpPut]
        public async Task<UpdateResult> Unlock([FromRoute] int id, CancellationToken cancellationToken)
        {
            return await _shiftService.UnlockAsync(id, cancellationToken);
        }

        /// <summary>
        /// The [action] token is replaced by the method name, so the route becomes {id}/Expected;
        /// renaming the method changes the URL.
        /// </summary>
        [Route("{id:int}/[action]")]
        [HttpGet]
        public async Task<ShiftExpectedModel> Expected([FromRoute] int id, CancellationToken cancellationToken)
        {
            return await _shiftService.ExpectedAsync(id, cancellationToken);
        }
    }
}
