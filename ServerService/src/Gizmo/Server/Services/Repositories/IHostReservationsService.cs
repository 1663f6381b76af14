/*
 * Contract for looking up the next reservation of one host, identified by its host id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IHostReservationsService
	{
        Task<NextHostReservationModel> GetNextHostReservationAsync(int hostId, CancellationToken ct = default);
    }
}
