/*
 * Loads voided invoice lines for a reporting period as InvoiceLineDTO rows. The single private
 * method opens a non-proxy database context and joins invoice lines to invoice void records on
 * invoice id. It keeps pairs whose line is flagged voided and whose void time lies in the period,
 * optionally narrowed by operator and register. Each pair is projected into a DTO within one
 * Entity Framework Core query.
 */
using Gizmo.Server.Services.Repositories;
using ServerService.Reporting;
using System.Linq;
using System;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.DAL;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository,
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

        /// <summary>
        /// The period is half-open: dateFrom is inclusive and dateTo exclusive, so midnight to the
        /// next midnight covers one day without touching the next. A null operatorId or registerId
        /// skips that filter. Both filters match the void record's creator and register, not the
        /// invoice's.
        /// </summary>
        private async Task<List<InvoiceLineDTO>> GetVoidedInvoicesWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null) 
        {
            // The context is disposed when the method returns. This is after ToListAsync has
            // finished, because the query is awaited here.
            using var context = GetDbNonProxyContext();

            // The whole chain is translated into SQL, so every expression in the projection must
            // be translatable. The line's own IsVoided flag filters rows, but the DTO's IsVoided
            // comes from the parent invoice. Type tests on the line set the kind flags. IsBundle
            // and IsInBundle are correlated subqueries that count matching rows. ProductId reads
            // ProductTimeId for time lines and ProductId from product lines otherwise, falling
            // back to the default when no row matches.
            return await context.InvoiceLines.Join(
                context.InvoiceVoids,
                invoiceLines => invoiceLines.InvoiceId,
                invoiceVoids => invoiceVoids.InvoiceId,
                (invoiceLines, invoiceVoids) => new
                {
                    invoiceLines,
                    invoiceVoids
                }
                )
                .Where(join =>
                    join.invoiceLines.IsVoided &&
                    join.invoiceVoids.CreatedTime >= dateFrom &&
                    join.invoiceVoids.CreatedTime < dateTo &&
                    (!operatorId.HasValue || join.invoiceVoids.CreatedById == operatorId) &&
                    (!registerId.HasValue || join.invoiceVoids.RegisterId == registerId))
                .Select(join => new InvoiceLineDTO
                {
                    InvoiceId = join.invoiceLines.InvoiceId,
                    InvoiceLineId = join.invoiceLines.Id,
                    IsVoided = join.invoiceLines.Invoice.IsVoided,
                    VoidedTime = join.invoiceVoids.CreatedTime,
                    IsTimeOffer =  join.invoiceLines is InvoiceLineTime,
                    IsFixedTime =  join.invoiceLines is InvoiceLineTimeFixed,
                    IsSession =  join.invoiceLines is InvoiceLineSession,
                    IsProduct =  join.invoiceLines is InvoiceLineProduct,
                    IsBundle = context.InvoiceLineProduct
                        .Where(a => a.Id == join.invoiceLines.Id &&
                                    a.Product is ProductBundle)
                        .Count() > 0 ? true : false,
                    IsInBundle = context.InvoiceLinesExtended.Where(a => a.Id == join.invoiceLines.Id && a.BundleLineId.HasValue)
                        .Count() > 0 ? true : false,
                    ProductId = join.invoiceLines is InvoiceLineTime
                        ? context.InvoiceLineTime
                            .Where(a => a.Id == join.invoiceLines.Id)
                            .Select(a => a.ProductTimeId)
                            .FirstOrDefault()
                        : context.InvoiceLineProduct
                            .Where(a => a.Id == join.invoiceLines.Id)
                            .Select(a => a.ProductId)
                            .FirstOrDefault(),
                    ProductName = join.invoiceLines.ProductName,
                    UnitPrice = join.invoiceLines.UnitPrice,
                    UnitCost = join.invoiceLines.UnitCost,
                    TotalCost = join.invoiceLines.Cost,
                    Quantity = join.invoiceLines.Quantity,
                    Value = join.invoiceLines.Total,
                    TaxRate = join.invoiceLines.TaxRate,
                    Tax = join.invoiceLines.TaxTotal,
                    UserGroupName = join.invoiceLines.User.UserGroup.Name,
                    OperatorId = join.invoiceLines.Invoice.CreatedById,
                    ShiftId = join.invoiceLines.Invoice.ShiftId,
                    VoidOperatorId = join.invoiceVoids.CreatedById
                })
                .ToListAsync();
        }


    }
}
