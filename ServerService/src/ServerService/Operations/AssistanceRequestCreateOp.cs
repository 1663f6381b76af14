/*
 * Creates an assistance request for the session user from a client-supplied model read out of the
 * command's MessagePack parameters, then returns the service's CreateResult or reports the
 * failure.
 */
using Serilog;
using SharedLib.Commands;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Services.Repositories;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal class AssistanceRequestCreateOp : ClientOpBase
{
    public AssistanceRequestCreateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
            {
                ThrowAccessDenied();
            }
        
            // The model must sit at parameter index 1; if it cannot be read, the op reports
            // invalid params and the return stops the service from being called.
            if (!MessagePackTryReadObject<AssistanceRequestModelUserCreate>(1, out AssistanceRequestModelUserCreate assistanceRequestModelUserCreate))
            {
                RaiseInvalidParams("assistanceRequestModelUserCreate");
                return;
            }

            var assistanceRequestService = GetRequiredService<IAssistanceRequestService>();
            CreateResult result = assistanceRequestService.CreateAsync(userId, assistanceRequestModelUserCreate).GetAwaiter().GetResult();
            
            
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
