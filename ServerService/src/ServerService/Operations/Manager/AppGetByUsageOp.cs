/*
 * Queries apps by usage: five positional command parameters are forwarded unchanged to the
 * service's AppGetByUsage, and the result goes to RaiseCompletedWithParam; any exception is
 * reported through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class AppGetByUsageOp : ManagerOpBase
    {
        public AppGetByUsageOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                // The order is fixed: 1 from, 2 to, 3 row count, 4 result direction, 5 group key;
                // none of them is checked here before the service call.
                DateTime from = this.GetParameterAt<DateTime>(1);
                DateTime to = this.GetParameterAt<DateTime>(2);
                int rows = this.GetParameterAt<int>(3);
                FilterResultDirection resultDirection = this.GetParameterAt<FilterResultDirection>(4);
                string groupKey = this.GetParameterAt<string>(5);

                IEnumerable<App> apps = this.Service.AppGetByUsage(from, to, rows, resultDirection ,groupKey);

                this.RaiseCompletedWithParam(apps);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
