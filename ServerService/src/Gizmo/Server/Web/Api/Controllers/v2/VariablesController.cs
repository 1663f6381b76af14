/*
 * Exposes version 2.0 CRUD endpoints for variables under api/v{version}/Variables. Every action
 * forwards its bound input to Service from the base class and returns that task directly, so
 * results and exceptions come from the service. Listing binds its filter from the query string,
 * lookup and delete take an int id from the path, and create and update take their model from the
 * body.
 */
using ServerService;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class VariablesController : SecuredControllerWithServiceBase, IVariablesController
    {
        public VariablesController(Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<VariableModel>> Get([FromQuery] VariablesFilter filter)
        {
            return Service.GetVariablesAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<VariableModel?> GetById(int id)
        {
            return Service.GetVariableByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] VariableModelCreate item)
        {
            return Service.CreateVariableAsync(item);
        }

        /// <summary>
        /// The route has no id, so the variable to update must be identified by the body model.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] VariableModelUpdate item)
        {
            return Service.UpdateVariableAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteVariableAsync(id);
        }
    }
}
