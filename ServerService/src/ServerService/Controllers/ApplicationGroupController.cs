/*
 * Serves the sub-resources of an application group, namely its image and its application
 * memberships, over API versions 1 and 2. Each read or write is delegated to the repository with
 * the group id from the route.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace ServerService.Controllers
{
    public partial class ApplicationGroupController : IApplicationGroupsRepository
    {

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}/image")]
        public async System.Threading.Tasks.Task<Gizmo.Web.Api.Models.ApplicationGroupModelImage?> GetApplicationGroupImageAsync(int id)
        {
            return await Repository.GetApplicationGroupImageAsync(id);
        }

        /// <summary>
        /// POST replaces the group's image with the one in the request body.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost("{id}/image")]
        public async System.Threading.Tasks.Task<Gizmo.Web.Api.Models.UpdateResult> UpdateApplicationGroupImageAsync(int id, [FromBody] Gizmo.Web.Api.Models.ApplicationGroupModelImage image)
        {
            return await Repository.UpdateApplicationGroupImageAsync(id, image);
        }

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}/applications")]
        public async Task<IEnumerable<ApplicationGroupApplicationModel>> GetApplicationGroupApplicationsAsync(int id)
        {
            return await Repository.GetApplicationGroupApplicationsAsync(id);
        }

        /// <summary>
        /// Adds one application to the group named in the route. In Service, adding an application
        /// that is already in the group throws EntityAlreadyReferencedException.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost("{id}/applications")]
        public async Task<CreateResult> CreateApplicationGroupApplicationAsync(int id, [FromBody] ApplicationGroupApplicationModelCreate applicationGroupApplication)
        {
            return await Repository.CreateApplicationGroupApplicationAsync(id, applicationGroupApplication);
        }
    }
}
