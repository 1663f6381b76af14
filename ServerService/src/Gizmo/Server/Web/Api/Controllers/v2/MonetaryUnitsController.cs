/*
 * Provides create, read, update and delete endpoints for monetary units. Each one forwards to the
 * matching method on the Service supplied by the base class, and none of these actions take a
 * cancellation token.
 */
using Microsoft.AspNetCore.Mvc;
using Gizmo.Web.Api.Models;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class MonetaryUnitsController : SecuredControllerWithServiceBase, IMonetaryUnitsController
    {
        public MonetaryUnitsController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<MonetaryUnitModel>> Get([FromQuery] MonetaryUnitsFilter filter)
        {
            return Service.GetMonetaryUnitsAsync(filter);
        }

        [HttpGet]
        [Route("{id:int}")]
        public Task<MonetaryUnitModel> GetById(int id)
        {
            return Service.GetMonetaryUnitByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] MonetaryUnitModelCreate item)
        {
            return Service.CreateMonetaryUnitAsync(item);
        }

        /// <summary>
        /// The PUT route has no id, so the unit to change is identified only through the body
        /// model.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] MonetaryUnitModelUpdate item)
        {
            return Service.UpdateMonetaryUnitAsync(item);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteMonetaryUnitAsync(id);
        }
    }
}
