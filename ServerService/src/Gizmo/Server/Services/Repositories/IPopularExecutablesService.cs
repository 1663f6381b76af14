/*
 * Contract for a filtered read of popular executables; the result is an IEnumerable, not a
 * PagedList.
 */
using Gizmo.Web.Api.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IPopularExecutablesService
	{
        Task<IEnumerable<PopularExecutableModel>> GetPopularExecutablesAsync(PopularExecutablesFilter filter, CancellationToken ct = default);

    }
}
