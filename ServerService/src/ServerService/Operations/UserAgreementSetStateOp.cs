/*
 * Records a session user's acceptance or rejection of one user agreement and returns the update
 * result.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class UserAgreementSetStateOp : ClientOpBase
    {
        public UserAgreementSetStateOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                // The user id is taken from the session, so the state is set for the caller rather
                // than for an id supplied in the command.
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                }

                int userAgreementId;
                if (!TryGetParameterAt<int>(1, out userAgreementId))
                {
                    RaiseInvalidParams("userAgreementId");
                    return;
                }

                Gizmo.UserAgreementAcceptState state;
                // The state at position 2 is read as Gizmo.UserAgreementAcceptState; an unreadable
                // value ends the op with an invalid "state" report.
                if (!TryGetParameterAt<Gizmo.UserAgreementAcceptState>(2, out state))
                {
                    RaiseInvalidParams("state");
                    return;
                }

                UpdateResult result = null;
                // Only Accept takes the accept path; every other state value goes to rejection, so
                // any value besides Accept sends, for example, agreement 5 to
                // RejectUserAgreementForUserAsync.
                if (state == Gizmo.UserAgreementAcceptState.Accept)
                {
                    result = Service.Current.AcceptUserAgreementForUserAsync(userAgreementId, userId).GetAwaiter().GetResult();
                }
                else
                {
                    result = Service.Current.RejectUserAgreementForUserAsync(userAgreementId, userId).GetAwaiter().GetResult();
                }

                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
