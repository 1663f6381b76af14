/*
 * Contract for reading product groups for a user and nullable host group id, as a filtered page or
 * one group by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserProductGroupsService
	{
		Task<PagedList<UserProductGroupModel>> GetUserProductGroupsAsync(int userId, int? hostGroupId, UserProductGroupsFilter filter, CancellationToken ct = default);
		Task<UserProductGroupModel> GetUserProductGroupByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default);

	}
}
