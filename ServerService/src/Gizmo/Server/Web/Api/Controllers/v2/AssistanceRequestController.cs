/*
 * Handles assistance requests through version 2.0 of the API. It delegates to an injected
 * assistance request service instead of the shared service object that several sibling controllers
 * use. Clients can list requests with a filter, fetch one, create one, and act on an existing
 * request through separate reject and accept PUT routes. Every action passes on the
 * framework-supplied cancellation token, so the service can observe an aborted HTTP request.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public sealed class AssistanceRequestController : SecuredApiControllerBase
    {
        private readonly IAssistanceRequestService _assistanceRequestService;
        public AssistanceRequestController(IAssistanceRequestService assistanceRequestService)
        {
            _assistanceRequestService = assistanceRequestService;
        }

        [HttpGet]
        public async Task<PagedList<AssistanceRequestModel>> Get([FromQuery] AssistanceRequestFilter filter,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestService.GetAsync(filter, cancellationToken);
        }

        /// <summary>
        /// This overload of Get shares its name with the list action; the int route segment is what
        /// tells the two apart.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public async Task<AssistanceRequestModel> Get(int id,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestService.GetAsync(id, cancellationToken);
        }

        [HttpPost]
        public async Task<CreateResult> Create([FromBody] AssistanceRequestModelCreate createModel,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestService.CreateAsync(createModel, cancellationToken);
        }

        /// <summary>
        /// Reject and Accept read only the id from the route and take no body; each returns the
        /// service's UpdateResult for that request.
        /// </summary>
        [Route("{id:int}/reject")]
        [HttpPut]
        public async Task<UpdateResult> Reject([FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestService.RejectAsync(id, cancellationToken);
        }

        [Route("{id:int}/accept")]
        [HttpPut]
        public async Task<UpdateResult> Accept([FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return await _assistanceRequestService.AcceptAsync(id, cancellationToken);
        }
    }
}
