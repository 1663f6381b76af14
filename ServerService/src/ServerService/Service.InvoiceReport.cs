/*
 * Builds invoice report objects for the reports service from the database. GetInvoiceReport loads
 * one invoice with its related rows and flattens them into a single report. GetInvoicesLogReport
 * optionally adds operator and register details, then lists invoices in a date range. Each method
 * opens its own context through CreateDbContext and disposes it when it finishes.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;

namespace ServerService;

/// <summary>Gizmo server service</summary>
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
public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    async Task<InvoiceReportDTO> IReportsService.GetInvoiceReport(long iD)
    {
        InvoiceReportDTO result = default;

        // The context is disposed when the method exits, which happens after the awaited query has
        // completed.
        using var context = CreateDbContext();

        // The Include chain loads the machine, currency, activity and customer in one query. The
        // pattern checks then require every one of them to be present. If the invoice is missing
        // or any related entity is null, an ArgumentNullException naming result is thrown instead
        // of returning a partial report.
        result = (await context.Invoices
        .Include(inv => inv.GamingMachine)
        .Include(inv => inv.PrimaryCurrency)
        .Include(inv => inv.Activity)
        .ThenInclude(act => act!.Customer)
        .FirstOrDefaultAsync(inv => inv.ID == iD)) is Invoice invoice &&
        invoice.GamingMachine is GamingMachine gm &&
        invoice.PrimaryCurrency is Currency primaryCurrency &&
        invoice.Activity is Activity activity &&
        activity.Customer is Customer customer
        ? new InvoiceReportDTO { GamingMachineLabel = gm.Label!, InvoicePrimaryCurrencyName = primaryCurrency.Name, InvoiceHash = invoice.Hash!, InvoiceId = invoice.ID, CustomerFirstName = customer.FirstName, CustomerLastName = customer.LastName, InvoiceTotalAmount = invoice.TotalAmount!.Value, InvoiceDate = invoice.InvoiceDate!.Value }
        : throw new ArgumentNullException(nameof(result));

        return result;
    }

    async Task<InvoicesLogReportDTO> IReportsService.GetInvoicesLogReport(InvoicesLogReportFilterDTO filters)
    {
        var result = new InvoicesLogReportDTO();

        using (var context = CreateDbContext())
        {
            // Operator details are filled only when the filter carries an operator ID. They
            // describe the report header and do not narrow the invoice list below.
            if
            (filters.UserOperatorID is Int32 userOperatorID)
            {
                var data = await context.UserOperators.Include(u => u.User).SingleOrDefaultAsync(u => u.ID == userOperatorID);
                result.UserOperator = new()
                {
                    LoginName = data.User.LoginName!,
                    FirstName = data.FirstName!,
                    LastName = data.LastName!,
                    Username = data.Username!,
                    Permission = data.Permission!,
                };
            }

            if
            (filters.RegisterID is Int32 registerID)
            {
                // Including Location lets the register's location fields be read in the same
                // query.
                var data = await context.Registers.Include(u => u.Location).SingleOrDefaultAsync(u => u.ID == registerID);

                // The null-conditional access means a register without a location yields null
                // address, email and code rather than throwing.
                result.Register = new() { Type = data.Type!, Location = new() { Address = data.Location?.Address!, EmailAddress = data.Location?.EmailAddress!, LocationCode = data.Location?.LocationCode } };
            }

            // Both date bounds are inclusive, so an invoice stamped exactly at DateTimeTo is
            // listed. The Select projection is translated into the query, so the navigation
            // properties are read without Include calls.
            result.Invoices = await context.Invoices.Where(inv => inv.InvoiceDate >= filters.DateTimeFrom && inv.InvoiceDate <= filters.DateTimeTo).Select(inv => new InvoiceDTO
            {
                GamingMachineLabel = inv.GamingMachine!.Label!,
                CustomerFirstName = inv.Activity!.Customer!.FirstName,
                CustomerLastName = inv.Activity!.Customer!.LastName,
                InvoiceHash = inv.Hash!,
                InvoiceTotalAmount = inv.TotalAmount!.Value,
                InvoicePrimaryCurrencyName = inv.PrimaryCurrency!.Name,
                InvoiceID = inv.ID,
                InvoiceDate = inv.InvoiceDate.Value
            }).ToListAsync();
        }

        return result;
    }
}
