/*
 * Contract for paged reads, per user and nullable host group, of executables and of executable
 * personal files, each with its own filter type.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserExecutablesService
    {
        Task<PagedList<UserExecutableModel>> GetUserExecutablesAsync(int userId, int? hostGroupId, UserExecutablesFilter filter, CancellationToken ct = default);
        Task<PagedList<UserExecutablePersonalFileModel>> GetUserExecutablePersonalFilesAsync(int userId, int? hostGroupId, UserExecutablePersonalFilesFilter filter, CancellationToken ct = default);
    }
}
