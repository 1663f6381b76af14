/*
 * Contract for reading required user info for the default user group or for a group given by id,
 * without cancellation tokens.
 */
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserGroupsService
    {
        Task<UserModelRequiredInfo> GetDefaultUserGroupRequiredInfoAsync();
        Task<UserModelRequiredInfo> GetUserGroupRequiredInfoAsync(int userGroupId);
    }
}
