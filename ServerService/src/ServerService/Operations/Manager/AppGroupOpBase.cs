/*
 * Handles the manager dispatcher commands for app groups: a listing, plus add, update and remove.
 * Each op raises started, reads one input from parameter 1, calls the matching Service method and
 * raises completed. That input is a whole AppGroup, or an int id for removal. Only the listing
 * wraps its work in try/catch and reports exceptions through RaiseFailed; in the other three,
 * exceptions leave Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
sealed class AppGroupGetOp : ManagerOpBase
{
    public AppGroupGetOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get appGroups
            var appGroups = Service.AppGroupGet();

            // notify completed
            RaiseCompletedWithParam(appGroups);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class AppGroupAddOp : ManagerHostOpBase
{
    public AppGroupAddOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // add appGroup
        var data = GetParameterAt<AppGroup>(1);
        // The reply is data.Id read after AppGroupAdd returns, not a value the service returns.
        Service.AppGroupAdd(data);

        // notify completed
        RaiseCompleted(data.Id);
    }
}

sealed class AppGroupUpdateOp : ManagerHostOpBase
{
    public AppGroupUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // update appGroup
        var data = GetParameterAt<AppGroup>(1);
        Service.AppGroupUpdate(data);

        // notify completed
        RaiseCompleted();
    }
}

/// <summary>
/// Removal takes only the int id at parameter 1 and completes with no value.
/// </summary>
sealed class AppGroupRemoveOp : ManagerHostOpBase
{
    public AppGroupRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // remove appGroup
        var data = GetParameterAt<int>(1);
        Service.AppGroupRemove(data);

        // notify completed
        RaiseCompleted();
    }
}
