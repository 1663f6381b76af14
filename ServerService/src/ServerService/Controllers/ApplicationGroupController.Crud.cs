/*
 * Provides list, fetch, create, update and delete endpoints for application groups under API
 * versions 1 and 2. Each awaits the matching repository call and returns its result model.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace ServerService.Controllers
{
    public partial class ApplicationGroupController : IApplicationGroupsRepository
    {
        /// <summary>
        /// The filter's fields, such as the group name and the paging settings, bind from the query
        /// string.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet]
        public async Task<Gizmo.Web.Api.Models.PagedList<ApplicationGroupModel>> GetApplicationGroupsAsync([FromQuery] ApplicationGroupsFilter filter) => await Repository.GetApplicationGroupsAsync(filter);

        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpGet("{id}")]
        public async Task<ApplicationGroupModel> GetApplicationGroupByIdAsync(int id) => await Repository.GetApplicationGroupByIdAsync(id);


        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPost]
        public async Task<CreateResult> CreateApplicationGroupAsync([FromBody] ApplicationGroupModelCreate item) => await Repository.CreateApplicationGroupAsync(item);


        /// <summary>
        /// The route has no id segment because the group id travels inside the update model.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpPut]
        public async Task<UpdateResult> UpdateApplicationGroupAsync(ApplicationGroupModelUpdate item) => await Repository.UpdateApplicationGroupAsync(item);


        /// <summary>
        /// In Service, an unknown id raises EntityNotFoundException before anything is deleted.
        /// </summary>
        [ApiVersion("1")]
        [ApiVersion("2")]
        [HttpDelete("{id}")]
        public async Task<DeleteResult> DeleteApplicationGroupAsync(int id) => await Repository.DeleteApplicationGroupAsync(id);
    }
}
