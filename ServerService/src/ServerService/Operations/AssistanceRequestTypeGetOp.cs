/*
 * Fetches one assistance request type by the integer id in parameter index 1 and returns whatever
 * IAssistanceRequestTypeService yields.
 */
using Gizmo.Web.Api.Models;
using Serilog;
using SharedLib.Commands;
using Gizmo.Server.Services.Repositories;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal class AssistanceRequestTypeGetOp : ClientOpBase
{
    public AssistanceRequestTypeGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            // Unlike the other assistance ops, no session user check is made here; only a readable
            // id is required before the lookup.
            if (!MessagePackTryReadObject<int>(1, out int id))
            {
                RaiseInvalidParams("id");
                return;
            }

            var assistanceRequestTypeService = GetRequiredService<IAssistanceRequestTypeService>();

            var result = assistanceRequestTypeService.GetAsync(id).GetAwaiter().GetResult();

            RaiseCompletedWithParam(result);

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
