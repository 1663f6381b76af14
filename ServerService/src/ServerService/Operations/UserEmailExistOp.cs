/*
 * Reports whether a user with a given email address exists, using the string at position 1.
 */
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class UserEmailExistOp : ClientOpBase
    {
        public UserEmailExistOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // A missing or non-string address ends the op with an invalid "emailAddress"
                // report and no lookup.
                if (!TryGetParameterAt<string>(1, out var emailAddress))
                {
                    RaiseInvalidParams("emailAddress");
                    return;
                }

                // The check is synchronous, and its result goes back as the completion parameter.
                var result = Service.Current.UserEmailExist(emailAddress);
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
