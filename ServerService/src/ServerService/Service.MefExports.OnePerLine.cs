using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net.NetworkInformation;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.DAL;
using Serilog.Events;
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Transactions;
using MessagePack;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using System.Text.Json;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]

    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service :
        IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService,
        IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        IDBRepository,
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {

    }
}
