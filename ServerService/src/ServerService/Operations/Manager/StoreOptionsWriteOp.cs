/*
 * Writes stored options for a manager command. It deserializes a StoreOptionsWritePack from the
 * MessagePack bytes in parameter 1, waits on IOptionsStoreService.WriteAsync, and completes with
 * no payload. Failures pass on only the exception message.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using SharedLib;

using System;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;

namespace ServerService.Operations.Manager
{
    internal class StoreOptionsWriteOp : MessagePackOpBase
    {
        public StoreOptionsWriteOp(IDispatcherCommand command) : base(command) { }
        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out StoreOptionsWritePack optionsWritePack))
                {
                    // GetService returns null when nothing is registered; the next call then
                    // throws and the catch reports the failure.
                    IOptionsStoreService storeOptions = ServerService.Service.Current.ServiceProvider.GetService<IOptionsStoreService>();
                    storeOptions.WriteAsync(optionsWritePack).GetAwaiter().GetResult();
                    RaiseCompleted();
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(new Exception(ex.Message));
            }

        }
    }
}
