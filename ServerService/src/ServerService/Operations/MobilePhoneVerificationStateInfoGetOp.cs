/*
 * Returns mobile phone verification state information for a username and phone number read from
 * positions 1 and 2.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class MobilePhoneVerificationStateInfoGetOp : ClientOpBase
    {
        public MobilePhoneVerificationStateInfoGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            { 
                TryGetParameterAt<string>(1, out var username);
                TryGetParameterAt<string>(2, out var mobilePhone);

                // usersService here is the VerificationsService, resolved through the op's
                // GetRequiredService helper.
                var usersService = this.GetRequiredService<VerificationsService>();
                // Both strings go to the service as read, and the thread blocks until the result
                // arrives.
                var result = usersService.MobliePhoneVerificationStateInfoGetAsync(username, mobilePhone).ConfigureAwait(false).GetAwaiter().GetResult();
           
                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
