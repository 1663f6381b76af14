/*
 * Contract for reading application links for a user and nullable host group, as a filtered page or
 * a single link by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserApplicationLinksService
    {
        Task<PagedList<UserApplicationLinkModel>> GetUserApplicationLinksAsync(int userId, int? hostGroupId, UserApplicationLinksFilter filter, CancellationToken ct = default);
        Task<UserApplicationLinkModel> GetUserApplicationLinkByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default);
    }
}
