/*
 * Records payments against invoices and keeps each invoice's outstanding cash, outstanding points
 * and status in step with the payment rows stored for it. InvoicePayment opens its own context and
 * serializable transaction and sends each payment through InvoicePaymentWithinTransactionAsync.
 * That method recomputes what is still owed from the stored payments, checks the request against
 * it, saves the payment and then updates the invoice, closing it when nothing is left. Closing an
 * invoice also awards points and prints a fiscal receipt. The synchronous members block on their
 * async counterparts, so they share the same context and ordering rules.
 */
namespace ServerService
{
    using System;
    using SharedLib;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Net.WebSockets;
    using System.Threading;
    using Gizmo.Web.Api.Models;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Localization;
    using Serilog;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Configuration.UserSecrets;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.FileProviders.Embedded;
    using Microsoft.Extensions.FileProviders;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Diagnostics;
    using Microsoft.AspNetCore.Mvc;
    using Swashbuckle.AspNetCore.SwaggerGen;
    using Microsoft.AspNetCore.Cors.Infrastructure;
    using Microsoft.AspNetCore.SignalR.Protocol;
    using Microsoft.OpenApi.Models;
    using System.Threading.Channels;
    using Microsoft.Extensions.Logging;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
    using System.Linq.Expressions;
    using Gizmo.Server.Exceptions;
    using System.CodeDom.Compiler;
    using Microsoft.Extensions.Configuration.Memory;
    using Microsoft.AspNetCore.Authentication.Cookies;


    using STEntities= Gizmo.DAL.Entities;
    using System.Runtime.CompilerServices;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Microsoft.AspNetCore.Authentication;
    using System.Security.Claims;
    using Gizmo.Server.Services;
    using DAL = Gizmo.DAL.Entities;
    using HDMIDevice;
    using Gizmo.Server.Services.Repositories;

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
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource,
           IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        #region INVOICE
        public IEnumerable<STEntities.InvoicePayment> InvoicePayment(int invoiceId, IEnumerable<STEntities.Payment> payments)
        {
            // The context is disposed at the end of the method, so the outstanding values read
            // after the commit come from this same context.
            using var multiThreadedContext = GetDbNonProxyContext();
            multiThreadedContext.IsEventsCached = true;
            IEnumerable<STEntities.InvoicePayment> retVal = null;
            // All payments in one call share this serializable transaction, so they are committed
            // together or not at all. If any payment throws, the transaction is disposed without
            // Commit and the exception skips RaiseEventCache below.
            using (var trans = multiThreadedContext.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                // ToList forces every payment to run before Commit. Each payment saves its rows
                // before the next one starts, so later payments see the earlier ones when they
                // recompute what is still owed.
                retVal = payments.Select(payment => InvoicePaymentTransaction(invoiceId, payment.Amount, payment.AmountReceived, payment.PaymentMethodId, multiThreadedContext)).ToList();
                trans.Commit();
            }
            // Cached events are raised only after the commit has succeeded.
            multiThreadedContext.RaiseEventCache();

            // The query returns null when the invoice's product order is already Completed, and in
            // that case no order payment events are scheduled.
            var invoiceInfo = multiThreadedContext.Invoices.Where(x => x.Id == invoiceId).Where(invoice => invoice.ProductOrder.Status != OrderStatus.Completed).Select(invoice => new { invoice.ProductOrderId, invoice.Outstanding, invoice.OutstandngPoints }).SingleOrDefault();

            if (invoiceInfo != null)
            {
                // Every event carries the invoice's outstanding amount as it stands after all
                // payments in this call, not the amount after its own payment.
                retVal.Select(invoicePayment => new OrderInvoicePaymentEventArgs(invoiceInfo.ProductOrderId, invoicePayment.UserId.GetValueOrDefault(), invoiceId, invoicePayment.Payment.PaymentMethodId, invoicePayment.Amount, invoiceInfo.Outstanding)).ToList().ForEach(arg =>
                {
                    ScheduleManagerEvent(arg);
                });
            }

            return retVal;
        }
        /// <summary>
        /// Sums the stored payment amounts of one payment method on the invoice. The outstanding
        /// calculation uses it with the POINTS method to find how many points have already been
        /// paid.
        /// </summary>
        private decimal InvoiceGetPaymentsTotal(int invoiceId, int paymentMethodId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            var paymentMethod = cx.DemandFind<STEntities.PaymentMethod>(paymentMethodId);
            var invoice = cx.DemandFind<STEntities.Invoice>(invoiceId);
            var payments = cx.InvoicePayments.Where(x => x.InvoiceId == invoiceId).Select(x => x.Payment).Where(x => x.PaymentMethodId == paymentMethodId);
            var paymentTotal = payments.Select(x => x.Amount).Sum();
            return paymentTotal;
        }

