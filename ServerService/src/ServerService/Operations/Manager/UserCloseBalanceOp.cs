/*
 * Closes a user's balance through Service.CloseBalance using the user id at 1 and the Payment
 * sequence at 2, both required, then completes with no result.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class UserCloseBalanceOp : ManagerOpBase
{
    public UserCloseBalanceOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var userId = GetParameterAt<int>(1);
            var payments = GetParameterAt<IEnumerable<Payment>>(2);
            // A HashSet of daily product ids at 3 is optional and becomes null when it can't be
            // read.
            if (!TryGetParameterAt<HashSet<int>>(3, out var dailyProductIds))
            {
                dailyProductIds = null;
            }
            Service.CloseBalance(userId, payments, dailyProductIds);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
