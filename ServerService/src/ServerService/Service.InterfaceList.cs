using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using SharedLib;

namespace ServerService {
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService,
        IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IReportsService, IGizmoDbContextProvider, IDBRepository, IGizmoDbContextProviderConcrete, IBackupService, ISettingsService, IDatabaseLogService, IDatabaseTransactionsService, IClientEventMessageProcessorService, IEventSource {
    }
}
