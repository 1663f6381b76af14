/*
 * Lets the signed-in user check for, create and cancel their own assistance request. Each action
 * passes the user's identifier from the claims, together with the request cancellation token, to
 * the assistance request service.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.User.Controllers.v2
{
    [ApiVersion("2.0")]
    public sealed class AssistanceRequestController : SecuredUserApiControllerBase
    {
        private readonly IAssistanceRequestService _assistanceRequestService;

        public AssistanceRequestController(IAssistanceRequestService assistanceRequestService)
        {
            this._assistanceRequestService = assistanceRequestService;
        }

        /// <summary>
        /// Query if the current user have a pending request.
        /// </summary>
        [HttpGet, Route("pending/any")]
        public async Task<bool> AnyPending(CancellationToken cancellationToken)
        {
            // Value throws InvalidOperationException if the name identifier claim is missing or
            // not numeric, so every action here depends on the token carrying a numeric user id.
            bool result = await _assistanceRequestService.GetPendingAnyAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }

        [HttpPost]
        public async Task<CreateResult> Create([FromBody] AssistanceRequestModelUserCreate createModel, CancellationToken cancellationToken)
        {
            CreateResult result = await _assistanceRequestService.CreateAsync(CurrentUserId.Value, createModel, cancellationToken);
            return result;
        }

        /// <summary>
        /// Cancel the not yet acted upon assistance request.
        /// </summary>
        [HttpDelete]
        public async Task<UpdateResult> Cancel(CancellationToken cancellationToken)
        {
            // Takes no body or id; the service picks the request to cancel from the user id alone.
            UpdateResult result = await _assistanceRequestService.CancelAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }
    }
}
