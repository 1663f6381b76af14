/*
 * Returns the next reservation for the host computer that sent the command. A dispatcher that does
 * not map to a host is denied, a lookup that yields no computer completes with no value, and
 * otherwise the reservation service is queried by that host's id.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    internal class NextHostReservationGetOp : ClientOpBase
    {
        public NextHostReservationGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // No return follows this call, so any exception ThrowAccessDenied raises is
                // reported by the catch below.
                if (!Service.Current.HostComputerTryGet(Dispatcher, out var hostComputer))
                {
                    ThrowAccessDenied();
                }
                if (hostComputer == null)
                {
                    // A host lookup that succeeds but yields no computer completes without a
                    // parameter instead of failing.
                    RaiseCompleted();
                    return;
                }

                var repo = GetRequiredService<HostReservationsService>();
                var retValue = repo.GetNextHostReservationAsync(hostComputer.Id).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
