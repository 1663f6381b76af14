/*
 * Operations for operator accounts: list by filter, create, update, remove, delete and set a
 * password. Each reads positional arguments from the dispatcher command, calls one Service method
 * and raises completed, and any exception in Execute goes to RaiseFailed. Create and update return
 * the instance they were given, while remove, delete and password set complete with no value.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class UserOperatorGetOp : ManagerOpBase
    {
        public UserOperatorGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                // Filter.Default is passed as the fallback for the filter list at index 1.
                var filters = GetParameterAt<IEnumerable<Filter>>(1, Filter.Default);

                var r = Service.UserOperatorGet(filters);
                RaiseCompletedWithParam(r);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class UserOperatorAddOp : ManagerOpBase
    {
        public UserOperatorAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<UserOperator>(1);

                Service.UserOperatorCreate(value);

                // The UserOperator instance handed to UserOperatorCreate is returned, so any
                // fields the call sets on it reach the caller.
                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class UserOperatorUpdateOp : ManagerOpBase
    {
        public UserOperatorUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<UserOperator>(1);

                Service.UserOperatorUpdate(value);

                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    /// <summary>
    /// Passes the id at index 1 to UserOperatorRemove.
    /// </summary>
    class UserOperatorRemoveOp : ManagerOpBase
    {
        public UserOperatorRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                Service.UserOperatorRemove(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }   
    /// <summary>
    /// Has the same shape as UserOperatorRemoveOp but calls UserOperatorDelete instead.
    /// </summary>
    class UserOperatorDeleteOp : ManagerOpBase
    {
        public UserOperatorDeleteOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                Service.UserOperatorDelete(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class UserOperatorSetPasswordOp : ManagerOpBase
    {
        public UserOperatorSetPasswordOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);
                // The operator id comes from index 1 and the new password string from index 2. The
                // string goes to UserOperatorPasswordSet without any change here.
                var newPass = GetParameterAt<string>(2);

                Service.UserOperatorPasswordSet(id, newPass);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