        private decimal InvoiceGetPaymentsTotal(int invoiceId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            var invoice = cx.DemandFind<STEntities.Invoice>(invoiceId);
            // Every method except POINTS is pooled here, so cash, deposit and any other non-points
            // payments all count against the invoice's money total.
            var payments = cx.InvoicePayments.Where(x => x.InvoiceId == invoiceId).Select(x => x.Payment).Where(x => x.PaymentMethodId != (int)PaymentMethodType.POINTS);
            var paymentTotal = payments.Select(x => x.Amount).Sum();
            return paymentTotal;
        }

        private decimal InvoiceGetOutstandingTotal(int invoiceId, int paymentMethodId, DefaultDbContext cx)
        {
            // Blocks the calling thread until the async version completes.
            return InvoiceGetOutstandingTotalAsync(invoiceId, paymentMethodId, cx).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Returns what is still owed on the invoice in the unit of the given method. That is
        /// points for POINTS, and money for every other method.
        /// </summary>
        private async Task<decimal> InvoiceGetOutstandingTotalAsync(int invoiceId, int paymentMethodId, DefaultDbContext cx, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);
            await cx.DemandFindAsync<STEntities.PaymentMethod>(paymentMethodId, ct);
            var invoice = await cx.DemandFindEntityAsync<STEntities.Invoice>(invoiceId, ct);
            // The method id is treated as a PaymentMethodType value, so any id that isn't POINTS
            // takes the default branch.
            var paymentMethodTypeId = (PaymentMethodType)paymentMethodId;
            decimal outstanding = 0;
            switch (paymentMethodTypeId)
            {
                case PaymentMethodType.POINTS:
                    {
                        // When the total is zero or negative, outstanding stays 0. Example:
                        // PointsTotal 500 with 200 points already paid gives 300.
                        if (invoice.PointsTotal > 0)
                        {
                            decimal paymentTotal = InvoiceGetPaymentsTotal(invoiceId, paymentMethodId, cx);
                            outstanding = invoice.PointsTotal - paymentTotal;
                        }
                    }
                    break;
                default:
                    {
                        // Example: Total 30.00 with 12.50 paid in non-points methods gives an
                        // outstanding of 17.50.
                        if (invoice.Total > 0)
                        {
                            decimal paymentTotal = InvoiceGetPaymentsTotal(invoiceId, cx);
                            outstanding = invoice.Total - paymentTotal;
                        }
                    }
                    break;
            }


            return outstanding;
        }

