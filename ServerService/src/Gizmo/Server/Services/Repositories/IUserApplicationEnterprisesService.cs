/*
 * Contract for a paged, filtered read of application enterprises for one user, narrowed by a
 * nullable host group id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserApplicationEnterprisesService
    {
        Task<PagedList<UserApplicationEnterpriseModel>> GetUserApplicationEnterprisesAsync(int userId, int? hostGroupId, UserApplicationEnterprisesFilter filter, CancellationToken ct = default);
    }
}
