/*
 * Rejects an assistance request for a manager command. It reads an int id from parameter 1 as
 * MessagePack bytes, resolves IAssistanceRequestService from the global service provider, blocks
 * on RejectAsync, and completes with the result. If the parameter is absent, invalid parameters
 * are raised; any exception raises failure.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations.Manager
{
    [MessagePackSerialize]
    internal class AssistanceRequestRejectOp : MessagePackOpBase
    {
        public AssistanceRequestRejectOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // Bytes that fail to deserialize throw here, so they reach RaiseFailed rather than
                // RaiseInvalidParams.
                if (TryReadObject(1, out int id))
                {
                    IAssistanceRequestService assistanceRequestService = Service.Current.ServiceProvider.GetRequiredService<IAssistanceRequestService>();

                    // GetResult blocks this thread and rethrows the task's own exception, which
                    // the catch below then reports.
                    var result = assistanceRequestService.RejectAsync(id).GetAwaiter().GetResult();

                    RaiseCompletedWithParam(result);
                }
                else
                {
                    RaiseInvalidParams();
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
