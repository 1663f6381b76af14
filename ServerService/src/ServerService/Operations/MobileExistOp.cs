/*
 * Reports whether users exist with a given mobile phone number, as answered by the service's
 * CheckUsersByPhoneAsync.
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
    class MobileExistOp : ClientOpBase
    {
        public MobileExistOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // A missing or non-string value at position 1 ends the op with an invalid "mobile"
                // report.
                if (!TryGetParameterAt<string>(1, out var mobile))
                {
                    RaiseInvalidParams("mobile");
                    return;
                }

                // GetResult blocks until the async check completes and rethrows its exception.
                var result = Service.Current.CheckUsersByPhoneAsync(mobile).GetAwaiter().GetResult();
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
