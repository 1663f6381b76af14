/*
 * Handles manager dispatcher commands for host layout groups: listing, add, update, remove, and
 * setting or fetching a group's image. Each op raises started, reads its inputs from the command
 * by position, calls the matching Service method and raises completed. The add and update replies
 * echo the entity that was passed in. The image ops address a group by the int id at parameter 1,
 * and the set op also reads the image bytes from parameter 2. Only the listing catches exceptions
 * and turns them into RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
sealed class HostLayoutGroupGetOp : ManagerOpBase
{
    public HostLayoutGroupGetOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get hostLayoutGroup
            var result = Service.HostLayoutGroupGet();

            // notify completed
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            // The try covers RaiseStarted too, so a failure anywhere in the listing is reported
            // here rather than thrown.
            RaiseFailed(ex);
        }
    }
}

sealed class HostLayoutGroupAddOp : ManagerHostOpBase
{
    public HostLayoutGroupAddOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // add hostLayoutGroup
        var data = GetParameterAt<HostLayoutGroup>(1);
        // Completes with the same object it handed to HostLayoutGroupAdd, so any change the
        // service made to it is what the caller gets back.
        Service.HostLayoutGroupAdd(data);

        // notify completed
        RaiseCompleted(data);
    }
}

sealed class HostLayoutGroupUpdateOp : ManagerHostOpBase
{
    public HostLayoutGroupUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // update hostLayoutGroup
        var data = GetParameterAt<HostLayoutGroup>(1);
        Service.HostLayoutGroupUpdate(data);

        // notify completed
        RaiseCompleted(data);
    }
}

sealed class HostLayoutGroupRemoveOp : ManagerHostOpBase
{
    public HostLayoutGroupRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // remove hostLayoutGroup
        var data = GetParameterAt<int>(1);
        Service.HostLayoutGroupRemove(data);

        // notify completed
        RaiseCompleted();
    }
}

sealed class HostLayoutGroupImageSetOp : ManagerHostOpBase
{
    public HostLayoutGroupImageSetOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();
        // Group id comes first and image bytes second; the two are passed together to
        // HostLayoutGroupImageSet, and the op completes with no value.
        var hostLayoutGroupId = GetParameterAt<int>(1);
        var image = GetParameterAt<byte[]>(2);
        // set hostLayoutGroup image
        Service.HostLayoutGroupImageSet(hostLayoutGroupId, image);

        // notify completed
        RaiseCompleted();
    }
}

sealed class HostLayoutGroupImageGetOp : ManagerHostOpBase
{
    public HostLayoutGroupImageGetOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // get hostLayoutGroup image
        var hostLayoutGroupId = GetParameterAt<int>(1);
        // The image is returned through RaiseCompleted as a single value, not through
        // RaiseCompletedWithParam as in the listing.
        var image = Service.HostLayoutGroupImageGet(hostLayoutGroupId);

        // notify completed
        RaiseCompleted(image);
    }
}