        private STEntities.InvoicePayment InvoicePaymentTransaction(int invoiceId, decimal amount, decimal amountReceived, int paymentMethodId, DefaultDbContext cx, bool ensureShift = true, bool receiptOverride = false)
        {
            return InvoicePaymentWithinTransactionAsync(invoiceId, amount, amountReceived, paymentMethodId, cx, ensureShift, receiptOverride).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Validates one payment against the invoice's freshly computed outstanding amounts, then
        /// stores the payment. It then moves the invoice to PARTIAL or CLOSED. The caller owns the
        /// context and any surrounding transaction, because this method calls SaveChangesAsync
        /// twice but never commits.
        /// </summary>
        public async Task<STEntities.InvoicePayment> InvoicePaymentWithinTransactionAsync(int invoiceId, decimal amount, decimal amountReceived, int paymentMethodId, DefaultDbContext cx, bool ensureShift = true, bool receiptOverride = false, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            // Zero and negative amounts are rejected before the invoice is even loaded.
            if (amount <= 0)
            {
                throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.AmountMustBeGreaterThanZero, paymentMethodId);
            }

            var invoice = await cx.DemandFindEntityAsync<STEntities.Invoice>(invoiceId, ct);
            if (invoice.Status == InvoiceStatus.CLOSED)
            {
                throw new InvoiceException(InvoiceExceptionErrorCode.InvoiceIsAlreadyClosed);
            }

            var userId = invoice.UserId;

            // The points outstanding is truncated to a whole number by the int cast.
            int remainingPoints = (int)await InvoiceGetOutstandingTotalAsync(invoiceId, (int)PaymentMethodType.POINTS, cx, ct);
            var remainingCash = await InvoiceGetOutstandingTotalAsync(invoiceId, (int)PaymentMethodType.CASH, cx, ct);

            // Only the balance matching the payment method changes. The other balance is written
            // back unchanged.
            int newRmainingPoints = remainingPoints;
            decimal newRemainingCash = remainingCash;

            switch ((PaymentMethodType)paymentMethodId)
            {
                case (PaymentMethodType.POINTS):
                    {
                        // A negative points balance passes this test but then fails the next one,
                        // because any allowed amount is greater than zero.
                        if (remainingPoints == 0)
                        {
                            throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.NoOutstandingAmount, paymentMethodId);
                        }

                        if (remainingPoints < amount)
                        {
                            throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.RequestedAmountIsGreaterThanOutstanding, paymentMethodId);
                        }

                        // Example: 300 points outstanding and a 120-point payment leave 180.
                        newRmainingPoints = (int)(remainingPoints - amount);

                    }
                    break;
                case (PaymentMethodType.DEPOSIT):
                    {

                        // This check only applies when the invoice has no session lines, which
                        // means it is not itself a usage invoice.
                        bool withholdDeposits = (bool)Configuration.Service.General.WithholdUnpaidSessionDeposits;
                        if (withholdDeposits)
                        {
                            //check if someone is not taking advantage of the system
                            bool haveInvoiceSessionLines = await cx.InvoiceLineSession.Where(a => a.InvoiceId == invoiceId).AnyAsync(ct);
                            if (!haveInvoiceSessionLines)
                            {
                                var currentDepositBalance = await DepositBalanceGetAsync(userId, cx, false, ct);

                                var unpaidUsage = await cx.InvoiceLineSession.AsNoTracking()
                                    .Where(a => a.UserId == userId && !a.IsVoided && !(a.Invoice.IsVoided) && a.Invoice.Status != InvoiceStatus.CLOSED)
                                    .Select(a => a.Invoice.Outstanding).DefaultIfEmpty()
                                    .SumAsync(ct);

                                var activeSessionRatesBalance = (await cx.UsageSessions.AsNoTracking()
                                    .Where(a => a.UserId == userId && a.IsActive).Select(a => a.RatesTotal)
                                    .DefaultIfEmpty().SumAsync(ct));

                                // Example: deposit balance 50.00, unpaid session invoices 20.00
                                // and active session rates 10.004 rounded to 10.00 leave 20.00
                                // available. A deposit payment of 25.00 is then refused.
                                decimal unpaidSession = Math.Round(activeSessionRatesBalance, 2);


                                if ((currentDepositBalance - unpaidUsage - unpaidSession) < amount)
                                {
                                    throw new DepositException(DepositExceptionErrorCode.DepositBalanceTooLow);
                                }
                            }
                        }

                        // After the withholding check, a deposit payment is limited by the money
                        // outstanding exactly like the default branch.
                        if (remainingCash <= 0)
                        {
                            throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.NoOutstandingAmount, paymentMethodId);
                        }

