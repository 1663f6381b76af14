using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

/// <summary>
/// Lists all host groups; any exception is reported through RaiseFailed.
/// </summary>
[ProtoSerialize]
sealed class HostGroupGetOp : ManagerOpBase
{
    public HostGroupGetOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started, return parameters if exist
            RaiseStarted();

            // get host groups
            var hostGroups = Service.HostGroupGet();

            // notify completed with return parameters
            RaiseCompletedWithParam(hostGroups);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

[ProtoSerialize]
sealed class HostGroupAddOp : ManagerHostOpBase
{
    public HostGroupAddOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started, return parameters if exist
        RaiseStarted();

        // There is no try/catch in this handler, so an exception from the parameter read or the
        // service escapes Execute after RaiseStarted has already been raised.
        var data = GetParameterAt<HostGroup>(1);
        Service.HostGroupAdd(data);

        // notify completed with return parameters
        RaiseCompleted(data);
    }
}

[ProtoSerialize]
sealed class HostGroupUpdateOp : ManagerHostOpBase
{
    public HostGroupUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started, return parameters if exist
        RaiseStarted();

        var data = GetParameterAt<HostGroup>(1);
        Service.HostGroupUpdate(data);

        // notify completed with return parameters
        RaiseCompleted(data);
    }
}

/// <summary>
/// Removes a host group by the id given in parameter 1; nothing is returned on completion.
/// </summary>
sealed class HostGroupRemoveOp : ManagerHostOpBase
{
    public HostGroupRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started, return parameters if exist
        RaiseStarted();

        var hostGorupId = GetParameterAt<int>(1);
        Service.HostGroupRemove(hostGorupId);

        // notify completed with return parameters
        RaiseCompleted();
    }
}
