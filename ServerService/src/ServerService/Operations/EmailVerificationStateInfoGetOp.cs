/*
 * Returns email verification state information for a username read from position 1, using the
 * verifications service.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class EmailVerificationStateInfoGetOp : ClientOpBase
    {
        public EmailVerificationStateInfoGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            { 
                TryGetParameterAt<string>(1, out var username);

                // The service is resolved through the op's own GetRequiredService helper, unlike
                // the ops that go through Service.Current.ServiceProvider.
                var verificationsService = this.GetRequiredService<VerificationsService>();
                var result = verificationsService.EmailVerificationStateInfoGetAsync(username).ConfigureAwait(false).GetAwaiter().GetResult();
                 
                RaiseCompletedWithParam(result);
            }
            catch
            {
                // The exception is not passed to RaiseFailed here.
                RaiseFailed();
            }
        }
    }
}
