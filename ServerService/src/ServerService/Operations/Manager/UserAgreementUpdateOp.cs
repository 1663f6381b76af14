/*
 * Updates a user agreement for a manager command. It reads a UserAgreementModelUpdate from
 * parameter 1, resolves UserAgreementsService from the global service provider, blocks on
 * UpdateUserAgreementAsync, and completes with the UpdateResult. If the model is absent, invalid
 * parameters are raised; any exception raises failure.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserAgreementUpdateOp : ManagerOpBase
{
    public UserAgreementUpdateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt<UserAgreementModelUpdate>(1, out UserAgreementModelUpdate userAgreementModelUpdate))
            {
                // The service is resolved only after the parameter check passes, so an invalid
                // command never reaches it.
                UserAgreementsService userAgreementsService = Service.Current.ServiceProvider.GetRequiredService<UserAgreementsService>();

                UpdateResult result = userAgreementsService.UpdateUserAgreementAsync(userAgreementModelUpdate).GetAwaiter().GetResult();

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
