/*
 * Contract for reading log entries as filtered pages or by id, clearing the log, and fetching an
 * exception model by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface ILogService
    {
        Task<PagedList<LogModel>> GetAsync(LogsFilter filter, CancellationToken cancellationToken = default);

        Task<LogModel> GetAsync(int id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes no id or filter and yields an UpdateResult.
        /// </summary>
        Task<UpdateResult> ClearAsync(CancellationToken cancellationToken = default);

        Task<LogExceptionModel> ExceptionGetAsync(int id, CancellationToken cancellationToken = default);
    }
}
