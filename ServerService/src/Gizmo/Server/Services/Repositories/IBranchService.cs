/*
 * Contract for reading, creating and updating branches, with no delete member; reads come as paged
 * filtered lists or a single branch by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IBranchService
    {
        Task<PagedList<BranchModel>> GetAsync(BranchFilter filter, CancellationToken cancellationToken = default);

        Task<BranchModel> GetAsync(int id, CancellationToken cancellationToken = default);

        /// <summary>
        /// This third read overload is scoped by an operator id and takes its own operator filter
        /// type.
        /// </summary>
        Task<PagedList<BranchModel>> GetAsync(int operatorId, OpeatorBranchFilter filter, CancellationToken cancellationToken = default);

        Task<CreateResult> CreateAsync(BranchModelCreate model, CancellationToken cancellationToken = default);

        Task<UpdateResult> UpdateAsync(BranchModelUpdate model, CancellationToken cancellationToken = default);
    }
}
