/*
 * Completes member registration from a token by reading four MessagePack-encoded parameters and
 * handing them to the registration service, then returns its result.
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
    class MemberRegistrationByTokenCompleteOp : ClientOpBase
    {
        public MemberRegistrationByTokenCompleteOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // Parameters are decoded with MessagePackTryReadObject rather than
                // TryGetParameterAt: token, profile model, password, then agreement states at
                // positions 1 to 4.
                this.MessagePackTryReadObject<string>(1, out var token);
                this.MessagePackTryReadObject<UserProfileModelCreate>(2, out var inputUserMemberModel);
                this.MessagePackTryReadObject<string>(3, out var password);
                this.MessagePackTryReadObject<System.Collections.Generic.List<Gizmo.Web.Api.Models.UserAgreementModelState>>(4, out var userAgreements);

                var registrationService = Service.Current.ServiceProvider.GetRequiredService<RegistrationService>();
                // All four values go to the overload positionally, with the password between the
                // profile and the agreements.
                var result = registrationService.AccountCreationCompleteByTokenAsync(token, inputUserMemberModel, password, userAgreements).ConfigureAwait(false).GetAwaiter().GetResult();

                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
