/*
 * Starts account creation for an email address by reading it from the command and handing it to
 * the registration service, then returns that service's result to the caller.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class AccountCreationByEmailStartOp : ClientOpBase
    {
        public AccountCreationByEmailStartOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                TryGetParameterAt<string>(1, out var email);

                var registrationService = Service.Current.ServiceProvider.GetRequiredService<RegistrationService>();
                // Blocks until the async start call finishes. GetResult rethrows the task's own
                // exception, and the catch below reports it as a failure.
                var result = registrationService.AccountCreationByEmailStartAsync(email).ConfigureAwait(false).GetAwaiter().GetResult();
           
                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
