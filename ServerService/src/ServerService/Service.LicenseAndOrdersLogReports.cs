
/*
 * Produces the single-license report, paged order lists and the orders log report for the service.
 * The license report reuses the multi-license report with a one-key filter and keeps its first
 * record. Both order methods open a non-proxy database context and build an EF Core query from the
 * filter. They map the fetched entities to transport models while the context is still open, then
 * dispose it in a finally block. The log report fills a header of label/value records before
 * attaching the matching orders as its data.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ServerService.Reporting.Reports.Applications;
using ServerService.Services;
using ServerService.Reporting.Orders;
using SharedLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Timers;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Gizmo.Client;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.WebUtilities;
using ServerService.Reporting.Reports.Financial;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.AspNetCore.Http.Features;

#nullable disable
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
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IGizmoDbContextProvider, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Wraps the one key in a single-element array; FirstOrDefault yields null when the
        /// multi-license report returns no record for that key.
        /// </summary>
        public async Task<LicenseReportDTO> _GetLicenseReport(
          LicenseReportFilterDTO filters)
        {
            return (await this.GetLicensesReportAsync(new LicensesReportFilterDTO()
            {
                LicenseKey = new string[1]{ filters.LicenseKey},
                StartDate = filters.StartDate,
                EndDate = filters.EndDate
            })).Records.FirstOrDefault();
        }

        public async Task<PagedList<OrderModel>> _GetOrders(OrdersFilter filter)
        {
            Service service = this;
            OrdersFilter o = filter;
            // True only when Expand is non-null and contains the invoice option in any letter
            // case; a null Expand makes the ?. chain null, which GetValueOrDefault turns into
            // false.
            bool flag = (o.Expand?.Any(a => a.Equals(EXPAND_OPTION_ORDER_INVOICE, StringComparison.OrdinalIgnoreCase))).GetValueOrDefault();
            DefaultDbContext ctx = service.GetDbNonProxyContext();
            try
            {
                // Order lines are always eager-loaded so the mapping below can read them from the
                // fetched entities.
                IQueryable<ProductOrder> orders = ((IQueryable<ProductOrder>) ctx.Orders).Include<ProductOrder, ISet<ProductOL>>((Expression<Func<ProductOrder, ISet<ProductOL>>>) (a => a.OrderLines));
                // Invoices are joined only when requested, and the same flag is passed to
                // OrderEntityToDTO so mapping and loading agree.
                if (flag)
                    orders = ((IQueryable<ProductOrder>) orders).Include<ProductOrder, ISet<Invoice>>((Expression<Func<ProductOrder, ISet<Invoice>>>) (a => a.Invoices));
                DateTime? nullable = o.DateFrom;
                if (nullable.HasValue)
                {
                    // Both date bounds are inclusive and independent: with only DateFrom set,
                    // every order created at or after it matches.
                    orders = ((IQueryable<ProductOrder>)orders).Where<ProductOrder>((Expression<Func<ProductOrder, bool>>) (a => a.CreatedTime >= o.DateFrom.Value));
                }
                nullable = o.DateTo;
                if (nullable.HasValue)
                {
                    orders = ((IQueryable<ProductOrder>)orders).Where<ProductOrder>((Expression<Func<ProductOrder, bool>>) (a => a.CreatedTime <= o.DateTo.Value));
                }
                if (o.Status.HasValue)
                {
                    // Converts the filter status to SharedLib.OrderStatus by its underlying value,
                    // so the two enums must share numbering.
                    orders = ((IQueryable<ProductOrder>)orders).Where<ProductOrder>((Expression<Func<ProductOrder, bool>>) (a => a.Status == (SharedLib.OrderStatus) o.Status.Value));
                }
                // The filter itself supplies the paging input, and the returned entity page
                // carries the cursors.
                PagedList<ProductOrder> ordersEntities = await orders.PaginateAsync<ProductOrder, OrderModel>(o);
                List<OrderModel> orderModelList = new List<OrderModel>();
                foreach (ProductOrder order in ordersEntities.Data)
                    orderModelList.Add(service.OrderEntityToDTO(order, flag));
                // Copies the entity page's cursors so a caller can request the neighbouring page
                // with the mapped results.
                PagedList<OrderModel> pagedList = new PagedList<OrderModel>((IEnumerable<OrderModel>) orderModelList)
                {
                    PrevCursor = ordersEntities.PrevCursor,
                    NextCursor = ordersEntities.NextCursor
                };
                return pagedList;
            }
            finally
            {
                // Runs after mapping has finished, since mapping reads navigation data loaded
                // through this context.
                ctx?.Dispose();
            }
        }

        /// <summary>
        /// Builds a report whose Records list is a header of label/value pairs and whose Data holds
        /// the mapped orders.
        /// </summary>
        public async Task<ServerService.Reporting.Reports.Financial.OrdersLogReportDTO> _GetOrdersLogReport(
            ServerService.Reporting.Reports.Financial.OrdersReportFilterDTO filters)
        {
            Service service = this;
            // Validation is awaited before any lookup, so an invalid filter stops the report
            // before the database is queried.
            await filters.ValidateOrderReportFilter();
            // A null user, such as when no fingerprint matches, makes the user row show the
            // localized "all" text.
            UserMember user = await service.GetUserMemberByFingerprint(filters.UserFingerprint);
            ServerService.Reporting.Reports.Financial.OrdersLogReportDTO reportDto = new ServerService.Reporting.Reports.Financial.OrdersLogReportDTO()
            {
                Records = new List<ServerService.Reporting.ListItemDTO>()
            };
            ServerService.Reporting.Reports.Financial.OrdersLogReportDTO ordersLogReportDto1 = reportDto;
            // Local server time in the current culture's default format.
            ordersLogReportDto1.Records.Add(new ServerService.Reporting.ListItemDTO()
            {
                Name = GetLocalizedString("REPORTS_REPORT_TIME"),
                Value = DateTime.Now.ToString()
            });
            // The localized template receives DateFrom as {0} and DateTo as {1}.
            ordersLogReportDto1.Records.Add(new ServerService.Reporting.ListItemDTO()
            {
                Name = GetLocalizedString("REPORTS_REPORTING_PERIOD"),
                Value = string.Format(GetLocalizedString("REPORTS_DATE_TO_DATE"), filters.DateFrom, filters.DateTo)
            });
            // The operator may be null, in which case the operator row has a null value.
            UserOperator operatorUser = await service.CreatedByOperator(true);
            List<ServerService.Reporting.ListItemDTO> valueAsync = await service.VendorNamePhonePairAsync();
            ordersLogReportDto1.Records.Add(new ServerService.Reporting.ListItemDTO()
            {
                Name = GetLocalizedString("REPORTS_USER_NAME"),
                Value = user?.Name ?? GetLocalizedString("REPORTS_ALL")
            });
            ordersLogReportDto1.Records.Add(new ServerService.Reporting.ListItemDTO()
            {
                Name = GetLocalizedString("REPORTS_OPERATOR_NAME"),
                Value = operatorUser?.Name
            });
            // The records from VendorNamePhonePairAsync follow the user and operator rows in the
            // order they are returned.
            ordersLogReportDto1.Records.AddRange((IEnumerable<ServerService.Reporting.ListItemDTO>)valueAsync);
            // An empty record separates the header from whatever is rendered after it.
            ordersLogReportDto1.Records.Add(new ServerService.Reporting.ListItemDTO()
            {
                Name = string.Empty, Value = string.Empty
            });
            DefaultDbContext context = service.GetDbNonProxyContext();
            try
            {
                // The context extension applies the report filter; a Buyer narrows the result
                // further to that buyer's Id.
                IQueryable<ProductOrder> orders = context.GetOrders(filters);
                if (filters.Buyer != null)
                    orders = ((IQueryable<ProductOrder>)orders).Where<ProductOrder>((Expression<Func<ProductOrder, bool>>)(n => n.BuyerId == filters.Buyer.Id));
                // The report filter carries no page, so Data holds every order of the period.
                List<ServerService.Reporting.OrderDTO> data = await service.MapOrders(orders);
                ServerService.Reporting.Reports.Financial.OrdersLogReportDTO reportDto2 = reportDto;
                reportDto2.Data = data;
                return reportDto2;
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// Public entry point; it awaits _GetOrders and returns its page unchanged.
        /// </summary>
        public async Task<PagedList<OrderModel>> GetOrders(OrdersFilter filter) => await this._GetOrders(filter);
    }
}
