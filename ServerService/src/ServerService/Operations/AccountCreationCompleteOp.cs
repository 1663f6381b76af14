/*
 * Completes account creation without a token from a submitted user, a secret and agreement states,
 * and returns the registration service's result.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class AccountCreationCompleteOp : ClientOpBase
    {
        public AccountCreationCompleteOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                TryGetParameterAt<UserMember>(1, out var inputUser);
                // The parameter order differs from the token op: here the user comes first at
                // position 1 and the secret second.
                TryGetParameterAt<string>(2, out var secret);
                TryGetParameterAt<System.Collections.Generic.List<Gizmo.Web.Api.Models.UserAgreementModelState>>(3, out var userAgreementStates);

                // The registration service is resolved from the process-wide provider on each
                // execution rather than kept in a field.
                var registrationService = Service.Current.ServiceProvider.GetRequiredService<RegistrationService>();
                // agreementStates is passed by name because this overload places other optional
                // parameters before it.
                var result = registrationService.AccountCreationCompleteAsync(inputUser, secret, agreementStates: userAgreementStates).ConfigureAwait(false).GetAwaiter().GetResult();

                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
