/*
 * Handles manager dispatcher commands that add, update and remove user groups, and one that checks
 * whether a user group is disallowed on a host group. Every op runs inside a try block, so any
 * exception, including one from a parameter read, ends in RaiseFailed. Add and update echo the
 * UserGroup they were given, and removal completes with no value. The check replies with the
 * service's answer through RaiseCompletedWithParam.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
sealed class UserGroupAddOp : ManagerHostOpBase
{
    public UserGroupAddOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // add new user group
            var data = GetParameterAt<UserGroup>(1);
            // The reply is the same UserGroup object passed to UserGroupAdd, read after the call
            // returns.
            Service.UserGroupAdd(data);

            // notify completed
            RaiseCompleted(data);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserGroupUpdateOp : ManagerHostOpBase
{
    public UserGroupUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // update user group
            var data = GetParameterAt<UserGroup>(1);
            Service.UserGroupUpdate(data);

            // notify completed
            RaiseCompleted(data);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserGroupRemoveOp : ManagerHostOpBase
{
    public UserGroupRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // remove user group
            var userGroupId = GetParameterAt<int>(1);
            // Parameter 2 is optional. When it is absent, newUserGroupId stays null, and
            // UserGroupRemove receives that null as its second argument.
            int? newUserGroupId = null;
            if (TryGetParameterAt<int?>(2, out var tmpNewUserGroupId))
            {
                newUserGroupId = tmpNewUserGroupId;
            }
            Service.UserGroupRemove(userGroupId, newUserGroupId);

            // notify completed
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

[ProtoSerialize]
sealed class UserGroupHostDisallowedOp : ManagerHostOpBase
{
    public UserGroupHostDisallowedOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // check if parameter exist
            if (!TryGetParameterAt<int>(1, out var userGroupId))
            {
                // Each missing id is reported by its name and Execute returns at once. The service
                // is never queried, and no completion follows the started notification.
                RaiseInvalidParams("userGroupId");
                return;
            }

            // check if parameter exist
            if (!TryGetParameterAt<int>(2, out var hostGroupId))
            {
                RaiseInvalidParams("hostGroupId");
                return;
            }

            // check if user is disallowed
            var disallowed = Service.UserGroupHostIsDisallowedGet(userGroupId, hostGroupId);

            // notify completed
            RaiseCompletedWithParam(disallowed);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
