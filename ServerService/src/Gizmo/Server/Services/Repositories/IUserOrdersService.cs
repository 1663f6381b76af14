/*
 * Contract for a user's orders: a paged filtered read, an availability check for one order line,
 * and order creation.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
	public interface IUserOrdersService
	{
		Task<PagedList<UserOrderModel>> GetUserOrdersAsync(int userId, UserOrdersFilter filters, CancellationToken ct = default);
		/// <summary>
		/// The availability check and order creation also take a nullable host group id; the order
		/// list read does not.
		/// </summary>
		Task<UserProductAvailabilityCheckResult> UserProductAvailabilityCheckAsync(int userId, int? hostGroupId, UserOrderLineModelCreate userOrderLineModelCreate, CancellationToken ct = default);
		Task<UserOrderCreateResultModel> CreateUserOrderAsync(int userId, int? hostGroupId, UserOrderModelCreate userOrderModelCreate, CancellationToken ct = default);
	}
}
