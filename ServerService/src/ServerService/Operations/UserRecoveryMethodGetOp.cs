/*
 * Returns the account recovery method for a username through the users service.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class UserRecoveryMethodGetOp : ClientOpBase
    {
        public UserRecoveryMethodGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                string username;
                // The username at position 1 is decoded with MessagePack; if it can't be read, the
                // op reports invalid "username" and stops.
                if (!this.MessagePackTryReadObject<string>(1, out username))
                {
                    RaiseInvalidParams("username");
                    return;
                }

                var usersService = this.GetRequiredService<UsersService>();
                // Blocks until the async lookup ends; exceptions reach the catch, where
                // RaiseFailed gets no exception.
                var result = usersService.RecoveryMethodGetAsync(username).GetAwaiter().GetResult();

                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
