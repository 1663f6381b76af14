using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using CoreLib;
using ServerService.Web.Api.Controllers.Models;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Web.Api.Controllers
{
    /// <summary>
    /// Only API version 1.0 is mapped to this controller, behind the secured base class.
    /// </summary>
    [ApiVersion("1.0")]
    public class ServiceController : SecuredControllerWithServiceBase
    {
        public ServiceController(Service service) : base(service)
        {
        }

        [HttpGet]
        public DateTime Time()
        {
            // The clock value is converted to UTC so callers get the same instant whatever the
            // server's time zone.
            return InternalDate.Now.ToUniversalTime();
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        /// <response code="200">Service has been stopped</response>
        [Route("stop")]
        [HttpPost]
        public Task StopAsync()
        {
            // The first flag is false here, which is what separates a plain stop from a restart.
            return Service.StopAsync(false, false);
        }

        /// <summary>
        /// Restarts the service.
        /// </summary>
        /// <response code="200">Service has been restarted</response>
        [Route("restart")]
        [HttpPost]
        public Task RestartAsync()
        {
            // Same call as StopAsync with the first flag set to true, making this a restart.
            return Service.StopAsync(true, false);
        }

        /// <summary>
        /// Gets the system status.
        /// </summary>
        /// <returns></returns>
        /// <response code="200">The system status</response>
        [Route("[action]")]
        [HttpGet]
        public ISystemStatus Status()
        {
            return Service.SystemStatus;
        }

        /// <summary>
        /// Gets the service version.
        /// </summary>
        /// <returns>Service version in format: majorVersion.minorVersion.buildNumber.SVN Revision</returns>
        /// <response code="200">The service version</response>
        [Route("[action]")]
        [HttpGet]
        public string Version()
        {
            return Service.Version;
        }

        /// <summary>
        /// Gets the service module.
        /// </summary>
        /// <returns>Service module</returns>
        /// <response code="200">The service module</response>
        [Route("[action]")]
        [HttpGet]
        public IApplicationModule Module()
        {
            return Service.Module;
        }

        /// <summary>
        /// Gets the service hardware identifier.
        /// </summary>
        /// <returns>Service hardware identifier</returns>
        /// <response code="200">The service hardware identifier</response>
        [Route("[action]")]
        [HttpGet]
        public string HardwareId()
        {
            return Service.HardwareId;
        }

        /// <summary>
        /// Gets the service settings.
        /// </summary>
        /// <returns>Service application settings</returns>
        /// <response code="200">The service application settings</response>
        [Route("[action]")]
        [HttpGet]
        public SharedLib.Configuration.ConfigurationRoot Settings()
        {
           return Service.Configuration;
        }

        /// <summary>
        /// Gets the service network statistics
        /// </summary>
        /// <returns>The service network statistics</returns>
        /// <response code="200">The service network statistics</response>
        [Route("network/stats")]
        [HttpGet]
        public ServiceNetworkStats NetworkStats()
        {
            // Counts and traffic totals are read separately from the service, so one response may
            // mix values taken at slightly different moments.
            return new ServiceNetworkStats
            {
                Clients = Service.ClientCount,
                Managers = Service.ManagerCount,
                DataReceived = Service.DataRX,
                DataSent = Service.DataTX
            };
        }
    }
}
