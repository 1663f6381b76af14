/*
 * Serves version 2.0 create, read, update and delete endpoints for taxes, forwarding each call
 * unchanged to the shared Service from SecuredControllerWithServiceBase.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]

    public class TaxesController : SecuredControllerWithServiceBase, ITaxesController
    {
        public TaxesController(Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<TaxModel>> Get([FromQuery] TaxesFilter filter)
        {
            return Service.GetTaxesAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<TaxModel?> GetById(int id)
        {
            return Service.GetTaxByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] TaxModelCreate item)
        {
            return Service.CreateTaxAsync(item);
        }

        /// <summary>
        /// Update has no id in its route, so the body model alone identifies the tax to change.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] TaxModelUpdate item)
        {
            return Service.UpdateTaxAsync(item);
        }

        /// <summary>
        /// Delete shares the {id:int} route with GetById; the HTTP verb selects between them.
        /// </summary>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteTaxAsync(id);
        }
    }
}
