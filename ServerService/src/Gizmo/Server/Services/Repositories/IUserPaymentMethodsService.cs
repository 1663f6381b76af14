/*
 * Contract for reading payment methods for a user id and nullable host group id, as a filtered
 * page or a single method by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserPaymentMethodsService
    {
        Task<PagedList<UserPaymentMethodModel>> GetUserPaymentMethodsAsync(int userId, int? hostGroupId, UserPaymentMethodsFilter filter, CancellationToken ct = default);
        Task<UserPaymentMethodModel> GetUserPaymentMethodByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default);
    }
}
