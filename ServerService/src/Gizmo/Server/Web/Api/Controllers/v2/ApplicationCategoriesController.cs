using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    /// <summary>
    /// Operator-only category management; the marker interfaces fix the shape of the list, create,
    /// update and delete actions.
    /// </summary>
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class ApplicationCategoriesController : SecuredControllerWithServiceBase, IApplicationCategoriesController,
        IPagedListController<ApplicationCategoryModel, ApplicationCategoriesFilter>,
        ICreateController<ApplicationCategoryModelCreate>,
        IUpdateController<ApplicationCategoryModelUpdate>,
        IDeleteController
    {
        public ApplicationCategoriesController(ServerService.Service service) : base(service)
        {
        }

        #region Filters

        /// <summary>
        /// Unlike the user controllers, these actions take no cancellation token, so an aborted
        /// request does not stop the service call.
        /// </summary>
        [HttpGet]
        public Task<PagedList<ApplicationCategoryModel>> Get([FromQuery] ApplicationCategoriesFilter filter)
        {
            return Service.GetApplicationCategoriesAsync(filter);
        }

        #endregion

        #region CRUD

        /// <summary>
        /// Get application category by identifier
        /// </summary>
        /// <param name="id">The application category Id</param>
        /// <returns>The application category</returns>
        [HttpGet, Route("{id:int}")]
        public Task<ApplicationCategoryModel> GetById(int id)
        {
            return Service.GetApplicationCategoryByIdAsync(id);
        }

        /// <summary>
        /// Create a new application category
        /// </summary>
        /// <param name="item">Create informations</param>
        /// <returns>The create result</returns>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] ApplicationCategoryModelCreate item)
        {
            return Service.CreateApplicationCategoryAsync(item);
        }

        /// <summary>
        /// Update the specified application category
        /// </summary>
        /// <param name="item">Update infos</param>
        /// <returns>The update result</returns>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] ApplicationCategoryModelUpdate item)
        {
            return Service.UpdateApplicationCategoryAsync(item);
        }

        /// <summary>
        /// Removes the application category by its identifier
        /// </summary>
        /// <param name="id">The application category Id</param>
        [HttpDelete, Route("{id:int}")]
        public Task<DeleteResult> Delete(int id)
        {
            // A category still referenced elsewhere can raise a foreign key violation, which the
            // exception filter turns into a 400 "in use" reply.
            return Service.DeleteApplicationCategoryAsync(id);
        }
        #endregion
    }
}
