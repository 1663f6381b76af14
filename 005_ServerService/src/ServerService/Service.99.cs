using Gizmo.Common.Configuration;
using Gizmo.Common.Utils;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Server.Shared;
using Gizmo.Server.Shared.Exceptions;
using Gizmo.Server.Shared.Extensions;
using Gizmo.Server.Shared.Reflection;
using Gizmo.Shared;
using GizmoServerNetFramework;
using HDMIDevice.Shared;
using MessagePack;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.VisualBasic.FileIO;
using Serilog;
using ServerService.Backup;
using ServerService.LDAPAuthentication;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Games;
using ServerService.Reporting.Reports.Hosts;
using ServerService.Reporting.Reports.Inventory;
using ServerService.Reporting.Reports.UserSessionCanteenSales;
using ServerService.Settings;
using ServerService.Utils;
using System.ComponentModel.Composition;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.Loader;
using System.Security.Claims;

namespace ServerService
{
    [Export(typeof(Gizmo.Server.Services.IGizmoService)),
      Export(typeof(Gizmo.Server.Services.IHostService)),
      Export(typeof(ILicenseManagmentService)),
      Export(typeof(IConfigurableService)),
      Export(typeof(IUserService)),
      Export(typeof(Gizmo.Server.Services.IGizmoServiceLog)),
      Export(typeof(Gizmo.DAL.IDBRepository)),      
      Export,
      Export(typeof(Gizmo.DAL.IGizmoDbContextProvider)),
      Export(typeof(Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
    }
}
