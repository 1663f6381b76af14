/*
 * Completes member registration without a token from a profile model, a password and agreement
 * states, and returns the registration service's result.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class MemberRegistrationCompleteOp : ClientOpBase
    {
        public MemberRegistrationCompleteOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // The parameters at positions 1 to 3 are decoded with MessagePackTryReadObject in
                // the order profile, password, agreements.
                this.MessagePackTryReadObject<UserProfileModelCreate>(1, out var inputUserMemberModel);
                this.MessagePackTryReadObject<string>(2, out var password);
                this.MessagePackTryReadObject<System.Collections.Generic.List<Gizmo.Web.Api.Models.UserAgreementModelState>>(3, out var userAgreements);

                var registrationService = Service.Current.ServiceProvider.GetRequiredService<RegistrationService>();
                // Compared with AccountCreationCompleteOp, this passes a profile model and a
                // password instead of a user entity and a secret, to the same method name.
                var result = registrationService.AccountCreationCompleteAsync(inputUserMemberModel, password, userAgreements).ConfigureAwait(false).GetAwaiter().GetResult();

                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
