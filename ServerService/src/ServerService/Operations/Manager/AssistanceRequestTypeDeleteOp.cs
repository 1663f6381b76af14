/*
 * Deletes an assistance request type by the int id carried as MessagePack bytes in parameter 1. It
 * waits on IAssistanceRequestTypeService.DeleteAsync and completes with the result. If the
 * parameter is absent, invalid parameters are raised; any exception, including a deserialization
 * error, raises failure.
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
    internal class AssistanceRequestTypeDeleteOp : MessagePackOpBase
    {
        public AssistanceRequestTypeDeleteOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out int id))
                {
                    IAssistanceRequestTypeService assistanceRequestsTypeService = Service.Current.ServiceProvider.GetRequiredService<IAssistanceRequestTypeService>();

                    // The service is resolved only after the id has been read, so a command with a
                    // bad parameter never touches it.
                    var result = assistanceRequestsTypeService.DeleteAsync(id).GetAwaiter().GetResult();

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
