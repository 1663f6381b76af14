using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class HostsController :  SecuredControllerWithServiceBase, IHostsController
    {
        /// <summary>
        /// Host endpoints, plus nested routes that manage the devices attached to a host.
        /// </summary>
        public HostsController(ServerService.Service service)
            : base(service)
        {
        }

        /// <summary>
        /// Returns  a paged list of hosts
        /// </summary>
        /// <param name="filter">The host filter attributes</param>
        [HttpGet]
        public Task<PagedList<HostModel>> Get([FromQuery] HostsFilter filter)  => Service.GetHostsAsync(filter);

        /// <summary>
        /// Returns host by host Id
        /// </summary>
        /// <param name="id">The host Id</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<HostModel> GetById(int id) => Service.GetHostByIdAsync(id);

        /// <summary>
        /// creates host and return create result
        /// </summary>
        /// <param name="item">The host model</param>
        /// <returns>Create result</returns>
        [HttpPost]
        public Task<CreateResult> Create([FromBody]  HostModelCreate item) => Service.CreateHostAsync(item);

        /// <summary>
        ///  updates host and returns update result
        /// </summary>
        /// <param name="item">The host model</param>
        /// <returns>UpdateResult</returns>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] HostModelUpdate item) => Service.UpdateHostAsync(item);

        /// <summary>
        /// deletes host and return delete result
        /// </summary>
        /// <param name="id">The host Id</param>
        /// <returns>Delete result</returns>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id) => Service.DeleteHostAsync(id);

        //Hostdevices

        /// <summary>
        /// Returns the host devices associated with host id
        /// </summary>
        /// <param name="id">The host Id</param>
        /// <returns>Paged list of host devices</returns>
        [Route("{id:int}/hostdevices")]
        [HttpGet]
        public Task<PagedList<DeviceHostModel>> GetHostDevices(int id)
        {
            // The route id becomes the filter's only criterion. Paging values are whatever
            // DeviceHostFilter defaults to, because this route binds no query parameters.
            var filter = new DeviceHostFilter() { HostId = id };
            return Service.DeviceHostGetAsync(filter);
        }

        /// <summary>
        /// Create a host device 
        /// </summary>
        /// <param name="id">host id</param>
        /// <param name="hostDevice">The host devices attributes</param>
        [Route("{id:int}/hostdevices")]
        [HttpPost]
        public Task<CreateResult> CreateHostDevice(int id, [FromBody] DeviceHostModel hostDevice)
        {
                // The host id is taken from the route and passed alongside the body model; this
                // code does not compare it with any host value inside the body.
                return Service.CreateHostDeviceAsync(id, hostDevice);
            
        }

        /// <summary>
        /// Delete a host device 
        /// </summary>
        /// <param name="id">host id</param>
        /// <param name="hostDeviceId">host device id</param>
        [Route("{id:int}/hostdevices/{hostDeviceId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteHostDevice(int id, int hostDeviceId)
        {
            // Both ids come from the route. Any check that the host device belongs to the host
            // happens in the service, not here.
            return Service.DeleteHostDeviceAsync(id, hostDeviceId);
        }
    }
}
