/*
 * Contract for a paged, filtered feed read that takes no cancellation token.
 */
using Gizmo.Web.Api.Models;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IFeedsService
	{
        Task<PagedList<FeedModel>> GetFeedsAsync(FeedsFilter filter);

    }
}
