/*
 * Returns reward points balances. When an int account id sits at index 1, one account's balance is
 * returned; otherwise the all-accounts overload runs. Either result goes back through
 * RaiseCompletedWithParam, and any exception goes to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]    
    class PointsGetBalanceOp : ManagerOpBase
    {
        public PointsGetBalanceOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                object balance = null;
                if (TryGetParameterAt<int>(1, out var accountId))
                {
                    balance = Service.PointsBalanceGet(accountId);
                }
                else
                {
                    balance = Service.PointsBalanceGet();
                }

                RaiseCompletedWithParam(balance);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }

  
}
