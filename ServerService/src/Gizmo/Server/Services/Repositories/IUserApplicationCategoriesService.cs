/*
 * Contract for a paged, filtered read of application categories for a user, with an optional host
 * group id that may be null.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserApplicationCategoriesService
    {
        Task<PagedList<UserApplicationCategoryModel>> GetUserApplicationCategoriesAsync(int userId, int? hostGroupId, UserApplicationCategoriesFilter filter, CancellationToken ct = default);
    }
}
