/*
 * Lists the names of the client cultures held by the service's static current instance and
 * completes with them; RaiseStarted is not called.
 */
using System;
using System.Linq;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class LanguagesGetOp : ManagerOpBase
    {
        public LanguagesGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // ToList forces the deferred Select to run inside the try, so an enumeration error
                // reaches RaiseFailed.
                var conf = ServerService.Service.Current.ClientCultures
                    .Select(c => c.Name).ToList();

                this.RaiseCompletedWithParam(conf);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
