/*
 * Contract for reading products for a user and nullable host group id, as a filtered page or one
 * by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserProductsService
	{

		Task<PagedList<UserProductModel>> GetUserProductsAsync(int userId, int? hostGroupId, UserProductsFilter filter, CancellationToken ct = default);
		Task<UserProductModel> GetUserProductByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default);

	}
}
