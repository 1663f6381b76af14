/*
 * Exposes application task records through version 2.0 of the HTTP API. List, fetch-by-id, create,
 * update and delete requests each map onto one asynchronous call of the service object inherited
 * from the secured base class. Every action hands back the service's task without awaiting it, so
 * the controller adds no logic of its own.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class ApplicationTasksController : SecuredControllerWithServiceBase, IApplicationTasksController
    {
        public ApplicationTasksController(ServerService.Service service) : base(service)
        {

        }

        /// <summary>
        /// Filter values are bound from the query string, and the result is one page of matching
        /// tasks rather than the full set.
        /// </summary>
        [HttpGet]
        public Task<PagedList<ApplicationTaskModel>> Get([FromQuery] ApplicationTasksFilter filter)
        {
            return Service.GetApplicationTasksAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<ApplicationTaskModel> GetById(int id)
        {
            return Service.GetApplicationTaskByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] ApplicationTaskModelCreate item)
        {
            return Service.CreateApplicationTaskAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody] ApplicationTaskModelUpdate item)
        {
            return Service.UpdateApplicationTaskAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteApplicationTaskAsync(id);
        }
    }
}
