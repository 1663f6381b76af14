/*
 * Exposes version 2.0 REST endpoints for users and their attributes, notes, picture, agreement
 * states, recovery methods and usage time levels. Each action is a thin pass-through: it binds
 * route, query or body values and returns the service's task without awaiting it, so results and
 * exceptions come straight from that service. Most calls go to Service from the base class.
 * Pending agreements use the injected UserAgreementsService, and recovery methods use a
 * UsersService resolved per request.
 */
using ServerService;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    /// <summary>
    /// [controller] resolves to Users, so every route below is relative to api/v{version}/Users.
    /// </summary>
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class UsersController : SecuredControllerWithServiceBase, IUsersController
    {
        /// <summary>
        /// Used only by GetPendingUserAgreementsForUser; every other action goes through Service.
        /// </summary>
        private readonly UserAgreementsService _userAgreementsService;

        public UsersController(Service service, UserAgreementsService userAgreementsService) : base(service)
        {
            _userAgreementsService = userAgreementsService;
        }

        /// <summary>
        /// Filter fields are bound from the query string.
        /// </summary>
        [HttpGet]
        public Task<PagedList<UserModel>> Get([FromQuery] UsersFilter filter)
        {
            return Service.GetUsersAsync(filter);
        }

        /// <summary>
        /// The int constraint keeps non-numeric segments from matching this action; the service's
        /// nullable result is returned as is.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public Task<UserModel?> GetById(int id)
        {
            return Service.GetUserByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] UserModelCreate item)
        {
            return Service.CreateUserAsync(item);
        }

        /// <summary>
        /// The route has no id, so whatever identifies the user must come from the body.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] UserModelUpdate item)
        {
            return Service.UpdateUserAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteUserAsync(id);
        }

        [Route("{id:int}/attributes")]
        [HttpGet]
        public Task<IEnumerable<UserAttributeModel>> GetUserAttributes(int id)
        {
            return Service.GetUserAttributesAsync(id);
        }

        [Route("{id:int}/attributes")]
        [HttpPost]
        public Task<CreateResult> CreateUserAttribute(int id, [FromBody] UserAttributeModelCreate userAttribute)
        {
            return Service.CreateUserAttributeAsync(id, userAttribute);
        }

        /// <summary>
        /// Unlike create and delete, this route has no user id segment; only the body reaches the
        /// service.
        /// </summary>
        [Route("attributes")]
        [HttpPut]
        public Task<UpdateResult> UpdateUserAttribute([FromBody] UserAttributeModelUpdate userAttribute)
        {
            return Service.UpdateUserAttributeAsync(userAttribute);
        }

        /// <summary>
        /// Both the user id and the attribute id are forwarded, so the service gets the pair.
        /// </summary>
        [Route("{id:int}/attributes/{userAttributeId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteUserAttribute(int id, int userAttributeId)
        {
            return Service.DeleteUserAttributeAsync(id, userAttributeId);
        }

        /// <summary>
        /// Scoped to the user in the path and paged or filtered by query-string values.
        /// </summary>
        [Route("{id:int}/notes")]
        [HttpGet]
        public Task<PagedList<UserNoteModel>> GetUserNotes(int id, [FromQuery] UserNotesFilter filter)
        {
            return Service.GetUserNotesAsync(id, filter);
        }

        [Route("{id:int}/notes/{userNoteId:int}")]
        [HttpGet]

        public Task<UserNoteModel?> GetUserNoteById(int id, int userNoteId)
        {
            return Service.GetUserNoteByIdAsync(id, userNoteId);
        }

        [Route("{id:int}/notes")]
        [HttpPost]
        public Task<CreateResult> CreateUserNote(int id, [FromBody] UserNoteModelCreate userNote)
        {
            return Service.CreateUserNoteAsync(id, userNote);
        }

        /// <summary>
        /// As with attributes, the update route has no user id; the note is identified only through
        /// the body.
        /// </summary>
        [Route("notes")]
        [HttpPut]
        public Task<UpdateResult> UpdateUserNote([FromBody] UserNoteModelUpdate userNote)
        {
            return Service.UpdateUserNoteAsync(userNote);
        }

        [Route("{id:int}/notes/{userNoteId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteUserNote(int id, int userNoteId)
        {
            return Service.DeleteUserNoteAsync(id, userNoteId);
        }

        [Route("{id:int}/picture")]
        [HttpGet]
        public Task<UserModelPicture?> GetUserPicture(int id)
        {
            return Service.GetUserPictureAsync(id);
        }

        /// <summary>
        /// The body may be null, and it is forwarded unchanged along with the user id.
        /// </summary>
        [Route("{id:int}/picture")]
        [HttpPut]
        public Task<UpdateResult> UpdateUserPicture(int id, [FromBody] UserModelPicture? userPicture)
        {
            return Service.UpdateUserPictureAsync(id, userPicture);
        }

        /// <summary>
        /// ASP.NET Core binds the CancellationToken to the request's abort token, and it is passed
        /// to the service as is.
        /// </summary>
        [Route("{id:int}/useragreements")]
        [HttpGet]
        public Task<List<UserAgreementModelState>> GetUserAgreementStates(int id, CancellationToken ct)
        {
            return Service.GetUserAgreementStatesAsync(id, ct);
        }

        /// <summary>
        /// The service takes the agreement id first and the user id second, the reverse of the
        /// route order. Keep this order when editing.
        /// </summary>
        [Route("{id:int}/useragreements/{userAgreementId:int}/accept")]
        [HttpPut]
        public Task<UpdateResult> AcceptUserAgreementForUser(int id, int userAgreementId, CancellationToken ct)
        {
            return Service.AcceptUserAgreementForUserAsync(userAgreementId, id, ct);
        }

        /// <summary>
        /// The argument order is swapped the same way as in AcceptUserAgreementForUser: agreement
        /// id first, then user id.
        /// </summary>
        [Route("{id:int}/useragreements/{userAgreementId:int}/reject")]
        [HttpPut]
        public Task<UpdateResult> RejectUserAgreementForUser(int id, int userAgreementId, CancellationToken ct)
        {
            return Service.RejectUserAgreementForUserAsync(userAgreementId, id, ct);
        }

        /// <summary>
        /// Handled by the injected UserAgreementsService rather than Service, with paging and
        /// filtering bound from the query.
        /// </summary>
        [Route("{id:int}/useragreements/pending")]
        [HttpGet]
        public Task<PagedList<UserAgreementModel>> GetPendingUserAgreementsForUser(int id, [FromQuery] UserAgreementsFilter filter, CancellationToken ct)
        {
            return _userAgreementsService.GetPendingUserAgreementsForUser(id, filter, ct);
        }

        /// <summary>
        /// AllowAnonymous lets unauthenticated callers reach this PUT. The lookup is by username
        /// rather than numeric id, and UsersService is resolved from the request's services for
        /// this call only.
        /// </summary>
        [AllowAnonymous]
        [Route("{username}/recoverymethods")]
        [HttpPut]
        public Task<UserRecoveryMethodGetResultModel> RecoveryMethodGetAsync(string username, CancellationToken cancellationToken,
            [FromServices] UsersService usersService)
        {
            return usersService.RecoveryMethodGetAsync(username, cancellationToken);
        }
        
        /// <summary>
        /// hostGroupId and startTime are not in the template, so they bind from other request
        /// values such as the query string. When omitted, they reach the service as null.
        /// </summary>
        [HttpGet("{id:int}/userusagetime")]
        public Task<IEnumerable<UserUsageTimeLevelModel>> GetUserUsageTimeLevelsAsync(int id, int? hostGroupId, DateTime? startTime)
        {
            return Service.GetUserUsageTimeLevelsAsync(id, hostGroupId, startTime);
        }
    }
}
