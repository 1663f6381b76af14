/*
 * Fetches user sessions, filtered when the command supplies a non-null filter list and unfiltered
 * otherwise, and completes with the result; any exception is reported through RaiseFailed.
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
    class UserSessionGetOp : ManagerOpBase
    {
        public UserSessionGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();
                IEnumerable<UserSession> sesss;

                IList<Filter> filters = null;
                // The && short-circuits, so parameter 1 is read only after HasOpParametersCount(1)
                // is true; a list that is present but null leaves filters null, which selects the
                // unfiltered overload.
                if (HasOpParametersCount(1) && GetParameterAt<IList<Filter>>(1) != null)
                {
                    filters = this.GetParameterAt<IList<Filter>>(1);
                }

                if (filters == null)
                {
                    sesss = this.Service.UserSessionGet();
                }
                else
                {
                    sesss = this.Service.UserSessionGet(filters);
                }

                this.RaiseCompletedWithParam(sesss);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
