/*
 * Starts account creation for a mobile phone number, passing the number and the chosen
 * confirmation code delivery method to the registration service and returning its result.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class AccountCreationByMobilePhoneStartOp : ClientOpBase
    {
        public AccountCreationByMobilePhoneStartOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            { 
                TryGetParameterAt<string>(1, out var mobilePhone);
                // Parameter 2 selects how the confirmation code is delivered; it is read as the
                // enum type and passed on unchanged.
                TryGetParameterAt<Gizmo.ConfirmationCodeDeliveryMethod>(2, out var method);

                var registrationService = Service.Current.ServiceProvider.GetRequiredService<RegistrationService>();
                var result = registrationService.AccountCreationByMobilePhoneStartAsync(mobilePhone, method).ConfigureAwait(false).GetAwaiter().GetResult();
           
                RaiseCompletedWithParam(result);
            }
            catch
            {
                // The bare catch reports failure through RaiseFailed with no exception argument.
                RaiseFailed();
            }
        }
    }
}
