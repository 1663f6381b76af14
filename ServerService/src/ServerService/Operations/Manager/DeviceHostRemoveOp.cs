/*
 * Removes a device host. It requires an int id in parameter 1 and an int trusted in parameter 2,
 * checked in that order, and stops with invalid parameters at the first one that is absent. It
 * blocks on Service.DeviceHostRemoveAsync and completes with the DeleteResult; exceptions raise
 * failure.
 */
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class DeviceHostRemoveOp : ManagerOpBase
{
    public DeviceHostRemoveOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out int id))
            {
                RaiseInvalidParams();
                return;
            }
            if (!TryGetParameterAt(2, out int trusted))
            {
                RaiseInvalidParams();
                return;
            }


            // Both values reach the service unchanged; trusted stays an int and is not turned into
            // a bool here.
            DeleteResult result = Service.DeviceHostRemoveAsync(id,trusted).GetAwaiter().GetResult();

            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
