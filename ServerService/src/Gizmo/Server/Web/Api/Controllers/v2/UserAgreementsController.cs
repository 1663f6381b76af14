/*
 * Manages user agreements for API version 2.0, forwarding list, get, create, update and delete
 * calls, plus a reset of an agreement's states, to the injected UserAgreementsService. Every
 * action passes the request's cancellation token along, so an aborted request can cancel the
 * service work.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class UserAgreementsController : SecuredApiControllerBase
    {
        private readonly UserAgreementsService _userAgreementsService;

        public UserAgreementsController(UserAgreementsService userAgreementsService)
        {
            _userAgreementsService = userAgreementsService;
        }

        [HttpGet]
        public Task<PagedList<UserAgreementModel>> Get([FromQuery] UserAgreementsFilter filter, CancellationToken ct)
        {
            return _userAgreementsService.GetUserAgreementsAsync(filter, ct);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<UserAgreementModel?> GetById(int id, CancellationToken ct)
        {
            return _userAgreementsService.GetUserAgreementByIdAsync(id, ct);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] UserAgreementModelCreate item, CancellationToken ct)
        {
            return _userAgreementsService.CreateUserAgreementAsync(item, ct);
        }

        /// <summary>
        /// The route carries no id, so the agreement to change is identified only from the body
        /// model.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] UserAgreementModelUpdate item, CancellationToken ct)
        {
            return _userAgreementsService.UpdateUserAgreementAsync(item, ct);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id, CancellationToken ct)
        {
            return _userAgreementsService.DeleteUserAgreementAsync(id, ct);
        }

        /// <summary>
        /// Uses the same DELETE verb as Delete but adds the resetstates segment, so the two routes
        /// never collide; the outcome comes back as the DeleteResult from
        /// ResetUserAgreementStatesAsync.
        /// </summary>
        [Route("{id:int}/resetstates")]
        [HttpDelete]
        public Task<DeleteResult> ResetStates(int id, CancellationToken ct)
        {
            return _userAgreementsService.ResetUserAgreementStatesAsync(id, ct);
        }
    }
}
