/*
 * Returns the whole application info container from the running service without passing any
 * session user.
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
    class AppInfoContainerGetOp : ClientOpBase
    {
        public AppInfoContainerGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // Compare AppInfoUserContainerGetOp, which calls the overload taking a user id.
                var result = Service.Current.AppInfoContainerGet();
                this.RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                // Any exception becomes a failure carrying that exception.
                RaiseFailed(e);
            }
        }
    }
}
