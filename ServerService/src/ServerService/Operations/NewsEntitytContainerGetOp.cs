/*
 * Returns the news entity container from the running service; no session or parameters are
 * involved.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class NewsEntitytContainerGetOp : ClientOpBase
    {
        public NewsEntitytContainerGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // The container is sent back unchanged as the completion parameter, and any
                // exception becomes a failure carrying it.
                var result = Service.Current.NewsEntityContainerGet();
                this.RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
