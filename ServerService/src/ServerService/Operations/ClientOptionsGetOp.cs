/*
 * Returns client options for the computer the request comes from; the host computer is resolved
 * from the dispatcher and no session user is checked, and its Id keys the options lookup.
 */
using Serilog;
using SharedLib.Commands;
using Gizmo.Client;
using Gizmo.DAL.Entities;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal sealed class ClientOptionsGetOp : ClientOpBase
{
    public ClientOptionsGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!Service.Current.HostComputerTryGet(Dispatcher, out HostComputer 
                    hostComputer))
            {
                ThrowAccessDenied();
            }
            
            ClientOptions result = 
                Service.Current.ClientOptionsGetAsync(hostComputer.Id).GetAwaiter().GetResult();

            RaiseCompletedWithParam(result);

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
