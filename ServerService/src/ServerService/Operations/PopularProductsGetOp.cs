/*
 * Serves a popular-products query. It decodes the filter, runs it through the popular products
 * service synchronously, and completes with the result; otherwise it reports invalid parameters or
 * a failure.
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
    internal class PopularProductsGetOp : ClientOpBase
    {
        public PopularProductsGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // Only argument 1 is read. If it is not a PopularProductsFilter, the reply names
                // "filters" as the bad parameter.
                if (!MessagePackTryReadObject(1, out PopularProductsFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<PopularProductsService>();
                var retValue = repo.GetPopularProductsAsync(filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
