/*
 * Creates a payment intent for a deposit on behalf of the calling session's user and returns the
 * payment intent service's result.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class PaymentIntentCreateOp : ClientOpBase
    {
        public PaymentIntentCreateOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                }

                PaymentIntentCreateParametersDepositModel parameters;
                // The deposit parameters at position 1 are decoded with MessagePack; if they can't
                // be read, the op reports invalid "parameters" and stops.
                if (!this.MessagePackTryReadObject<PaymentIntentCreateParametersDepositModel>(1, out parameters))
                {
                    RaiseInvalidParams("parameters");
                    return;
                }
                // The session user id overwrites whatever UserId the client put in the parameters,
                // so the intent is tied to the session's user rather than to a client-supplied id.
                parameters.UserId = userId;

                var paymentIntentService = this.GetRequiredService<PaymentIntentService>();               
                var result = paymentIntentService.PaymentIntentCreateAsync(parameters).GetAwaiter().GetResult();
           
                RaiseCompletedWithParam(result);
            }
            catch
            {
                RaiseFailed();
            }
        }
    }
}
