/*
 * Returns SMS provider metadata for a manager command. It resolves SMSProviderService from this
 * operation's Service.ServiceProvider. If parameter 1 deserializes to a Guid, the response is the
 * single metadata item for that scheme; otherwise it is the whole list. Failures pass on only the
 * exception message.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Linq;

namespace ServerService.Operations.Manager
{
    internal class SmsProviderMetadataGetOp : MessagePackOpBase
    {
        public SmsProviderMetadataGetOp(IDispatcherCommand command) : base(command) { }
        public override void Execute()
        {
            try
            {
                // The service is resolved before the parameter is read, so a missing registration
                // fails the command on both branches.
                SMSProviderService smsProviderService = this.Service.ServiceProvider.GetRequiredService<SMSProviderService>();
                if (TryReadObject(1, out Guid smsProviderScheme))
                {
                    PaymentProviderMetadataModel response = smsProviderService.MetaDataGet(smsProviderScheme);
                    RaiseCompletedWithParam(response);
                }
                else
                {
                    // This branch also runs when parameter 1 is absent, so a command with no
                    // parameter returns metadata for every provider.
                    var response = smsProviderService.MetaDataGet().ToList();
                    RaiseCompletedWithParam(response);
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(new Exception(ex.Message));
            }
        }
    }
}
