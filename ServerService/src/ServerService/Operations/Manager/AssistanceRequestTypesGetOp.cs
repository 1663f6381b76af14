/*
 * Lists assistance request types for a manager command. It deserializes an
 * AssistanceRequestTypeFilter from the MessagePack bytes in parameter 1, queries
 * IAssistanceRequestTypeService.GetAsync with it, blocks until the query finishes, and completes
 * with the result. If the parameter is absent, invalid parameters are raised; any exception raises
 * failure.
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
    internal class AssistanceRequestTypesGetOp : MessagePackOpBase
    {
        public AssistanceRequestTypesGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out AssistanceRequestTypeFilter? filter))
                {
                    IAssistanceRequestTypeService assistanceRequestsTypeService = Service.Current.ServiceProvider.GetRequiredService<IAssistanceRequestTypeService>();

                    // The filter passed on is whatever MessagePack produced from the bytes,
                    // because TryReadObject succeeds for any byte array.
                    var result = assistanceRequestsTypeService.GetAsync(filter!).GetAwaiter().GetResult();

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
