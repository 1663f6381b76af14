/*
 * Returns the default user group's required-info settings through the running service.
 */
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Gizmo.DAL;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Entities;
using Serilog;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    /// <summary>
    /// No serialization attribute marks this class, unlike the other ops.
    /// </summary>
    class UserGroupDefaultRequiredInfoGetOp : ClientOpBase
    {
        public UserGroupDefaultRequiredInfoGetOp(IDispatcherCommand cmd)
            :base(cmd)
        {}

        public override void Execute()
        {
            try
            {
                var result = Service.Current.UserGroupDefaultRequiredInfoGet();
                // The result is handed to RaiseCompleted, not to RaiseCompletedWithParam as in the
                // other ops.
                RaiseCompleted(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
