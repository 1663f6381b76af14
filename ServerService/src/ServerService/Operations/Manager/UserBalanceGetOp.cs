/*
 * Returns balance data as a completion parameter, either for one user or from the parameterless
 * Service.UserBalanceGet overload.
 */
using SharedLib.Commands;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserBalanceGetOp : ManagerOpBase
{
    public UserBalanceGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            object obj = null;

            // An int user id at 1 picks the per-user call, where a nullable product id at 2 is
            // optional and defaults to null; without a user id the parameterless call runs
            // instead.
            if (TryGetParameterAt<int>(1, out var userId))
            {
                if (!TryGetParameterAt<int?>(2, out var productId))
                {
                    productId = null;
                }
                obj = Service.UserBalanceGet(userId, productId);
            }
            else
            {
                obj = Service.UserBalanceGet();
            }

            RaiseCompletedWithParam(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
