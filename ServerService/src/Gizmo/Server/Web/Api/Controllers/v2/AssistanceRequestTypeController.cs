/*
 * Maintains assistance request types through version 2.0 of the API using an injected type
 * service. Besides list, get, create, update and delete, it offers an undelete route, and every
 * action awaits the service while passing the request's cancellation token through.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class AssistanceRequestTypeController : SecuredApiControllerBase
    {
        private readonly IAssistanceRequestTypeService _assistanceRequestTypeService;
        public AssistanceRequestTypeController(IAssistanceRequestTypeService assistanceRequestTypeService)
        {
            _assistanceRequestTypeService = assistanceRequestTypeService;
        }

        [HttpGet]
        public async Task<PagedList<AssistanceRequestTypeModel>> Get([FromQuery] AssistanceRequestTypeFilter filter,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestTypeService.GetAsync(filter, cancellationToken);
        }

        [Route("{id:int}")]
        [HttpGet]
        public async Task<AssistanceRequestTypeModel> Get(int id,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestTypeService.GetAsync(id, cancellationToken);
        }

        [HttpPost]
        public async Task<CreateResult> Create(
            [FromBody] AssistanceRequestTypeModelCreate createModel,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestTypeService.CreateAsync(createModel, cancellationToken);
        }

        /// <summary>
        /// The update model comes wholly from the body, since this PUT route has no id segment.
        /// </summary>
        [HttpPut]
        public async Task<UpdateResult> Update(
            [FromBody] AssistanceRequestTypeModelUpdate updateModel,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestTypeService.UpdateAsync(updateModel, cancellationToken);
        }

        /// <summary>
        /// Delete and Undelete share the id route prefix but differ in HTTP verb and in the
        /// trailing undelete segment.
        /// </summary>
        [Route("{id:int}")]
        [HttpDelete]
        public async Task<DeleteResult> Delete(
            [FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestTypeService.DeleteAsync(id, cancellationToken);
        }

        /// <summary>
        /// Undelete is exposed as a POST on a sub-route of the id and reports an UpdateResult, not
        /// a DeleteResult or CreateResult.
        /// </summary>
        [Route("{id:int}/undelete")]
        [HttpPost]
        public async Task<UpdateResult> Undelete(
            [FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestTypeService.UnDeleteAsync(id, cancellationToken);
        }
    }
}
