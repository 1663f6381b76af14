/*
 * Counts entities of a type named by the string in parameter 1, optionally narrowed by a Filter
 * sequence in parameter 2, and completes with the count; without a name it reports invalid
 * entityTypeName and never raises started.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

internal class EntityCountOp : ManagerOpBase
{
    public EntityCountOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt<string>(1, out var entityTypeName))
            {
                RaiseStarted();
                // Type.GetType needs an assembly-qualified name for types outside this assembly
                // and the core library, and returns null rather than throwing when the name isn't
                // found.
                var type = Type.GetType(entityTypeName);
                if (!TryGetParameterAt<IEnumerable<Filter>>(2, out var filter))
                {
                    filter = Filter.Default;
                }
                var obj = Service.EntityCount(type, filter);

                RaiseCompleted(obj);
            }
            else
            {
                RaiseInvalidParams("entityTypeName");
            }
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
