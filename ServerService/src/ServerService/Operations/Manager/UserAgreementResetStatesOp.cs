/*
 * Resets the stored states of one user agreement for a manager command. It takes the agreement id
 * from parameter 1, blocks on UserAgreementsService.ResetUserAgreementStatesAsync, and completes
 * with the DeleteResult. If the id is absent, invalid parameters are raised; any exception raises
 * failure.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserAgreementResetStatesOp : ManagerOpBase
{
    public UserAgreementResetStatesOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt(1, out int userAgreementId))
            {
                UserAgreementsService userAgreementsService = Service.Current.ServiceProvider.GetRequiredService<UserAgreementsService>();

                // The reset reports a DeleteResult, which is completed as returned.
                DeleteResult result = userAgreementsService.ResetUserAgreementStatesAsync(userAgreementId).GetAwaiter().GetResult();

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
