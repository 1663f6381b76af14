/*
 * Returns the deployment paths for application executables as fetched from the running service;
 * the command carries no parameters.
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
    class AppExeDeploymentPathsGet : ClientOpBase
    {
        public AppExeDeploymentPathsGet(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                var entityId = Service.Current.AppExeDeploymentPathsGet();
                RaiseCompletedWithParam(entityId);
            }
            catch (Exception e)
            {
                // Unlike the bare catch in the registration ops, this passes the caught exception
                // to RaiseFailed.
                RaiseFailed(e);
            }
        }
    }
}
