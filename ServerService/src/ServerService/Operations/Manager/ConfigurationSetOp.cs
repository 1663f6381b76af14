/*
 * Applies the ConfigurationRoot at command parameter 1 through the service's ConfigurationSet and
 * completes with no result; RaiseStarted is not called here, and any exception, including one from
 * reading the parameter, goes to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;
using System;

namespace ServerService.Operations.Manager
{
    class ConfigurationSetOp : ManagerOpBase
    {
        public ConfigurationSetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                var conf = this.GetParameterAt<SharedLib.Configuration.ConfigurationRoot>(1);

                this.Service.ConfigurationSet(conf);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
