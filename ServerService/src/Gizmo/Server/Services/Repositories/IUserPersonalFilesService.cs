/*
 * Contract for a paged, filtered read of personal files for a user and nullable host group.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserPersonalFilesService
    {

        Task<PagedList<UserPersonalFileModel>> GetUserPersonalFilesAsync(int userId, int? hostGroupId, UserPersonalFilesFilter filter, CancellationToken ct = default);
    }
}
