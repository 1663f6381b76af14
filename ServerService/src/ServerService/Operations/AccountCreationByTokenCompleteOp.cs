/*
 * Completes account creation from a token by combining the token, the submitted user and the
 * agreement states read from the command, and returns the registration service's result.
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
    class AccountCreationByTokenCompleteOp : ClientOpBase
    {
        public AccountCreationByTokenCompleteOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                TryGetParameterAt<string>(1, out var token);
                TryGetParameterAt<UserMember>(2, out var inputUser);
                // Position 3 holds the user's agreement answers as a list of agreement states;
                // positions 1 and 2 hold the token and the user entity.
                TryGetParameterAt<System.Collections.Generic.List<Gizmo.Web.Api.Models.UserAgreementModelState>>(3, out var userAgreementStates);

                var registrationService = Service.Current.ServiceProvider.GetRequiredService<RegistrationService>();
                // agreementStates is passed by name because this overload places other optional
                // parameters before it.
                var result = registrationService.AccountCreationCompleteByTokenAsync(token, inputUser, agreementStates: userAgreementStates).ConfigureAwait(false).GetAwaiter().GetResult();

                // The service result goes back to the caller as the completion parameter; any
                // exception instead ends in RaiseFailed.
                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
