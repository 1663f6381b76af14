/*
 * Contract for shifts: filtered and by-id reads, start, end, lock, unlock and expected-state
 * reads; most actions come in pairs, one addressed by shift id and an Active variant addressed by
 * operator id instead.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IShiftService
    {
        Task<PagedList<ShiftModel>> GetAsync(ShiftFilterModel filter, CancellationToken cancellationToken = default);

        Task<ShiftModel> GetAsync(int id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes an operator id, not a shift id, and yields an ActiveShiftModel.
        /// </summary>
        Task<ActiveShiftModel> ActiveAsync(int operatorId, CancellationToken cancellationToken = default);

        Task<UpdateResult> EndAsync(int shiftId, ShiftEndModel shiftEndModel, CancellationToken cancellationToken = default);

        /// <summary>
        /// Start has no shift-id form; it takes the operator id and a ShiftStartModel and yields a
        /// CreateResult.
        /// </summary>
        Task<CreateResult> StartAsync(int operatorId, ShiftStartModel model, CancellationToken cancellationToken = default);

        Task<UpdateResult> ActiveEndAsync(int operatorId, ShiftEndModel shiftEndModel, CancellationToken cancellationToken = default);

        Task<UpdateResult> ActiveLockAsync(int operatorId, CancellationToken cancellationToken = default);

        Task<UpdateResult> ActiveUnlockAsync(int operatorId, CancellationToken cancellationToken = default);

        Task<UpdateResult> LockAsync(int id, CancellationToken cancellationToken = default);

        Task<UpdateResult> UnlockAsync(int id, CancellationToken cancellationToken = default);

        Task<ShiftExpectedModel> ExpectedAsync(int id, CancellationToken cancellationToken = default);

        Task<ShiftExpectedModel> ActiveExpectedAsync(int operatorId, CancellationToken cancellationToken = default);
    }

}
