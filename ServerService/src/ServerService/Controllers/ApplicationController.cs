/*
 * Exposes an application's image over HTTP under API versions 1 and 2. GET reads the image and
 * POST replaces it, and each action passes the route id straight to the repository and returns its
 * result.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace ServerService.Controllers
{
    public partial class ApplicationController : IApplicationsRepository
    {

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}/image")]
        public async System.Threading.Tasks.Task<Gizmo.Web.Api.Models.ApplicationModelImage> GetApplicationImageAsync(int id)
        {
            return await Repository.GetApplicationImageAsync(id);
        }

        /// <summary>
        /// POST replaces the image with the one in the JSON request body. The repository's
        /// UpdateResult is returned unchanged.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost("{id}/image")]
        public async System.Threading.Tasks.Task<Gizmo.Web.Api.Models.UpdateResult> UpdateApplicationImageAsync(int id, [FromBody] Gizmo.Web.Api.Models.ApplicationModelImage image)
        {
            return await Repository.UpdateApplicationImageAsync(id, image);
        }
    }
}
