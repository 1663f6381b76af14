/*
 * Lists assistance requests for a manager command. It deserializes an AssistanceRequestFilter from
 * the MessagePack bytes in parameter 1, queries IAssistanceRequestService.GetAsync with it, blocks
 * until the query finishes, and completes with the result. If the parameter is absent, invalid
 * parameters are raised; any exception, including a deserialization error, raises failure.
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
    internal class AssistanceRequestsGetOp : MessagePackOpBase
    {
        public AssistanceRequestsGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out AssistanceRequestFilter filter))
                {
                    IAssistanceRequestService assistanceRequestService = Service.Current.ServiceProvider.GetRequiredService<IAssistanceRequestService>();

                    var result = assistanceRequestService.GetAsync(filter).GetAwaiter().GetResult();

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
