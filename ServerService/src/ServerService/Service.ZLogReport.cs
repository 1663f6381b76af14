/*
 * Builds a Z log report that has one entry for each business day with activity in a requested
 * range. Each entry holds the day's invoice count, its first and last invoice ids, and net tax,
 * value and item totals after voids. In one database context it loads invoices, voided invoice
 * lines, account transactions and register transactions from the start of DateFrom's year up to
 * the adjusted DateTo. It then walks that span one day at a time in memory. Day boundaries start
 * at the BUSINESS_DAY_START setting when it is set, otherwise at midnight.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// The passed filters object is changed in place: DateFrom and DateTo are replaced with the
        /// aligned day boundaries, so the caller sees the adjusted values after the call.
        /// </summary>
        public async Task<ZLogReportDTO> GetZLogReportAsync(TotalsByDateRangeReportFilterDTO filters)
        {
            var z = new ZLogReportDTO()
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo
            };
            // Both start at 1 January of DateFrom's year: yearFirstDay stays fixed as the query's
            // lower bound, while currentDay is the cursor the day loop advances.
            var yearFirstDay = new DateTime(filters.DateFrom.Year, 1, 1);
            var currentDay = new DateTime(filters.DateFrom.Year, 1, 1);
            List<InvoiceDTO> invoices;
            List<InvoiceLineDTO> voidedInvoices;
            List<AccountTransactionDTO> accountTransactions;
            List<RegisterTransactionDTO> registerTransactions;
            using (var _context = GetDbNonProxyContext())
            {
                var closedZ = await _context.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefaultAsync();
                if (closedZ != null && !string.IsNullOrEmpty(closedZ.Value))
                {
                    // The setting is read as "H:M:S"; fewer than three parts throws
                    // IndexOutOfRangeException and non-numeric parts make Convert.ToInt32 throw
                    // FormatException.
                    var hms = closedZ.Value.Split(':');
                    yearFirstDay = new DateTime(filters.DateFrom.Year, 1, 1,
                                                System.Convert.ToInt32(hms[0]), System.Convert.ToInt32(hms[1]), System.Convert.ToInt32(hms[2]));
                    currentDay = new DateTime(filters.DateFrom.Year, 1, 1,
                                                System.Convert.ToInt32(hms[0]), System.Convert.ToInt32(hms[1]), System.Convert.ToInt32(hms[2]));
                    // Example with "06:00:00": a range of 5 Mar to 7 Mar becomes 5 Mar 06:00 to 7
                    // Mar 06:00, giving two business days, 5 Mar 06:00–6 Mar 06:00 and 6 Mar
                    // 06:00–7 Mar 06:00.
                    filters.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month,
                                                filters.DateFrom.Day,
                                                System.Convert.ToInt32(hms[0]), System.Convert.ToInt32(hms[1]), System.Convert.ToInt32(hms[2]));
                    filters.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month,
                                                filters.DateTo.Day,
                                                System.Convert.ToInt32(hms[0]), System.Convert.ToInt32(hms[1]), System.Convert.ToInt32(hms[2]));
                    var now = new DateTime(DateTime.Now.Year,
                                                DateTime.Now.Month,
                                                DateTime.Now.Day,
                                                System.Convert.ToInt32(hms[0]), System.Convert.ToInt32(hms[1]), System.Convert.ToInt32(hms[2]));
                    // DateTo is clamped to the start of today's business day, so the day still in
                    // progress is never reported.
                    if (filters.DateTo > now)
                    {
                        filters.DateTo = now;
                    }
                    z.DateFrom = filters.DateFrom;
                    z.DateTo = filters.DateTo;
                }
                else
                {
                    // Without the setting, both ends are truncated to midnight and days run
                    // midnight to midnight.
                    filters.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month,
                                                filters.DateFrom.Day);
                    filters.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month,
                                                filters.DateTo.Day);
                    var now = new DateTime(DateTime.Now.Year,
                                                DateTime.Now.Month,
                                                DateTime.Now.Day);
                    if (filters.DateTo > now)
                    {
                        filters.DateTo = now;
                    }
                    z.DateFrom = filters.DateFrom;
                    z.DateTo = filters.DateTo;
                }

                // Fetched from yearFirstDay rather than DateFrom because the Z numbering needs the
                // activity of every earlier day in the year; fixed-time and session lines count as
                // one item each, and other lines count their quantity truncated to int.
                invoices = await _context.Invoices.Where(invoice =>
                     invoice.CreatedTime >= yearFirstDay &&
                         invoice.CreatedTime < filters.DateTo).Select(invoice => new InvoiceDTO()
                     {
                         InvoiceId = invoice.Id,
                         CreatedTime = invoice.CreatedTime,
                         UserId = invoice.UserId,
                         Tax = invoice.TaxTotal,
                         Value = invoice.Total,
                         Outstanding = invoice.Outstanding,
                         IsVoided = invoice.IsVoided,
                         Quantity = invoice.InvoiceLines.Select(a => (a is InvoiceLineTimeFixed || a is InvoiceLineSession) ? 1 : (int)a.Quantity).Sum()
                     }).OrderBy(a => a.CreatedTime).ToListAsync();

                // All three helpers use the same window as the invoice query; the loop uses their
                // CreatedTime to bucket them by day.
                voidedInvoices = await GetVoidedInvoicesWithinPeriodAsync(yearFirstDay, filters.DateTo);
                accountTransactions = await GetAccountTransactionsWithinPeriodAsync(yearFirstDay, filters.DateTo);
                registerTransactions = await GetRegisterTransactionsWithinPeriodAsync(yearFirstDay, filters.DateTo);
            }

            // Z numbers count active days from the start of each year, not from DateFrom, so the
            // same day always gets the same number whatever range is requested.
            int zId = 0;
            // DateTo is exclusive, so a day that starts exactly at DateTo is not included.
            while (currentDay < filters.DateTo)
            {
                // Resets numbering whenever the cursor reaches 1 January, so each year's numbering
                // starts again at 1.
                if (currentDay.DayOfYear == 1)
                {
                    zId = 0;
                }
                var nextDay = currentDay.AddDays(1);
                var invoicesToday = invoices.Where(a => a.CreatedTime >= currentDay && a.CreatedTime < nextDay);
                var voidedInvoicesToday = voidedInvoices.Where(a => a.CreatedTime >= currentDay && a.CreatedTime < nextDay);
                var accountTransactionsToday = accountTransactions.Where(a => a.CreatedTime >= currentDay && a.CreatedTime < nextDay);
                var registerTransactionsToday = registerTransactions.Where(a => a.CreatedTime >= currentDay && a.CreatedTime < nextDay);

                // A day counts as active if any of the four sets has an entry in it; inactive days
                // get no Z number and no entry.
                if (invoicesToday.Count() > 0 || voidedInvoicesToday.Count() > 0 || accountTransactionsToday.Count() > 0 || registerTransactionsToday.Count() > 0)
                {
                    zId++;
                    // Active days before DateFrom still advance zId but produce no entry, which
                    // keeps numbers stable across differently requested ranges.
                    if (currentDay >= filters.DateFrom)
                    {
                        var firstInvoiceId = 0;
                        var lastInvoiceId = 0;
                        if (invoicesToday.Count() > 0)
                        {
                            // The first and last invoices are taken by CreatedTime; on a day with
                            // only transactions or voids, both ids stay 0.
                            var firstInvoice = invoicesToday.OrderBy(a => a.CreatedTime).FirstOrDefault();
                            firstInvoiceId = firstInvoice.InvoiceId;
                            var lastInvoice = invoicesToday.OrderByDescending(a => a.CreatedTime).FirstOrDefault();
                            lastInvoiceId = lastInvoice.InvoiceId;
                        }
                        // Totals are net of that day's voided lines; for ItemCount, a voided
                        // fixed-time or session line subtracts 1 and any other voided line
                        // subtracts its quantity, e.g. invoices totalling 5 items with one voided
                        // session line and one voided product line of quantity 2 give 5 - (2 + 1)
                        // = 2.
                        z.Zs.Add(new ZDTO
                        {
                            ZId = zId,
                            OpenTime = currentDay,
                            CloseTime = nextDay,
                            FirstInvoiceId = firstInvoiceId,
                            LastInvoiceId = lastInvoiceId,
                            InvoiceCount = invoicesToday.Count(),
                            TotalTax = invoicesToday.Sum(a => a.Tax) - voidedInvoicesToday.Sum(a => a.Tax),
                            TotalValue = invoicesToday.Sum(a => a.Value) - voidedInvoicesToday.Sum(a => a.Value),
                            ItemCount = invoicesToday.Sum(a => a.Quantity) - (int)(voidedInvoicesToday.Where(a => !a.IsFixedTime && !a.IsSession).Sum(a => a.Quantity) + (decimal)voidedInvoicesToday.Where(a => a.IsFixedTime || a.IsSession).Count()),
                        });
                    }
                }
                // Steps exactly one calendar day, keeping the same time of day, so business-day
                // boundaries stay aligned with the setting.
                currentDay = nextDay;
            }
            return z;
        }
    }
}
