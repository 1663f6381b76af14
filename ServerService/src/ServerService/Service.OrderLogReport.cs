/*
 * Adds an accounting order log report method to the partial Service class; the method hands back a
 * newly constructed OrdersLogReportDTO wrapped in a task.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using ServerService.Reporting.Reports.Financial;


namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{

    #region ACCOUNTING

    /// <summary>
    /// Because the method is async and contains no await, the DTO is returned inside an already
    /// completed Task, so callers that await it resume right away.
    /// </summary>
    private async Task<OrdersLogReportDTO> GetOrderLogReport(OrdersLogReportFilterDTO filters)
    {
        return new OrdersLogReportDTO();
    }
        #endregion
}
