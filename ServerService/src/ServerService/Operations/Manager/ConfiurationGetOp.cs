/*
 * Reads the current configuration from the service and completes with it; there are no parameters,
 * RaiseStarted is not called, and exceptions are reported through RaiseFailed.
 */
using System;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;

namespace ServerService.Operations.Manager
{
    class ConfiurationGetOp : ManagerOpBase
    {
        public ConfiurationGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                var conf = this.Service.ConfigurationGet();

                this.RaiseCompleted(conf);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
