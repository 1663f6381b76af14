/*
 * Builds cash-register shift reports from the database: each shift that matches the caller's
 * filters becomes a ShiftReport holding its operator, register, start and end details, pay-in and
 * pay-out totals, and per-payment-method summaries. One query projects each shift into an
 * intermediate shape with grouped lists. A later step turns those lists into dictionaries keyed by
 * payment method id. The database context lives only for the call, so the whole result is built
 * into a list before it returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using MessagePack;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Gizmo.Web.Api.Models;
using Serilog;
using System.IO.Pipes;
using Gizmo.Server.Models;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using System.Net.WebSockets;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Reports;
using System.Runtime.CompilerServices;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService,
        IHostService,
        IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService,
        IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns one report per matching shift in ascending shift id order, or an empty list when
        /// no shift matches. Refunds are split by whether a DepositPaymentRefunds row shares the
        /// refund's Id and has a null DepositPaymentId: refunds with such a row are reported as
        /// Withdrawals, and all others as Refunds, so no refund is counted in both. Deposits are
        /// grouped by the payment method of each deposit's underlying Payment and summed from that
        /// payment's amount. A shift with no end sets EndedById to 0 rather than null.
        /// </summary>
        public IEnumerable<ShiftReport> ShiftReportGet(IEnumerable<Filter> filters)
        {
            // The context is disposed when the method exits, so every query result must be fully
            // read before then; the final ToList makes sure of that.
            using var dbContext = GetDbNonProxyContext();
            // The predicate built from the filters is applied to Shift entities, so it decides
            // which shifts appear in the report. The same filters are passed to ToResultSet
            // further down.
            var predicate = ExpressionBuilder.GetExpression<Shift>(filters);
            // PayIns and PayOuts use DefaultIfEmpty before Sum, so a shift with no matching
            // transactions sums a single default decimal and yields 0. For example, pay-ins of 10
            // and 5 give 15, and none give 0. Payments, Refunds and Withdrawals are grouped by
            // method id together with the method name, giving one summary per method with its
            // summed amount and row count. Counts are not grouped, so in the final mapping each
            // shift count becomes its own dictionary entry. If two counts of one shift share a
            // PaymentMethodId, ToDictionary throws an ArgumentException. The second Select runs on
            // the projected rows and builds the dictionaries.
            return dbContext.Shifts.Where(predicate)
                .AsQueryable()
                .OrderBy(shiftEntity => shiftEntity.Id)
                .Select(shiftEntity => new
                {
                    ShiftId = shiftEntity.Id,
                    IsActive = shiftEntity.IsActive,
                    OperatorId = shiftEntity.OperatorId,
                    Operator = shiftEntity.Operator.Username,
                    RegisterId = shiftEntity.RegisterId,
                    RegisterNumber = shiftEntity.Register.Number,
                    RegisterName = shiftEntity.Register.Name,
                    ShiftStart = shiftEntity.Start,
                    StartCash = shiftEntity.StartCash,
                    IsEnding = shiftEntity.IsEnding,
                    EndedById = shiftEntity.EndedById,
                    EndedBy = shiftEntity.EndedBy == null ? null : shiftEntity.EndedBy.Username,
                    ShiftEnd = shiftEntity.EndTime,
                    CreatedById = shiftEntity.CreatedById,
                    CreatedBy = shiftEntity.CreatedBy == null ? null : shiftEntity.CreatedBy.Username,
                    PayIns = shiftEntity.RegisterTransactions
                            .Where(transaction => transaction.Type == SharedLib.RegisterTransactionType.PayIn)
                            .Select(transaction => transaction.Amount)
                            .DefaultIfEmpty()
                            .Sum(), //There is an EF Core bug that prevents doing Sum(lambda) for decimals
                    PayOuts = shiftEntity.RegisterTransactions
                            .Where(transaction => transaction.Type == SharedLib.RegisterTransactionType.PayOut)
                            .Select(transaction => transaction.Amount)
                            .DefaultIfEmpty()
                            .Sum(), //There is an EF Core bug that prevents doing Sum(lambda) for decimals
                    Payments = shiftEntity.Payments
                        .GroupBy(payment => new { payment.PaymentMethodId, payment.PaymentMethod.Name })
                        .Select(group => new PaymentSummary
                        {
                            PaymentMethodId = group.Key.PaymentMethodId,
                            PaymentMethodName = group.Key.Name,
                            Amount = group.Sum(e => e.Amount),
                            Count = group.Count()
                        })
                        .ToList(),
                    Refunds = shiftEntity.Refunds
                        .Where(rf => !dbContext.DepositPaymentRefunds.Any(a =>
                            a.Id == rf.Id &&
                            a.DepositPaymentId == null))
                        .GroupBy(rf => new { rf.RefundMethodId, rf.RefundMethod.Name })
                        .Select(group => new PaymentSummary
                        {
                            PaymentMethodId = group.Key.RefundMethodId,
                            PaymentMethodName = group.Key.Name,
                            Amount = group.Sum(e => e.Amount),
                            Count = group.Count()
                        })
                        .ToList(),
                    Deposits = shiftEntity.DepositPayments
                        .GroupBy(depoistiPayment => new { depoistiPayment.Payment.PaymentMethodId, depoistiPayment.Payment.PaymentMethod.Name })
                        .Select(group => new PaymentSummary
                        {
                            PaymentMethodId = group.Key.PaymentMethodId,
                            PaymentMethodName = group.Key.Name,
                            Amount = group.Sum(e => e.Payment.Amount),
                            Count = group.Count()
                        })
                        .ToList(),
                    Counts = shiftEntity.ShiftCounts
                        .Select(count => new ShiftCountSummary
                        {
                            PaymentMethodId = count.PaymentMethodId,
                            PaymentMethodName = count.PaymentMethod.Name,
                            Actual = count.Actual,
                            Deposits = count.Deposits,
                            Difference = count.Difference,
                            Expected = count.Expected,
                            Note = count.Note,
                            PayIns = count.PayIns,
                            PayOuts = count.PayOuts,
                            Refunds = count.Refunds,
                            Voids = count.Voids,
                            Sales = count.Sales,
                            ShiftId = count.ShiftId,
                            StartCash = count.StartCash,
                            Withdrawals = count.Withdrawals
                        }),
                    Withdrawals = shiftEntity.Refunds
                        .Where(refund => dbContext.DepositPaymentRefunds.Any(a =>
                            a.Id == refund.Id &&
                            a.DepositPaymentId == null))
                        .GroupBy(rf => new { rf.RefundMethodId, rf.RefundMethod.Name })
                        .Select(group => new PaymentSummary
                        {
                            PaymentMethodId = group.Key.RefundMethodId,
                            PaymentMethodName = group.Key.Name,
                            Amount = group.Sum(e => e.Amount),
                            Count = group.Count()
                        })
                        .ToList()
                })
                .ToResultSet(filters)
                .Select(report => new ShiftReport
                {
                    CreatedBy = report.CreatedBy,
                    CreatedById = report.CreatedById,
                    EndedBy = report.EndedBy,
                    EndedById = report.EndedById ?? 0,
                    ShiftEnd = report.ShiftEnd,
                    IsActive = report.IsActive,
                    IsEnding = report.IsEnding,
                    Operator = report.Operator,
                    OperatorId = report.OperatorId,
                    RegisterName = report.RegisterName,
                    RegisterNumber = report.RegisterNumber,
                    RegisterId = report.RegisterId,
                    ShiftStart = report.ShiftStart,
                    ShiftId = report.ShiftId,
                    StartCash = report.StartCash,
                    PayIns = report.PayIns,
                    PayOuts = report.PayOuts,
                    Payments = report.Payments.ToDictionary(x => x.PaymentMethodId, y => y),
                    Refunds = report.Refunds.ToDictionary(x => x.PaymentMethodId, y => y),
                    DepositPayments = report.Deposits.ToDictionary(x => x.PaymentMethodId, y => y),
                    Counts = report.Counts.ToDictionary(x => x.PaymentMethodId, y => y),
                    Withdrawals = report.Withdrawals.ToDictionary(x => x.PaymentMethodId, y => y)
                }).ToList();
        }
    }
}
