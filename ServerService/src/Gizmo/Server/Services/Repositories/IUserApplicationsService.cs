/*
 * Contract for reading applications for a user and nullable host group id, either as a filtered
 * page or one application by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserApplicationsService
    {
        Task<PagedList<UserApplicationModel>> GetUserApplicationsAsync(int userId, int? hostGroupId, UserApplicationsFilter filter, CancellationToken ct = default);
        Task<UserApplicationModel> GetUserApplicationByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default);
    }
}
