/*
 * Contract for reading news as a filtered page or one item by id; only the by-id read accepts a
 * cancellation token.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface INewsService {
        Task<PagedList<NewsModel>> GetNewsAsync(NewsFilter filter);
        Task<NewsModel> GetNewsByIdAsync(int id, CancellationToken ct = default);
    }
}
