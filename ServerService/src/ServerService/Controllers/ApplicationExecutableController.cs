/*
 * Routes HTTP calls on an application executable's licenses, CD images and image to the
 * repository, with one expression-bodied action per operation, each registered for API versions 1
 * and 2. Paths nest under the executable id. The list, create and delete actions pass that id
 * along so the repository can scope its lookup to that executable.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace ServerService.Controllers
{
    public partial class ApplicationExecutableController : IApplicationExecutablesRepository
    {

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}/licenses")]
        public Task<IEnumerable<ApplicationExecutableLicenseModel>> GetApplicationExecutableLicensesAsync(int id) => Repository.GetApplicationExecutableLicensesAsync(id);

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost("{id}/licenses")]
        public Task<CreateResult> CreateApplicationExecutableLicenseAsync(int id, [FromBody] ApplicationExecutableLicenseModelCreate license) => Repository.CreateApplicationExecutableLicenseAsync(id, license);

        /// <summary>
        /// The {id} route segment is not bound here. The repository finds the row by the executable
        /// id and license id carried inside the license model.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPut("{id}/licenses")]
        public Task<UpdateResult> UpdateApplicationExecutableLicenseAsync(ApplicationExecutableLicenseModelUpdate license) => Repository.UpdateApplicationExecutableLicenseAsync(license);

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpDelete("{id}/licenses/{licenseId}")]
        public Task<DeleteResult> DeleteApplicationExecutableLicenseAsync(int id, int licenseId) => Repository.DeleteApplicationExecutableLicenseAsync(id, licenseId);

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}/cdimages")]
        public Task<IEnumerable<ApplicationExecutableCdImageModel>> GetApplicationExecutableCdImagesAsync(int id) => Repository.GetApplicationExecutableCdImagesAsync(id);

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost("{id}/cdimages")]
        public Task<CreateResult> CreateApplicationExecutableCdImageAsync(int id, [FromBody] ApplicationExecutableCdImageModelCreate cdImage) => Repository.CreateApplicationExecutableCdImageAsync(id, cdImage);


        /// <summary>
        /// As with licenses, the update takes both the CD image id and its executable id from the
        /// body rather than from the route.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPut("{id}/cdimages")]
        public Task<UpdateResult> UpdateApplicationExecutableCdImageAsync( [FromBody] ApplicationExecutableCdImageModelUpdate cdImage) => Repository.UpdateApplicationExecutableCdImageAsync(cdImage);


        /// <summary>
        /// Both ids must match one row. In Service, a CD image that belongs to another executable
        /// is reported as not found.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpDelete("{id}/cdimages/{cdId}")]
        public Task<DeleteResult> DeleteApplicationExecutableCdImageAsync(int id, int cdId) => Repository.DeleteApplicationExecutableCdImageAsync(id, cdId);

        /// <summary>
        /// In Service, an executable without an image yields a model whose Image is null, and only
        /// an unknown executable id throws.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}/image")]
        public Task<ApplicationExecutableModelImage?> GetApplicationExecutableImageAsync(int id) => Repository.GetApplicationExecutableImageAsync(id);

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost("{id}/image")]
        public Task<UpdateResult> UpdateApplicationExecutableImageAsync(int id, [FromBody] ApplicationExecutableModelImage image) => Repository.UpdateApplicationExecutableImageAsync(id, image);

    }
}
