/*
 * Enables a device by the int id in parameter 1. It blocks on Service.DeviceEnableAsync and
 * completes with no payload. If the id is absent, invalid parameters are raised; any exception
 * raises failure.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class DeviceEnableOp : ManagerOpBase
{
    public DeviceEnableOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out int id))
            {
                RaiseInvalidParams();
                // The early return keeps an invalid command from also reaching the enable call and
                // a completion.
                return;
            }

            Service.DeviceEnableAsync(id).GetAwaiter().GetResult();

            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
