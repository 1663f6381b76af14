/*
 * Contract for reading, creating and resolving assistance requests; every member is asynchronous
 * and takes an optional cancellation token.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IAssistanceRequestService
    {
        Task<PagedList<AssistanceRequestModel>> GetAsync(AssistanceRequestFilter filter, CancellationToken cancellationToken = default);
        Task<AssistanceRequestModel> GetAsync(int id, CancellationToken cancellationToken = default);
        Task<CreateResult> CreateAsync(AssistanceRequestModelCreate createModel, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other create overload, the user id comes as its own argument beside a
        /// user-side create model.
        /// </summary>
        Task<CreateResult> CreateAsync(int userId, AssistanceRequestModelUserCreate createModel, CancellationToken cancellationToken = default);
        Task<UpdateResult> RejectAsync(int id, CancellationToken cancellationToken = default);
        Task<UpdateResult> AcceptAsync(int id, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a user id rather than a request id, unlike reject and accept.
        /// </summary>
        Task<UpdateResult> CancelAsync(int userId, CancellationToken cancellationToken = default);
        Task<bool> GetPendingAnyAsync(int userId, CancellationToken cancellationToken = default);
    }
}
