/*
 * Returns the apps that the service's AppGetWithoutExe selects, using no command parameters, by
 * passing them to RaiseCompletedWithParam; any exception from the query or the completion call is
 * caught and handed to RaiseFailed.
 */
using System;
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Collections.Generic;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class AppGetWithoutExeOp : ManagerOpBase
    {
        public AppGetWithoutExeOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                IEnumerable<App> apps = this.Service.AppGetWithoutExe();

                this.RaiseCompletedWithParam(apps);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