                        if (remainingCash < amount)
                        {
                            throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.RequestedAmountIsGreaterThanOutstanding, paymentMethodId);
                        }
                        // Example: 20.00 outstanding and a 15.00 deposit payment leave 5.00.
                        newRemainingCash = remainingCash - amount;
                    }
                    break;
                default:
                    {
                        if (remainingCash <= 0)
                        {
                            throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.NoOutstandingAmount, paymentMethodId);
                        }

                        if (remainingCash < amount)
                        {
                            throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.RequestedAmountIsGreaterThanOutstanding, paymentMethodId);
                        }
                        // Example: 17.50 outstanding and a 17.50 payment leave exactly 0, which
                        // allows the invoice to close below if no points remain.
                        newRemainingCash = remainingCash - amount;
                    }
                    break;
            }

            var invoicePayment = new STEntities.InvoicePayment()
            {
                Amount = amount,
                UserId = userId,
                InvoiceId = invoiceId,
                Payment = await CreatePaymentAsync(userId, paymentMethodId, amount, amountReceived, cx, ct, ensureShift)
            };

            // The register and shift are attached only when ensureShift is set. Otherwise both
            // stay unset on the invoice payment.
            if (ensureShift)
            {
                (int? registerId, int? shiftId) = await EnsureRegisterAndShiftAsync(cx, ct);
                invoicePayment.ShiftId = shiftId;
                invoicePayment.RegisterId = registerId;
            }

            cx.InvoicePayments.Add(invoicePayment);
            // The payment is saved before the invoice is updated. This lets later payments in the
            // same transaction include it when they sum the stored payments.
            await cx.SaveChangesAsync(ct);

            // Both balances must reach zero to close the invoice. A points payment that clears the
            // points while money is still owed only makes the invoice PARTIAL.
            if (newRemainingCash == 0 && newRmainingPoints == 0)
            {
                invoice.Status = InvoiceStatus.CLOSED;
                // Points are awarded before the new outstanding values are assigned to the invoice
                // and saved.
                await InvoiceAwardPointsAsync(invoice.Id, cx, ensureShift, ct);
            }
            else if (invoice.Status != InvoiceStatus.PARTIAL)
            {
                invoice.Status = InvoiceStatus.PARTIAL;
            }

            invoice.Outstanding = newRemainingCash;
            invoice.OutstandngPoints = newRmainingPoints;
            // The three columns are flagged modified explicitly, so the next save writes them even
            // when change detection does not pick up the new values.
            cx.Entry(invoice).Property(x => x.Status).IsModified = true;
            cx.Entry(invoice).Property(x => x.Outstanding).IsModified = true;
            cx.Entry(invoice).Property(x => x.OutstandngPoints).IsModified = true;

            await cx.SaveChangesAsync(ct);

            if (invoice.Status == InvoiceStatus.CLOSED)
            {
                // The fiscal receipt is printed only when this payment closed the invoice, after
                // the closed status has been saved in the caller's context.
                await PrintFiscalReceiptWithinDbTransactionAsync(invoice.Id, FiscalReceiptType.OnACCOUNT, receiptOverride, true, true, cx, ct);
            }

            return invoicePayment;

        }

        public void InvoiceVoid(int invoiceid, int? refundMethod, bool refundPoints = true, bool receiptOverride = false)
        {
            // Blocks the calling thread until the async void operation completes, and passes the
            // refund and receipt options through unchanged.
            InvoiceVoidAsync(invoiceid, refundMethod, refundPoints, receiptOverride).GetAwaiter().GetResult();
        }
        #endregion
    }
}
