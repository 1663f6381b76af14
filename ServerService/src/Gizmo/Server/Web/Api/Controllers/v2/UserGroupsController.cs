/*
 * Exposes version 2.0 endpoints for user groups and, nested under each group, its disallowed host
 * group entries. Every call is forwarded to the shared Service inherited from
 * SecuredControllerWithServiceBase. Group endpoints follow the usual list, get, create, update and
 * delete pattern. The nested endpoints take the owning group id from the route for listing,
 * creating and deleting, but not for updating.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class UserGroupsController : SecuredControllerWithServiceBase, IUserGroupsController
    {
        public UserGroupsController(Service service) : base(service)
        {
        }

        /// <summary>
        /// Awaits the service call instead of returning its task directly; the caller receives the
        /// same paged list either way.
        /// </summary>
        [HttpGet]
        public async Task<PagedList<UserGroupModel>> Get([FromQuery] UserGroupsFilter filter)
        {
            return await Service.GetUserGroupsAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<UserGroupModel?> GetById(int id)
        {
            return Service.GetUserGroupByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] UserGroupModelCreate item)
        {
            return Service.CreateUserGroupAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody] UserGroupModelUpdate item)
        {
            return Service.UpdateUserGroupAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteUserGroupAsync(id);
        }

        [Route("{id:int}/disallowedhostgroups")]
        [HttpGet]
        public Task<IEnumerable<UserGroupDisallowedHostGroupModel>> GetDisallowedHostGroups(int id)
        {
            return Service.GetUserGroupDisallowedHostGroupsAsync(id);
        }

        /// <summary>
        /// Combines the group id from the route with the entry from the body before calling the
        /// service.
        /// </summary>
        [Route("{id:int}/disallowedhostgroups")]
        [HttpPost]
        public Task<CreateResult> CreateDisallowedHostGroup(int id, [FromBody] UserGroupDisallowedHostGroupModelCreate userGroupDisallowedHostGroup)
        {
            return Service.CreateUserGroupDisallowedHostGroupAsync(id, userGroupDisallowedHostGroup);
        }

        /// <summary>
        /// Sits directly under disallowedhostgroups with no group id, so the body model alone
        /// identifies the entry to update.
        /// </summary>
        [Route("disallowedhostgroups")]
        [HttpPut]
        public Task<UpdateResult> UpdateDisallowedHostGroup([FromBody] UserGroupDisallowedHostGroupModelUpdate userGroupDisallowedHostGroup)
        {
            return Service.UpdateUserGroupDisallowedHostGroupAsync(userGroupDisallowedHostGroup);
        }

        /// <summary>
        /// Needs both the group id and the entry id, and both must be integers for the route to
        /// match.
        /// </summary>
        [Route("{id:int}/disallowedhostgroups/{userGroupDisallowedHostGroupId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteDisallowedHostGroup(int id, int userGroupDisallowedHostGroupId)
        {
            return Service.DeleteUserGroupDisallowedHostGroupAsync(id, userGroupDisallowedHostGroupId);
        }
    }
}
