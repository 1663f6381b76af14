/*
 * Deletes a user agreement for a manager command. It takes an int id from parameter 1, blocks on
 * UserAgreementsService.DeleteUserAgreementAsync, and completes with the DeleteResult. If the id
 * is absent, invalid parameters are raised; any exception raises failure.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserAgreementDeleteOp : ManagerOpBase
{
    public UserAgreementDeleteOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt(1, out int id))
            {
                // The service is resolved only after the parameter check passes.
                UserAgreementsService userAgreementsService = Service.Current.ServiceProvider.GetRequiredService<UserAgreementsService>();

                DeleteResult result = userAgreementsService.DeleteUserAgreementAsync(id).GetAwaiter().GetResult();

                RaiseCompleted(result);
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
