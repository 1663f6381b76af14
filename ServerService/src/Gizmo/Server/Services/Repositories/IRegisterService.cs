/*
 * Contract for managing registers: reads by id, by filter, or by operator and branch, plus create,
 * update, delete with undelete, and a current-register read.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IRegisterService
    {
        Task<RegisterModel> GetAsync(int id, CancellationToken cancellationToken = default);

        Task<PagedList<RegisterModel>> GetAsync(RegistersFilter filter, CancellationToken cancellationToken = default);

        /// <summary>
        /// This read is scoped to both an operator id and a branch id, with its own operator filter
        /// type.
        /// </summary>
        Task<PagedList<RegisterModel>> GetAsync(int operatorId, int branchId, OperatorRegisterFilter filter, CancellationToken cancellationToken = default);

        Task<CreateResult> CreateAsync(RegisterModelCreate item, CancellationToken cancellationToken = default);

        Task<UpdateResult> UpdateAsync(RegisterModelUpdate item, CancellationToken cancellationToken = default);

        Task<DeleteResult> DeleteAsync(int id, CancellationToken cancellationToken = default);

        Task<UpdateResult> UnDeleteAsync(int id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes no id or filter, only a cancellation token.
        /// </summary>
        Task<RegisterModel> CurrentAsync(CancellationToken cancellationToken = default);
    }
}
