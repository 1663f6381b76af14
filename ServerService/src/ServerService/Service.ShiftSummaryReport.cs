/*
 * Builds per-shift cash summaries from shift records. An EF query projects each shift's start
 * cash, pay-in and pay-out totals, and per-payment-method groups of payments, refunds, deposits
 * and withdrawals into anonymous rows. Once the rows are loaded, each one is turned into a
 * ShiftSummaryReport whose groups become dictionaries keyed by payment method id. The caller
 * supplies both the shift query and the context, and the refund split is checked against that same
 * context.
 */
using System;
using SharedLib;
using Microsoft.Extensions.Localization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Gizmo.DAL;
using Gizmo.Server.Services.Reports;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        #region Shift reports

        /// <summary>
        /// Returns one report per shift matched by shiftQuery, in the query's order. An empty query
        /// gives an empty list. The caller filters shifts beforehand, for example to a single id.
        /// The result is fully loaded, so it stays usable after the query returns.
        /// </summary>
        private IEnumerable<ShiftSummaryReport> ShiftSummaryGet(IQueryable<Shift> shiftQuery, DefaultDbContext cx)
        {
            // Only shiftQuery is checked here. A null cx is not caught at this point and would
            // only fail once the query runs.
            if (shiftQuery == null)
                throw new ArgumentNullException(nameof(shiftQuery));

            // Everything up to the first ToList is translated and run by the database. The
            // reference to cx.DepositPaymentRefunds becomes a correlated subquery, not an
            // in-memory lookup. DefaultIfEmpty before Sum makes a shift with no pay-ins or
            // pay-outs report 0; a shift with pay-ins of 10 and 5 reports 15. A refund is a
            // withdrawal when a DepositPaymentRefunds row has the same id and a null
            // DepositPaymentId; otherwise it is a refund. The two filters are exact opposites, so
            // each refund lands in only one of the two groups. Grouping uses both the method id
            // and its name, and each id carries a single name. That keeps the later ToDictionary
            // calls from seeing a duplicate key. Those ToDictionary calls run in memory after the
            // first ToList, and the final ToList runs the projection once so later enumeration
            // does not repeat the work.
            return shiftQuery.Select(shiftEntity => new
            {
                ShiftId = shiftEntity.Id,
                StartCash = shiftEntity.StartCash,
                PayIns = shiftEntity.RegisterTransactions
                    .Where(transaction => transaction.Type == RegisterTransactionType.PayIn)
                    .Select(transaction => transaction.Amount)
                    .DefaultIfEmpty()
                    .Sum(),
                PayOuts = shiftEntity.RegisterTransactions
                    .Where(transaction => transaction.Type == RegisterTransactionType.PayOut)
                    .Select(transaction => transaction.Amount)
                    .DefaultIfEmpty()
                    .Sum(),
                Payments = shiftEntity.Payments
                    .GroupBy(payment => new { payment.PaymentMethodId, payment.PaymentMethod.Name })
                    .Select(group => new PaymentSummary()
                    {
                        PaymentMethodId = group.Key.PaymentMethodId,
                        PaymentMethodName = group.Key.Name,
                        Amount = group.Sum(e => e.Amount),
                        Count = group.Count()
                    })
                    .ToList(),
                Refunds = shiftEntity.Refunds
                    .Where(refund => !cx.DepositPaymentRefunds.Any(a => a.Id == refund.Id && a.DepositPaymentId == null))
                    .GroupBy(refund => new { refund.RefundMethodId, refund.RefundMethod.Name })
                    .Select(group => new PaymentSummary()
                    {
                        PaymentMethodId = group.Key.RefundMethodId,
                        PaymentMethodName = group.Key.Name,
                        Amount = group.Sum(e => e.Amount),
                        Count = group.Count()
                    })
                    .ToList(),
                Deposits = shiftEntity.DepositPayments
                    .GroupBy(depositPayment => new { depositPayment.Payment.PaymentMethodId, depositPayment.Payment.PaymentMethod.Name })
                    .Select(group => new PaymentSummary()
                    {
                        PaymentMethodId = group.Key.PaymentMethodId,
                        PaymentMethodName = group.Key.Name,
                        Amount = group.Sum(e => e.Payment.Amount),
                        Count = group.Count()
                    })
                    .ToList(),
                Withdrawals = shiftEntity.Refunds
                    .Where(refund => cx.DepositPaymentRefunds.Any(a => a.Id == refund.Id && a.DepositPaymentId == null))
                    .GroupBy(refund => new { refund.RefundMethodId, refund.RefundMethod.Name })
                    .Select(group => new PaymentSummary()
                    {
                        PaymentMethodId = group.Key.RefundMethodId,
                        PaymentMethodName = group.Key.Name,
                        Amount = group.Sum(e => e.Amount),
                        Count = group.Count()
                    })
                    .ToList()
            })
            .ToList()
            .Select(report => new ShiftSummaryReport()
            {
                ShiftId = report.ShiftId,
                StartCash = report.StartCash,
                PayIns = report.PayIns,
                PayOuts = report.PayOuts,
                Payments = report.Payments.ToDictionary(x => x.PaymentMethodId, y => y),
                Refunds = report.Refunds.ToDictionary(x => x.PaymentMethodId, y => y),
                DepositPayments = report.Deposits.ToDictionary(x => x.PaymentMethodId, y => y),
                Withdrawals = report.Withdrawals.ToDictionary(x => x.PaymentMethodId, y => y)
            })
            .ToList();
        }

        #endregion
    }
}
