/*
 * Takes no parameters: fetches open user session info from the service and completes with it as a
 * parameter, without raising started first; exceptions go to RaiseFailed.
 */
using SharedLib.Commands;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserSessionOpenInfoGet : ManagerOpBase
{
    public UserSessionOpenInfoGet(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            var info = Service.UserSessionOpenInfoGet();
            RaiseCompletedWithParam(info);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
