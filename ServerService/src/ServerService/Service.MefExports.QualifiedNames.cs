using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using MessagePack;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.VisualBasic.FileIO;
using Serilog;
using System.ComponentModel.Composition;
using MySqlConnector;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.Loader;
using System.Security.Claims;

namespace ServerService
{
    [Export(typeof(ServerService.IGizmoService)),
      Export(typeof(ServerService.IHostService)),
      Export(typeof(ILicenseManagmentService)),
      Export(typeof(IConfigurableService)),
      Export(typeof(IUserService)),
      Export(typeof(ServerService.IGizmoServiceLog)),
      Export(typeof(Gizmo.DAL.IDBRepository)),      
      Export,
      Export(typeof(Gizmo.DAL.IGizmoDbContextProvider)),
      Export(typeof(Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
    }
}
