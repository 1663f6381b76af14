/*
 * Reports whether a user with the given username exists, using the string at position 1.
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
    class UsernameExistOp : ClientOpBase
    {
        public UsernameExistOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // A missing or non-string username ends the op with an invalid "username" report
                // and no lookup.
                if (!TryGetParameterAt<string>(1, out var username))
                {
                    RaiseInvalidParams("username");
                    return;
                }

                // The check runs synchronously, and its result returns as the completion
                // parameter.
                var result =  Service.Current.UserExist(username);
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
