/*
 * Contract for managing assistance request types: paged filtered reads, lookup by id, create,
 * update, and a delete with a matching undelete.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IAssistanceRequestTypeService
    {
        Task<PagedList<AssistanceRequestTypeModel>> GetAsync(AssistanceRequestTypeFilter filter, CancellationToken cancellationToken = default);

        Task<AssistanceRequestTypeModel> GetAsync(int id, CancellationToken cancellationToken = default);

        Task<CreateResult> CreateAsync(AssistanceRequestTypeModelCreate createModel, CancellationToken cancellationToken = default);

        Task<DeleteResult> DeleteAsync(int id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns UpdateResult rather than DeleteResult, and takes the same id that DeleteAsync
        /// takes.
        /// </summary>
        Task<UpdateResult> UnDeleteAsync(int id, CancellationToken cancellationToken = default);

        Task<UpdateResult> UpdateAsync(AssistanceRequestTypeModelUpdate updateModel, CancellationToken cancellationToken = default);
    }
}
