/*
 * Builds a sales summary from non-voided invoice lines, optionally limited to one employee, one
 * register and an inclusive time window. One shared filtered query is narrowed by line subtype
 * into product, time, fixed-time, deleted-time and session figures. The grouped figures are keyed
 * by product name, with totals rounded to two decimals. Every query runs before the method
 * returns, while the database context is still open.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using CommandLine;
using CommandLine.Text;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Shared;
using HDMIDevice;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using ServerService.Services;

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
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService,
        IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService,
        IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete,
        IEventSource, IClientEventMessageProcessorService, IDatabaseLogService,
        IDatabaseTransactionsService
    {
        /// <summary>
        /// Each null argument drops its filter. For example, a null start with end set covers every
        /// line created up to end.
        /// </summary>
        public SaleReport SaleReportGet(DateTime? start, DateTime? end, int? employeeId, int? registerId)
        {
            using var db = GetDbNonProxyContext();
            // Entities are read without tracking because they are only projected, never saved.
            var query = db.InvoiceLines.AsNoTracking().Where(il => !il.IsVoided);
            if (employeeId.HasValue) query = query.Where(il => il.CreatedById == employeeId);
            // Both date bounds are inclusive, so a line created exactly at start or end is
            // counted.
            if (start.HasValue) query = query.Where(il => il.CreatedTime >= start);
            if (end.HasValue) query = query.Where(il => il.CreatedTime <= end);
            if (registerId.HasValue) query = query.Where(il => il.RegisterId == registerId);

            // Lines that belong to a bundle are skipped, so only stand-alone lines count. Quantity
            // is the sum of line quantities.
            var products = query.OfType<InvoiceLineProduct>()
                .Where(il => il.BundleLineId == null)
                .GroupBy(x => x.ProductName)
                .Select(group => new SaleReportProductEntry()
                {
                    ProductName = group.Key,
                    Quantity = group.Select(il => il.Quantity).Sum(),
                    Total = Math.Round(group.Select(il => il.Total).Sum(), 2),
                    Type = ReportEntryType.Product
                }).ToList();

            var time = query.OfType<InvoiceLineTime>()
                .Where(il => il.BundleLineId == null)
                .GroupBy(x => x.ProductName)
                .Select(group => new SaleReportProductEntry()
                {
                    ProductName = group.Key,
                    Quantity = group.Select(il => il.Quantity).Sum(),
                    Total = Math.Round(group.Select(il => il.Total).Sum(), 2),
                    Type = ReportEntryType.Time
                }).ToList();

            // Both inputs are already lists, so this sort runs lazily in memory and needs no open
            // context when Products is read later.
            var res = products.Union(time).OrderBy(x => x.ProductName);

            // Unlike the time group, bundle lines are kept here, and Quantity counts lines instead
            // of summing them: three lines with one name give 3.
            var fixedTime = query.OfType<InvoiceLineTimeFixed>().GroupBy(x => x.ProductName)
                .Select(group => new SaleReportProductEntry()
                {
                    ProductName = group.Key,
                    Quantity = group.Count(),
                    Total = Math.Round(group.Select(il => il.Total).Sum(), 2),
                    Type = ReportEntryType.TimeFixed
                }).ToList();

            // Type is left unset. The query stays deferred until ToList in the returned object,
            // which still runs before db is disposed.
            var deletedTime = query.Where(il => il is InvoiceLineTimeFixed || il is InvoiceLineTime)
                .Where(il => il.IsDeleted)
                .GroupBy(x => x.ProductName)
                .Select(group => new SaleReportProductEntry()
                {
                    ProductName = group.Key,
                    Quantity = group.Count(),
                    Total = Math.Round(group.Select(il => il.Total).Sum(), 2)
                });

            // DefaultIfEmpty makes both sums yield zero when no session lines match.
            var sessionQuantity = query.OfType<InvoiceLineSession>().Select(il => il.Quantity).DefaultIfEmpty().Sum();
            var sessionTime = query.OfType<InvoiceLineSession>().Select(il => il.Total).DefaultIfEmpty().Sum();
            // SessionTime truncates the summed session quantity to an int.
            return new SaleReport()
            {
                Products = res,
                DeletedTimeProducts = deletedTime.ToList(),
                FixedTime = fixedTime.ToList(),
                SessionTime = (int)sessionQuantity,
                SessionTimeTotal = Math.Round(sessionTime, 2)
            };
        }
    }
}
