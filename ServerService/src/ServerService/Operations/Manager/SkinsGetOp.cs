/*
 * Reads the service's Skins property and passes it to RaiseCompletedWithParam; there are no
 * parameters, RaiseStarted is not called, and any exception is reported through RaiseFailed.
 */
using System;
using ProtoBuf;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class SkinsGetOp : ManagerOpBase
    {
        public SkinsGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                var skins = this.Service.Skins;

                this.RaiseCompletedWithParam(skins);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
