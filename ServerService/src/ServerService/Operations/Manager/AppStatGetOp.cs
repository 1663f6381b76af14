/*
 * Fetches app statistics, filtered when the command carries filters and unfiltered otherwise, and
 * completes with the result; any exception is routed to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using System.Linq.Expressions;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class AppStatGetOp : ManagerOpBase
    {
        public AppStatGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                IEnumerable<AppStat> stats;

                IEnumerable<Filter> filters;
                // When parameter 1 cannot be obtained as filters, the parameterless AppStatGet
                // overload is used instead, so a command with no parameter 1 still returns
                // statistics.
                if (TryGetParameterAt(1, out filters))
                {
                    stats = this.Service.AppStatGet(filters);
                }
                else
                {
                    stats = this.Service.AppStatGet();
                }

                this.RaiseCompleted(stats);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
