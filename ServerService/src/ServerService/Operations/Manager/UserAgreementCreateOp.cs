/*
 * Creates a user agreement for a manager command. It reads a UserAgreementModelCreate from
 * parameter 1, resolves UserAgreementsService from the global service provider, blocks on
 * CreateUserAgreementAsync, and completes with the CreateResult. If the model is absent, invalid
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
internal class UserAgreementCreateOp : ManagerOpBase
{
    public UserAgreementCreateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt<UserAgreementModelCreate>(1, out UserAgreementModelCreate userAgreementModelCreate))
            {
                // The service is resolved only after the parameter check passes, so an invalid
                // command never reaches it.
                UserAgreementsService userAgreementsService = Service.Current.ServiceProvider.GetRequiredService<UserAgreementsService>();

                CreateResult result = userAgreementsService.CreateUserAgreementAsync(userAgreementModelCreate).GetAwaiter().GetResult();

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
