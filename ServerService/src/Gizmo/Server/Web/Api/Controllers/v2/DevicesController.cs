using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    /// <summary>
    /// Device endpoints under the versioned route. Unlike the other controllers in this folder,
    /// this one implements no controller interface.
    /// </summary>
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class DevicesController : SecuredControllerWithServiceBase
    {
        /// <summary>
        /// The injected server service is handed to the base class; this controller keeps no state
        /// of its own.
        /// </summary>
        public DevicesController(ServerService.Service service)
            : base(service)
        {
        }

        /// <summary>
        /// Returns the devices matching the devices filter
        /// </summary>
        /// <param name="filter"> control pagination and which property to include in response for a device</param>
        [HttpGet]
        public Task<PagedList<DeviceModel>> Get([FromQuery] DevicesFilter filter)
        {

            // Query string values bind to the filter, which controls paging and which device
            // properties appear in the response.
            return Service.DeviceGetAsync(filter);
        }

        /// <summary>
        /// Create a device using the specified model
        /// </summary>
        /// <param name="item">The device attributes</param>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] DeviceModelCreate item)
        {
            return Service.DeviceCreateAsync(item);
        }

        /// <summary>
        /// Updated a device using the specified model
        /// </summary>
        /// <param name="item">The device attributes</param>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] DeviceModelUpdate item)
        {
            // The device to update is identified by the body alone, since the route carries no id.
            return Service.DeviceUpdateAsync(item);
        }

        /// <summary>
        /// Deletes a device based on the specified device identifier 
        /// </summary>
        /// <param name="id">The identifier of the device to delete</param>
        [HttpDelete]
        public Task Delete(int id)
        {
            // With no route template, the id binds from the query string, so the request takes the
            // form DELETE .../Devices?id=5. Nothing is returned beyond the completion of the task.
            return Service.DeviceDeleteAsync(id);
           
        }

        ///<summary>
        /// Enables a device
        /// </summary>
        /// <param name="id">The device identifier for a deviec to enable</param>
        [Route("{id:int}/enable")]
        [HttpPut]
        public Task Enable(int id) => Service.DeviceEnableAsync(id);

        /// <summary>
        /// Disables a device
        /// </summary>
        /// <param name="id">The device identifier for a deviec to disable</param>
        [Route("{id:int}/disable")]
        [HttpPut]
        public Task Disable(int id) => Service.DeviceDisableAsync(id);

        /// <summary>
        /// Returns the host devices matching the filter (MinimumVersion=2.1)
        /// </summary>
        /// <param name="filter">Filter according to which the host devices are to be returned</param>
        [Route("hosts")]
        [HttpGet]
        public Task<PagedList<DeviceHostModel>> HostGet([FromQuery] DeviceHostFilter filter) => Service.DeviceHostGetAsync(filter);

        /// <summary>
        /// Configures the specified device for use with the specified host (MinimumVersion=2.1)
        /// </summary>
        /// <param name="deviceId">The identifier of the device.</param>
        /// <param name="hostId">The host identifier.</param>
        [Route("{deviceId:int}/host/{hostId:int}")]
        [HttpPost]
        public Task<CreateResult> HostAdd(int deviceId, int hostId) => Service.DeviceHostAddAsync(deviceId, hostId);
       
        /// <summary>
        /// Removes the association between the device identified by the deviceId and the host identified by the hostId (MinimumVersion=2.1)
        /// </summary>
        /// <param name="deviceId">Identifies the device to dissociate from host</param>
        /// <param name="hostId">Identifies the host to dissociate</param>
        [Route("{deviceId:int}/host/{hostId:int}")]
        [HttpDelete]
        public Task<DeleteResult> HostRemove(int deviceId, int hostId) => Service.DeviceHostRemoveAsync(deviceId, hostId);
    }
}
