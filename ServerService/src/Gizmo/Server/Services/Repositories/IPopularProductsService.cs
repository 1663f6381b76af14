/*
 * Contract for a filtered read of popular products as an unpaged sequence with an optional
 * cancellation token.
 */
using Gizmo.Web.Api.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IPopularProductsService
    {
        Task<IEnumerable<PopularProductModel>> GetPopularProductsAsync(PopularProductsFilter filter, CancellationToken ct = default);
    }
}
