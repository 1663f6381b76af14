/*
 * Returns user agreements for a manager command without reading any parameter. It asks
 * UserAgreementsService for one page of results and completes with that PagedList; any exception
 * raises failure.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserAgreementGetOp : ManagerOpBase
{
    public UserAgreementGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            UserAgreementsService userAgreementsService = Service.Current.ServiceProvider.GetRequiredService<UserAgreementsService>();

            PagedList<UserAgreementModel> result = userAgreementsService.GetUserAgreementsAsync(new UserAgreementsFilter()
            {
                Pagination = new ModelFilterPagination() { Limit = 1000000 },
            }).GetAwaiter().GetResult();

            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
