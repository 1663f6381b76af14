/*
 * Contract for user agreements: paged and by-id reads, create, update, delete, two resets of
 * agreement states, and a pending-for-user read.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserAgreementsService
    {
        Task<PagedList<UserAgreementModel>> GetUserAgreementsAsync(UserAgreementsFilter filter, CancellationToken ct = default);
        Task<UserAgreementModel> GetUserAgreementByIdAsync(int id, CancellationToken ct = default);
        Task<CreateResult> CreateUserAgreementAsync(UserAgreementModelCreate item, CancellationToken ct = default);
        Task<UpdateResult> UpdateUserAgreementAsync(UserAgreementModelUpdate item, CancellationToken ct = default);
        Task<DeleteResult> DeleteUserAgreementAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Both resets return DeleteResult; this one is keyed by agreement id, the next by user id.
        /// </summary>
        Task<DeleteResult> ResetUserAgreementStatesAsync(int userAgreementId, CancellationToken ct = default);
        Task<DeleteResult> ResetUserAgreementUserStatesAsync(int userId, CancellationToken ct = default);
        /// <summary>
        /// Combines a user id with the same UserAgreementsFilter the general read uses.
        /// </summary>
        Task<PagedList<UserAgreementModel>> GetPendingUserAgreementsForUser(int userId, UserAgreementsFilter filter, CancellationToken ct = default);
    }
}
