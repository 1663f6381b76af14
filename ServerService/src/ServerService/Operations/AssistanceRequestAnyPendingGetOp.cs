/*
 * Reports whether the session user has any pending assistance request: the user id comes from the
 * dispatcher's session, IAssistanceRequestService answers, and the boolean is returned through
 * RaiseCompletedWithParam.
 */
using Serilog;
using SharedLib.Commands;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Services.Repositories;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal class AssistanceRequestAnyPendingGetOp : ClientOpBase
{
    public AssistanceRequestAnyPendingGetOp(IDispatcherCommand cmd) : base(cmd)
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

            var assistanceRequestService = GetRequiredService<IAssistanceRequestService>();
            // Blocking on the task rethrows its exception unwrapped, so RaiseFailed gets the
            // original error.
            bool result = assistanceRequestService.GetPendingAnyAsync(userId).GetAwaiter().GetResult();
            
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
