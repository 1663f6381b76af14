/*
 * Reads user balances from the database through a retry wrapper. Each public overload opens its
 * own non-proxy context inside the retried delegate, so every attempt gets a fresh context that is
 * disposed when the attempt ends. The query itself is delegated to the three-argument
 * UserBalanceGet, which returns balances keyed by user id.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL;
using System.Collections.Generic;
using Gizmo.DAL.Entities;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Hosting;
using Gizmo.Web.Api.Models;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;

using Serilog;
using Microsoft.Win32;
using Microsoft.Extensions.Localization;
using System.ComponentModel.Composition;
using SERVICE_LOG = ServerService.IGizmoServiceLog;
using SERVICE = ServerService.IGizmoService;
using Gizmo;

#nullable enable


namespace ServerService;


public partial class Service :
    IApplicationExecutablesRepository,
    IProductsRepository,
    IHostedService,
    SERVICE,
    IHostService,
    SERVICE_LOG,
    ILicenseManagmentService,
    IConfigurableService,
    IUserService,
    IGizmoDbContextProvider,
    IReportsService,
    IBackupService,
    ISettingsService,
    IDBRepository,
    Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete,
    global::Gizmo.Server.Services.Repositories.IEventSource,
    global::Gizmo.Server.Services.IClientEventMessageProcessorService,
    global::Gizmo.Server.Services.Repositories.IDatabaseLogService,
    global::Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
{
	/// <summary>
	/// Passing a null host group leaves group handling to the three-argument overload.
	/// </summary>
	public UserBalance UserBalanceGet(int userId) => UserBalanceGet(userId, default(int?));
	public UserBalance UserBalanceGet(int userId, int? hostGroupId) =>
		DefaultDbContext.RetryBeforeThrow(() =>
		{
			using (var dbc = this.GetDbNonProxyContext())
			{
				// The dictionary indexer throws KeyNotFoundException when the result holds no
				// entry for userId, and that exception is raised inside the retried delegate.
				return UserBalanceGet(userId, hostGroupId, dbc)[userId];
			}
		}, tryCounts: MOBILE_PHONE_LENGTH, tryDelaySeconds: 100, exceptionThrowDelaySeconds: 1000);

	public Dictionary<int, UserBalance> UserBalanceGet() =>
		DefaultDbContext.RetryBeforeThrow(() =>
		{
			using (var dbc = this.GetDbNonProxyContext())
			{
				// Null is passed for both user and host group, and the whole dictionary is
				// returned without indexing.
				return UserBalanceGet(default(int?), default(int?), dbc);
			}
		}, tryCounts: MOBILE_PHONE_LENGTH, tryDelaySeconds: 100, exceptionThrowDelaySeconds: 1000);
}
