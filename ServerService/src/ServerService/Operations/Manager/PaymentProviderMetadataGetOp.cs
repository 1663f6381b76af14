/*
 * Returns payment provider metadata for a manager command. It reads an optional Guid from the
 * MessagePack bytes in parameter 1. With a value, the result is a one-item list from MetaDataGet
 * for that scheme; with null, it is the full MetaDataGet list. The response is completed as a
 * parameter and serialized by the base class.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerService.Operations.Manager
{
    internal class PaymentProviderMetadataGetOp : MessagePackOpBase
    {
        public PaymentProviderMetadataGetOp(IDispatcherCommand command) : base(command) { }
        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out Guid? paymentProviderScheme))
                {

                    PaymentProviderService paymentProviderService = Service.Current.ServiceProvider.GetRequiredService<PaymentProviderService>();
                    IEnumerable<PaymentProviderMetadataModel> response = Enumerable.Empty<PaymentProviderMetadataModel>();
                    if (paymentProviderScheme.HasValue)
                        response = new List<PaymentProviderMetadataModel> { paymentProviderService.MetaDataGet(paymentProviderScheme.Value) };
                    else
                        response = paymentProviderService.MetaDataGet().ToList();

                    RaiseCompletedWithParam(response);

                }
            }
            catch (Exception ex)
            {
                // Only the message text is passed on; the original exception type, stack trace and
                // inner exceptions are not.
                RaiseFailed(new Exception(ex.Message));
            }
        }
    }
}
