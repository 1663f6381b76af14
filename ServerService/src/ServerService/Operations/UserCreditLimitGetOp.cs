/*
 * Returns the credit limit of the session user, looked up by the user id the dispatcher's session
 * yields; access is refused when no session user id can be found.
 */
using Serilog;
using SharedLib.Commands;
using Gizmo.Web.Api.Models;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal class UserCreditLimitGetOp : ClientOpBase
{
    public UserCreditLimitGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
            {
                ThrowAccessDenied();
            }
            
            // The user id is the only input; no command parameters are read.
            var result = Service.Current.GetUserCreditLimitAsync(userId).GetAwaiter().GetResult();
        
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
