using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class HostGroupsController : SecuredControllerWithServiceBase, IHostGroupsController
    {
        /// <summary>
        /// Thin controller; every action delegates directly to the matching host group method on
        /// the service.
        /// </summary>
        public HostGroupsController(ServerService.Service service)
          : base(service)
        {
        }

        /// <summary>
        /// Returns host groups using host group filter
        /// </summary>
        /// <param name="filter">The host group filter attributes</param>
        [HttpGet]
        public Task<PagedList<HostGroupModel>> Get([FromQuery] HostGroupsFilter filter) => Service.GetHostGroupsAsync(filter);

        /// <summary>
        /// Returns host group by host group Id
        /// </summary>
        /// <param name="id">The host group Id</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<HostGroupModel> GetById(int id) => Service.GetHostGroupByIdAsync(id);
        /// <summary>
        /// creates host group and return create result
        /// </summary>
        /// <param name="item">The host group model</param>
        /// <returns>Create result</returns>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] HostGroupModelCreate item) => Service.CreateHostGroupAsync(item);

        /// <summary>
        ///  updates host group and returns update result
        /// </summary>
        /// <param name="item">The host group model</param>
        /// <returns>UpdateResult</returns>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] HostGroupModelUpdate item) => Service.UpdateHostGroupAsync(item);

        /// <summary>
        /// deletes host group and return delete result
        /// </summary>
        /// <param name="id">The host group Id</param>
        /// <returns>Delete result</returns>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id) => Service.DeleteHostGroupAsync(id);
    }
}
