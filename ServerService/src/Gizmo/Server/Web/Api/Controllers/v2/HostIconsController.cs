using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class HostIconsController : SecuredControllerWithServiceBase, IHostIconsController
    {
        /// <summary>
        /// Thin controller; every action delegates directly to the matching host icon method on the
        /// service.
        /// </summary>
        public HostIconsController(ServerService.Service service)
            : base(service)
        {
        }

        /// <summary>
        /// Returns host icons using host icon filter
        /// </summary>
        /// <param name="filter">The host icon filter attributes</param>
        [HttpGet]
        public Task<PagedList<HostIconModel>> Get([FromQuery] HostIconsFilter filter) => Service.GetHostIconsAsync(filter);

        /// <summary>
        /// Returns host icon by host icon Id
        /// </summary>
        /// <param name="id">The host icon Id</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<HostIconModel> GetById(int id) => Service.GetHostIconByIdAsync(id);
        /// <summary>
        /// creates host icon and return create result
        /// </summary>
        /// <param name="item">The host icon model</param>
        /// <returns>Create result</returns>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] HostIconModelCreate item) => Service.CreateHostIconAsync(item);

        /// <summary>
        ///  updates host icon and returns update result
        /// </summary>
        /// <param name="item">The host icon model</param>
        /// <returns>UpdateResult</returns>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] HostIconModelUpdate item) => Service.UpdateHostIconAsync(item);

        /// <summary>
        /// deletes host icon and return delete result
        /// </summary>
        /// <param name="id">The host icon Id</param>
        /// <returns>Delete result</returns>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id) => Service.DeleteHostIconAsync(id);
    }
}
