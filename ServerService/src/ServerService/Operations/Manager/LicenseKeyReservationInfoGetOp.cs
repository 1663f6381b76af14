/*
 * Returns license key reservation data from Service.LicenseKeyReservationGet through
 * RaiseCompletedWithParam. The op takes no parameters, and any exception from the service goes to
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    internal class LicenseKeyReservationInfoGetOp : ManagerOpBase
    {
        public LicenseKeyReservationInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                var data = this.Service.LicenseKeyReservationGet();
                this.RaiseCompletedWithParam(data);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }
}
