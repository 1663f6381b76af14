/*
 * Two report loaders for the partial Service class, each reading accounting data for one register
 * through a context from CreateAccountsDbContext. LoadZLog builds a Z-log for one calendar day. It
 * loads the tax-percent setting plus that day's invoice headers, invoice lines and account
 * transactions as DTOs. It then passes them to ZLogReportHelper.GetRegisterTransactions, whose
 * result becomes the report's register transactions. LoadInvoicePayments returns the payments
 * taken with one payment method in a period. Both loaders log failures through _logger and rethrow
 * them, and neither keeps state between calls.
 */
using Gizmo.DAL;
using Microsoft.Extensions.Configuration;
using Gizmo.DAL.Entities;
using System;
using Serilog;
using Serilog.Events;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;
using System.Linq;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

using System.Collections.Generic;
using System.Reflection.Metadata;
using Gizmo;
using Gizmo.Shared;

using ServerService;
using System.Net.Http.Json;
using System.Composition;
using Gizmo.Web.Api.Models;
using System.ComponentModel.Composition.Hosting;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;


namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Every date filter below uses the same half-open window from DateOn.Date up to
        /// DateOn.Date.AddDays(1), exclusive. For example, a DateOn of 15:30 on some day selects
        /// from that day's midnight up to, but not including, the next midnight. An invoice at
        /// 23:59:59 is therefore included, and one exactly at the next midnight is not.
        /// </summary>
        private async Task<ZLogReportDTO> LoadZLog(ZLogReportFilterDTO filters)
        {
            // The report is created before the try and is tagged with the requested register.
            ZLogReportDTO rvalue = new ZLogReportDTO(filters.RegisterNamber);

            // The try covers creating the context, all four reads and the helper call, so any of
            // them failing reaches the logging catch.
            try
            {
               

                // A new context is created for each call, so nothing loaded here is shared with
                // other requests.
                var context = CreateAccountsDbContext();

                // If no setting row has the TAXPERCENT key, FirstOrDefaultAsync yields null, and
                // that null is what reaches the helper.
                var taxsetting =await context.Settings.FirstOrDefaultAsync(f=>f.Key == SettingsRepository.TAXPERCENT);
                ///issues are filtered with date and by register to prevent error
                List<InvoiceDTO> invoices = await (from i in context.IssuedInvoices
                                                        .Where(f => f.InvoiceDate >= filters.DateOn.Date
                                                                                    && f.InvoiceDate < filters.DateOn.Date.AddDays(1)
                                                                                    && f.Register == filters.RegisterNamber)
                                                        .Include(f => f.Transactions)
                                                        .ThenInclude(f => f.Account)
                                                   select new InvoiceDTO()
                                                   {
                                                       // Headers are copied field by field into InvoiceDTO.
                                                       // Each nested transaction is projected into
                                                       // AccountTransactionDTO, with its account converted
                                                       // through GetDTO.
                                                       Id = i.Id,
                                                       InvoiceDate = i.InvoiceDate,
                                                       InvoiceType = i.InvoiceType,
                                                       Register = i.Register,
                                                       TotalAmount = i.TotalAmount,
                                                       State = i.State,
                                                       TableId = i.TableId,
                                                       Transactions = i.Transactions.Select(f => new AccountTransactionDTO()
                                                       {
                                                           InvoiceId = f.InvoiceId,
                                                           Credit = f.Credit,
                                                           Debit = f.Debit,
                                                           CreateDate = f.CreateDate,
                                                           Description = f.Description,
                                                           Discount = f.Discount,
                                                           ProductId = f.ProductId,
                                                           Qty = f.Qty,
                                                           Register = f.Register,
                                                           Tax = f.Tax,
                                                           ShiftDocumentId = f.ShiftDocumentId,
                                                           AccountId = f.AccountId,
                                                           Account = f.Account.GetDTO()

                                                       }).ToList()

                                                   }).ToListAsync();

                ///issues are filtered with date and by register to prevent error
                List<InvoiceLineDTO> lines = await (from s in context.IssuedInvoiceLines
                                                    .Where(f => f.IssuedInvoiceHeader.InvoiceDate >= filters.DateOn.Date
                                                                                    && f.IssuedInvoiceHeader.InvoiceDate < filters.DateOn.Date.AddDays(1)
                                                                                    && f.IssuedInvoiceHeader.Register == filters.RegisterNamber)
                                                        .Include(f => f.Transactions)
                                                        .ThenInclude(f => f.Account)
                                                        .Include(f => f.IssuedInvoiceHeader)
                                                    select new InvoiceLineDTO()
                                                    {
                                                        // A line is chosen by its invoice header's date and
                                                        // register, not by any date of its own. Each line
                                                        // gets its own InvoiceDTO copy of the header, so
                                                        // lines of the same invoice carry separate header
                                                        // objects. That copy's Transactions list is filled
                                                        // from this line's transactions, not from those of
                                                        // the whole invoice.
                                                        Id = s.Id,
                                                        IssuedInvoiceHeader = new InvoiceDTO()
                                                        {
                                                            Id = s.IssuedInvoiceHeader.Id,
                                                            InvoiceDate = s.IssuedInvoiceHeader.InvoiceDate,
                                                            InvoiceType = s.IssuedInvoiceHeader.InvoiceType,
                                                            Register = s.IssuedInvoiceHeader.Register,
                                                            TotalAmount = s.IssuedInvoiceHeader.TotalAmount,
                                                            State = s.IssuedInvoiceHeader.State,
                                                            TableId = s.IssuedInvoiceHeader.TableId,
                                                            Transactions = s.Transactions.Select(f => new AccountTransactionDTO()
                                                            {
                                                                InvoiceId = f.InvoiceId,
                                                                Credit = f.Credit,
                                                                Debit = f.Debit,
                                                                CreateDate = f.CreateDate,
                                                                Description = f.Description,
                                                                Discount = f.Discount,
                                                                ProductId = f.ProductId,
                                                                Qty = f.Qty,
                                                                Register = f.Register,
                                                                Tax = f.Tax,
                                                                ShiftDocumentId = f.ShiftDocumentId,
                                                                AccountId = f.AccountId,
                                                                Account = f.Account.GetDTO()

                                                            }).ToList()
                                                        },
                                                        ProductId = s.ProductId,
                                                        Qty = s.Qty,
                                                        TotalAmount = s.TotalAmount,
                                                    }).ToListAsync();

                ///issues are filtered with date and by register to prevent error
                List<AccountTransactionDTO> transactions = await context.AcountTransactions
                                                    .Where(f => f.CreateDate >= filters.DateOn.Date
                                                                                    && f.CreateDate < filters.DateOn.Date.AddDays(1)
                                                                                    && f.Register == filters.RegisterNamber)
                                                        .Include(f => f.Account)
                                                    .Select(f => new AccountTransactionDTO()
                                                    {
                                                        InvoiceId = f.InvoiceId,
                                                        Credit = f.Credit,
                                                        Debit = f.Debit,
                                                        CreateDate = f.CreateDate,
                                                        Description = f.Description,
                                                        Discount = f.Discount,
                                                        ProductId = f.ProductId,
                                                        Qty = f.Qty,
                                                        Register = f.Register,
                                                        Tax = f.Tax,
                                                        ShiftDocumentId = f.ShiftDocumentId,
                                                        AccountId = f.AccountId,
                                                        Account = f.Account.GetDTO()

                                                    }).ToListAsync();

                // The transactions list was filtered by each transaction's own CreateDate and
                // Register. It can therefore hold entries whose invoice falls outside the day,
                // alongside the invoice-based lists. The helper receives all three lists and the
                // setting and is awaited before anything is added to the report.
                var rsv = await ZLogReportHelper.GetRegisterTransactions(invoices, lines, transactions, taxsetting);

                // The helper's results are appended to the report created at the top, which
                // already carries the register number.
                rvalue.RegisterTransactions.AddRange(rsv);

                // The context is disposed here only after every query has been copied into DTOs,
                // so none of the returned objects depend on it.
                context.Dispose();
            }
            catch (Exception e)
            {
                // Errors are logged and then rethrown, so a failed load is not mistaken for a day
                // with no activity.
                _logger.LogError(e);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }

            // The report is returned only when every query and the helper succeed.
            return rvalue;

        }




        /// <summary>
        /// Filters payments by register, by the method whose Id equals filters.Method.Key, and by a
        /// half-open period. PeriodStarts is inclusive and PeriodEnds is exclusive. With a period
        /// from 08:00 to 16:00, a payment at 08:00 is returned and one at 16:00 is not.
        /// Back-to-back periods therefore never count the same payment twice.
        /// </summary>
        public async Task<List<InvoicePaymentDTO>> LoadInvoicePayments(InvoicePaymentFilter filters)
        {
            // Starting with an empty list means an unknown method returns empty rather than null.
            List<InvoicePaymentDTO> rvalue = new List<InvoicePaymentDTO>();

            // A null Method on the filter throws inside the try and is logged, then propagated.
            try
            {
                // The context lives only inside this using block, which covers both the method
                // lookup and the payment query.
                using (var context = CreateAccountsDbContext())
                {
                    ///get payment method
                    var paymentmethdod = await context.PaymentMethods.FirstOrDefaultAsync(f => f.Id == filters.Method.Key).ConfigureAwait(false);

                    // When no method has that key, the query is skipped and the empty list from
                    // the start is returned.
                    if (paymentmethdod != null)
                    {
                        // The Where is executed by the database through ToListAsync, and the DTO
                        // mapping then runs in memory over the loaded entities. Comparing against
                        // paymentmethdod.Id gives the same value as filters.Method.Key, because
                        // the lookup matched on it.
                        rvalue = (await context.IssuedInvoicePayments.Where(f => f.RegisterId == filters.RegisterNamber
                                                                                && filters.PeriodStarts <= f.PaymentDate
                                                                                && f.PaymentDate < filters.PeriodEnds
                                                                                && f.MethodId == paymentmethdod.Id).ToListAsync()
                                        )
                                        .Select(f => new InvoicePaymentDTO()
                                        {
                                            MethodId = f.MethodId,
                                            AccountId = f.AccountId,
                                            Amount = f.Amount,
                                            CreateDate = f.CreateDate,
                                            PaymentDate = f.PaymentDate,
                                            Reference = f.Reference,
                                            RegisterId = f.RegisterId
                                        }).ToList();
                    }
                }
            }
            catch (Exception e)
            {

                // Failures are logged and then rethrown, so callers can tell an error from a
                // period with no payments.
                _logger.LogError(e);
                // A bare throw rethrows the same exception with its stack trace, after it has been
                // logged.
                throw;
            }
            // The using block has already disposed the context by here; it also does so on the error path.
            return rvalue;
        }
    }
}
