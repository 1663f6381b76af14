/*
 * Builds the online payment configuration for clients from the global payment provider settings.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class OnlinePaymentsConfigurationGetOp : ClientOpBase
    {
        public OnlinePaymentsConfigurationGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // A fresh model is filled with three settings: the presets, whether custom values
                // are allowed, and the minimum amount.
                var result = new PaymentOnlineConfigurationModel();

                result.Presets = Service.Current.Configuration.Global.PaymentProviders.Presets;
                result.AllowCustomValue = Service.Current.Configuration.Global.PaymentProviders.AllowCustomValue;
                result.MinimumAmount = Service.Current.Configuration.Global.PaymentProviders.MinimumAmount;

                RaiseCompletedWithParam(result);
            }
            catch
            {
                // A failure while reading the configuration is reported with no exception passed.
                RaiseFailed();
            }
        }
    }
}
