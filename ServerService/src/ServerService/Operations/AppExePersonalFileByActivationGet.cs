/*
 * Looks up the personal file for a given activation type and returns the service's result.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class AppExePersonalFileByActivationGet : ClientOpBase
    {
        public AppExePersonalFileByActivationGet(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // A missing or unreadable activation at position 1 ends the op with an
                // invalid-parameter report naming "activation", and no lookup is made.
                if (!TryGetParameterAt<PersonalFileActivationType>(1, out var activation))
                {
                    RaiseInvalidParams("activation");
                    return;
                }

                // The cast repeats the declared type of the out variable.
                var entityId = Service.Current.AppExePersonalFileGetByActivation((PersonalFileActivationType)activation);
                RaiseCompletedWithParam(entityId);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
