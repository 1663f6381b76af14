/*
 * Returns the system license information from Service.License.GetV2Info as the completion value,
 * and sends any exception from that call to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using System;


namespace ServerService.Operations.Manager
{
    internal class SystemLicenseGetV2Op : ManagerOpBase
    {
        public SystemLicenseGetV2Op(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                var value = Service.License.GetV2Info();
                RaiseCompleted(value);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
