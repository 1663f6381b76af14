/*
 * Contract for a paged read of user host groups by filter.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserHostGroupsService
    {
        Task<PagedList<UserHostGroupModel>> GetUserHostGroupsAsync(UserHostGroupsFilter filter, CancellationToken ct = default);
    }
}
