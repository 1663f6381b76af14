/*
 * Returns the agreement states of the calling session's user.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class UserAgreementStatesGetOp : ClientOpBase
    {
        public UserAgreementStatesGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                // The user comes from the session; no parameters are read.
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                }

                // Blocks until the async lookup completes; its exception is rethrown and caught
                // below, where RaiseFailed gets no exception.
                var result = Service.Current.GetUserAgreementStatesAsync(userId).GetAwaiter().GetResult();
                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
