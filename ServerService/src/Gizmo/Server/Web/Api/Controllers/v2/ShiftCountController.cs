/*
 * Offers read-only version 2.0 access to shift counts, either as a filtered paged list or as a
 * single count by integer id, both forwarded to IShiftCountService.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class ShiftCountController : SecuredApiControllerBase
    {
        private readonly IShiftCountService _repository;

        public ShiftCountController(IShiftCountService repository)
        {
            _repository = repository;
        }

        [HttpGet]
        public Task<PagedList<ShiftCountModel>> Get([FromQuery] ShiftCountFilter filter, CancellationToken cancellationToken = default)
        {
            return _repository.GetAsync(filter, cancellationToken);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<ShiftCountModel?> Get([FromRoute] int id, CancellationToken cancellationToken = default)
        {
            return _repository.GetAsync(id, cancellationToken);
        }
    }
}
