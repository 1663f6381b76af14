/*
 * Serves attribute records through version 2.0 of the API. Query-bound filters drive the paged
 * list, and route ids drive fetch and delete. Create and update models are bound from the body,
 * and each call is passed straight to the inherited service.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{

    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class AttributesController : SecuredControllerWithServiceBase, IAttributesController
    {
        public AttributesController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<AttributeModel>> Get([FromQuery] AttributesFilter filter)
        {
            return Service.GetAttributesAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<AttributeModel> GetById(int id)
        {
            return Service.GetAttributeByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] AttributeModelCreate item)
        {
            return Service.CreateAttributeAsync(item);
        }

        /// <summary>
        /// Update has no id in its route; the entire update model, whatever identifies the record,
        /// comes from the body.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] AttributeModelUpdate item)
        {
            return Service.UpdateAttributeAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteAttributeAsync(id);
        }
    }
}
