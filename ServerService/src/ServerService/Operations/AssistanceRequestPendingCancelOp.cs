/*
 * Cancels the session user's pending assistance request and sends back the service's UpdateResult;
 * no parameters are read, so the session's user id alone selects what is cancelled.
 */
using Serilog;
using SharedLib.Commands;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Services.Repositories;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal class AssistanceRequestPendingCancelOp : ClientOpBase
{
    public AssistanceRequestPendingCancelOp(IDispatcherCommand cmd) : base(cmd)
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
            // Blocking wait; any service exception reaches the catch and RaiseFailed.
            UpdateResult result = assistanceRequestService.CancelAsync(userId).GetAwaiter().GetResult();

            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
