/*
 * Serves a client request for assistance request types: it decodes a filter from the command,
 * queries the assistance request type service resolved through the base class, and replies with
 * the service's result.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    internal class AssistanceRequestTypesGetOp : ClientOpBase
    {
        public AssistanceRequestTypesGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // A missing or undecodable filter at argument 1 is reported as an invalid
                // parameter, and the service is never called.
                if (!MessagePackTryReadObject(1, out AssistanceRequestTypeFilter filter))
                {
                    RaiseInvalidParams("filter");
                    return;
                }

                var repo = GetRequiredService<IAssistanceRequestTypeService>();
                var retValue = repo.GetAsync(filter).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
