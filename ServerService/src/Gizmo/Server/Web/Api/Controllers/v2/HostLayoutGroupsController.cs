using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class HostLayoutGroupsController : SecuredControllerWithServiceBase, IHostLayoutGroupsController
    {
        /// <summary>
        /// Thin controller for host layout groups. GetById alone also binds ModelFilterOptions from
        /// the query string and passes it through.
        /// </summary>
        public HostLayoutGroupsController(ServerService.Service service)
          : base(service)
        {
        }

        /// <summary>
        /// Returns host Layout groups using host Layout group filter
        /// </summary>
        /// <param name="filter">The host Layout group filter attributes</param>
        [HttpGet]
        public Task<PagedList<HostLayoutGroupModel>> Get([FromQuery] HostLayoutGroupsFilter filter) => Service.GetHostLayoutGroupsAsync(filter);

        /// <summary>
        /// Returns host Layout group by host Layout group Id
        /// </summary>
        /// <param name="id">The host Layout group Id</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<HostLayoutGroupModel> GetById(int id, [FromQuery] ModelFilterOptions options) => Service.GetHostLayoutGroupByIdAsync(id, options);
        /// <summary>
        /// creates host Layout group and return create result
        /// </summary>
        /// <param name="item">The host Layout group model</param>
        /// <returns>Create result</returns>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] HostLayoutGroupModelCreate item) => Service.CreateHostLayoutGroupAsync(item);

        /// <summary>
        ///  updates host Layout group and returns update result
        /// </summary>
        /// <param name="item">The host Layout group model</param>
        /// <returns>UpdateResult</returns>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] HostLayoutGroupModelUpdate item) => Service.UpdateHostLayoutGroupAsync(item);

        /// <summary>
        /// deletes host Layout group and return delete result
        /// </summary>
        /// <param name="id">The host Layout group Id</param>
        /// <returns>Delete result</returns>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id) => Service.DeleteHostLayoutGroupAsync(id);
    }
}
