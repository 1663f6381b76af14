/*
 * Reads a stored options section for a manager command. It takes the section name as a MessagePack
 * string in parameter 1, waits on IOptionsStoreService.ReadAsync, and completes with the
 * StoreOptionsReadPack. Failures pass on only the exception message.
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
    internal class StoreOptionsReadOp : MessagePackOpBase
    {
        public StoreOptionsReadOp(IDispatcherCommand command) : base(command) { }
        public override void Execute()
        {
            try
            {
                if (TryReadObject(1, out string sectionName))
                {
                    // GetService returns null when nothing is registered; the next call then
                    // throws and the catch reports the failure.
                    IOptionsStoreService storeOptions = ServerService.Service.Current.ServiceProvider.GetService<IOptionsStoreService>();
                    StoreOptionsReadPack response = storeOptions.ReadAsync(sectionName).GetAwaiter().GetResult();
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
