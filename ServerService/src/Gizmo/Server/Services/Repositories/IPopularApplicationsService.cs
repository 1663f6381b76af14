/*
 * Contract for a filtered read of popular applications, returned as a plain sequence rather than a
 * paged list.
 */
using Gizmo.Web.Api.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IPopularApplicationsService
	{
        Task<IEnumerable<PopularApplicationModel>> GetPopularApplicationsAsync(PopularApplicationsFilter filter, CancellationToken ct = default);
    }
}
