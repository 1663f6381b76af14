/*
 * Read-only contract for shift counts, as a filtered page or a single record by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IShiftCountService
    {
        Task<PagedList<ShiftCountModel>> GetAsync(ShiftCountFilter filter, CancellationToken cancellationToken = default);

        Task<ShiftCountModel> GetAsync(int id, CancellationToken cancellationToken = default);
    }
}
