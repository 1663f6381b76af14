/*
 * Returns reservation data for the host computer behind the calling connection.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SharedLib;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Entities;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class ClientReservationDataGetOp : ClientOpBase
    {
        public ClientReservationDataGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                HostComputer hostComputer;
                // The host computer is resolved from the dispatcher; when none is found, the op
                // completes with no result instead of failing, so an unknown caller gets an empty
                // completion.
                if (!Service.Current.HostComputerTryGet(this.Dispatcher, out hostComputer))
                {
                    RaiseCompleted();
                    return;
                }

                // The host's Id keys the reservation lookup, and the thread blocks until the async
                // call ends.
                var result = Service.Current.ClientReservationDataGetAsync(hostComputer.Id).ConfigureAwait(false).GetAwaiter().GetResult();
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
