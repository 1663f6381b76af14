/*
 * Handles two manager dispatcher commands for app enterprises. The read returns
 * Service.AppEnterpriseGet's result through RaiseCompletedWithParam. The add takes the entity from
 * parameter 1 and completes with its Id.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
sealed class AppEnterpriseGetOp : ManagerOpBase
{
    public AppEnterpriseGetOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get appEnterprises
            var appEnterprises = Service.AppEnterpriseGet();

            // notify completed
            RaiseCompletedWithParam(appEnterprises);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class AppEnterpriseAddOp : ManagerOpBase
{
    public AppEnterpriseAddOp(IDispatcherCommand cmd) : base(cmd) { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // add appEnterprise
        var data = GetParameterAt<AppEnterprise>(1);
        // Id is read only after AppEnterpriseAdd returns, so the reply carries whatever Id the
        // entity holds at that point.
        Service.AppEnterpriseAdd(data);

        // notify completed
        RaiseCompleted(data.Id);
    }
}
