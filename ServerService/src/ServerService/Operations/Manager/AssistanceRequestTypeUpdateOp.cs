/*
 * Updates an assistance request type from a manager command. It deserializes an
 * AssistanceRequestTypeModelUpdate from the MessagePack bytes in parameter 1, passes it to
 * IAssistanceRequestTypeService.UpdateAsync, waits for it synchronously, and completes with the
 * result. If the parameter is absent, invalid parameters are raised; any exception raises failure.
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
    internal class AssistanceRequestTypeUpdateOp : MessagePackOpBase
    {
        public AssistanceRequestTypeUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out AssistanceRequestTypeModelUpdate? model))
                {
                    IAssistanceRequestTypeService assistanceRequestsTypeService = Service.Current.ServiceProvider.GetRequiredService<IAssistanceRequestTypeService>();

                    // TryReadObject succeeds whenever the parameter is a byte array, so the model
                    // passed on is whatever MessagePack produced from those bytes.
                    var result = assistanceRequestsTypeService.UpdateAsync(model!).GetAwaiter().GetResult();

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
