/*
 * Returns the required-info settings of the default user group; no session check is made and no
 * parameters are read.
 */
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Gizmo.Server.Services.Repositories;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class GetDefaultUserGroupRequiredInfoOp : ClientOpBase
    {
        public GetDefaultUserGroupRequiredInfoOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // The user groups service is resolved anew on each run.
                var usersGroupService = Service.Current.ServiceProvider.GetRequiredService<UserGroupsService>();
                // Blocks until the async lookup ends; an exception from it is rethrown by
                // GetResult and passed to RaiseFailed.
                var result = usersGroupService.GetDefaultUserGroupRequiredInfoAsync().GetAwaiter().GetResult();
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
