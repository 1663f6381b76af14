/*
 * Builds a license report from the database. It opens a fresh default context and narrows the
 * licenses by the optional state and partner filters. It then takes the first match and fills one
 * info entry with the partner name, per-module used and connected counts, totals decoded with the
 * service's license key, the expiry, the record date and the type. When nothing matches, the
 * report comes back with no entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Serilog;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System.ComponentModel.Design;
using System.Security.Principal;
using System.ComponentModel;

namespace ServerService
{
	[Export(typeof(IGizmoService)),
	Export(typeof(IHostService)),
	Export(typeof(ILicenseManagmentService)),
	Export(typeof(IConfigurableService)),
	Export(typeof(IUserService)),
	Export(typeof(IGizmoServiceLog))]
	[Export(typeof(IDBRepository)), Export, Export(typeof(IGizmoDbContextProvider))]
	[Export(typeof(IGizmoDbContextProviderConcrete))]
	public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService,
		IDBRepository,
		IGizmoDbContextProviderConcrete,
		Gizmo.Server.Services.Repositories.IEventSource
		,Gizmo.Server.Services.IClientEventMessageProcessorService
		,Gizmo.Server.Services.Repositories.IDatabaseLogService
		,Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
	{
		/// <summary>
		/// A null filters argument means no filtering at all; the result holds at most one license
		/// entry.
		/// </summary>
		public async Task<ServerService.Reporting.Reports.Applications.LicenseReportDTO> LicenseReport(ServerService.Reporting.Reports.Applications.LicenseReportFilterDTO filters, CancellationToken cancellationToken)
		{

			ServerService.Reporting.Reports.Applications.LicenseReportDTO ret = new ServerService.Reporting.Reports.Applications.LicenseReportDTO();
			IQueryable<Gizmo.DAL.Entities.License> q = null;
			// The query is bound to this context, so it must run, and the method must return,
			// before the using block disposes it.
			using (Gizmo.DAL.Contexts.DefaultDbContext l_db = ContextFactory.Instance.CreateNewDefaultContext())
			{

				if (filters != null)
				{
					// A null LicenseState matches licenses in any state.
					if (filters.LicenseState != null)
						q = l_db.Licenses.Where(x => x.LicenseState == filters.LicenseState);
					else
					{
						// An always-true Where keeps q an IQueryable, so the partner filter below
						// can be chained onto it.
						q = l_db.Licenses.Where(x => true);
					}


					// A null PartnerIds skips the partner filter, while an empty collection
					// matches no license at all.
					if (filters.PartnerIds != null)
						q = q.Where(x => filters.PartnerIds.Contains(x.PartnerId));

				}
				else
				{
					q = l_db.Licenses.Where(x => true);
				}

				// The query has no ordering, so when several licenses match, the database decides
				// which one comes first.
				var lic = await q.FirstOrDefaultAsync(cancellationToken);
				if (lic != null)
				{
					var li = new ServerService.Reporting.Reports.Applications.LicenseInfoDTO();
					// When the license has no Partner, the name becomes an empty string rather
					// than null.
					li.Partner = lic.Partner == null ? "" : lic.Partner.Name;

					// Used and Connected are lookups keyed by module, and GetValueOrDefault gives
					// the default value for any module missing from them.
					var used = await this.GetUsedLicensesPerModuleInfo(cancellationToken);
					var total = lic.GetTotal(this.LicenseKey);

					// Each module gets an anonymous object that pairs its Used count with its
					// Connected count.
					li.clients = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.C1), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.C1) };
					li.kiosk = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.F1), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.F1) };
					li.tickets = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.F2), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.F2) };
					li.membership = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.F3), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.F3) };
					li.inventory = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.P1), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.P1) };
					li.accounting = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.P2), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.P2) };
					li.extra = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.P3), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.P3) };
					li.clients = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.C2_1), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.C2_1) };
					li.clients2 = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.C2_2), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.C2_2) };
					li.clients2 = new { Used = used.Used.GetValueOrDefault(Gizmo.Web.API.Applications.C2_3), Connected = used.Connected.GetValueOrDefault(Gizmo.Web.API.Applications.C2_3) };


					// A missing expiry becomes DateTime.MaxValue, so a license with no date reads
					// as never expiring.
					li.Expires = lic.Expires.GetValueOrDefault(DateTime.MaxValue);
					li.RecordDate = lic.RecordDate;
					li.Type = lic.Type;
					// Copies each key and count pair from total into a new dictionary;
					// ToDictionary throws if the same Module key appears twice.
					li.Total = (from g in total
								select new
								{
									Module = g.Key,
									Count = g.Value
								}).ToDictionary(
						x => x.Module,
						x => x.Count
						);

					ret.Licenses.Add(li);
				}

				// Without a matching license, ret is returned exactly as it was constructed.
				return ret;
			}

		}
	}
}
