using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;

namespace ServerService
{
    public partial class Service :
        IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService,
        IDatabaseTransactionsService, IApplicationExecutablesRepository, IProductsRepository
    {
    }
}
