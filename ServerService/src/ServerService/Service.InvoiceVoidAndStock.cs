/*
 * Voids an invoice inside a retried, serializable transaction. It checks the current manager's
 * sale claims, marks the invoice and its open lines voided, returns their stock and records the
 * void against the current register and shift. It then refunds eligible payments, reverses earned
 * loyalty points, saves, prints a fiscal void receipt and commits, and raises cached events only
 * afterwards. It also provides filtered reads of payments and stock transactions, and thin
 * wrappers that record add, remove and set stock movements. The read methods compile their filters
 * into delegates, so filtering runs in memory after the rows are loaded.
 */
using System;
using Gizmo.Server.Exceptions;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using SharedLib;
using SharedLib.Dispatcher;
using SharedLib.Dispatcher.Exceptions;

namespace ServerService
{
    public partial class Service : IDBRepository, IGizmoDbContextProviderConcrete
    {
        /// <summary>
        /// Callers with no manager principal skip every claim check. A null refundMethod limits
        /// refunds to loyalty-point payments, and only when refundPoints is true.
        /// </summary>
        public async Task InvoiceVoidAsync(int invoiceid, int? refundMethod,  bool refundPoints = true, bool receiptOverride = false,  CancellationToken ct = default(CancellationToken))
        {
            // The whole body is passed as a delegate, so each retry starts again with a new
            // context and a new transaction. No tracked state from a failed attempt is reused.
            await DefaultDbContext.RetryBeforeThrow(async () =>
            {
                using (DefaultDbContext cx = GetDbNonProxyContext())
                {
                    // Events raised during the void are held until RaiseEventCache below. An
                    // exception exits the using block first, so a failed void raises none of them.
                    cx.IsEventsCached = true;

                    // Serializable isolation keeps the already-voided check and the writes that
                    // follow consistent, even if another void of the same invoice runs at the same
                    // time.
                    using (var trx = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                    {


                        Invoice invoice = await cx.DemandFindEntityAsync<Invoice>(invoiceid, default(CancellationToken));


                        // Either the invoice flag or an existing void record counts as already
                        // voided.
                        if (invoice.IsVoided || await cx.InvoiceVoids.AnyAsync(vi => vi.InvoiceId == invoiceid, ct))
                            throw new InvoiceException(InvoiceExceptionErrorCode.AlreadyVoided);

                        // A null refundMethod compares false here and passes. Any value at or
                        // below the loyalty-points method id is rejected, because points refunds
                        // are chosen only through refundPoints.
                        if (refundMethod <= (int)PaymentMethodType.LOYALITY_POINTS)
                            throw new ArgumentException("Invalid refund method", nameof(refundMethod));

                        // check manager void role if Manager



                        if (CurrentManagerPrincipal != null)
                        {

                            // Without this claim, the invoice's shift is loaded. A missing shift
                            // or an inactive shift denies the void.
                            if (!CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "VoidClosedShiftInvoices").Any())
                            {
                                await cx.Entry(invoice).Reference(a => a.Shift).LoadAsync(ct);
                                // if closed or not existant (from other register/terminal)
                                if (invoice.Shift == null || (invoice.Shift != null && !invoice.Shift.IsActive))
                                {
                                    throw new AccessDeniedException("VoidClosedShiftInvoices");
                                }
                            }





                            if (!CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "VoidOtherOperatorInvoices").Any())
                            {
                                // Without this claim, a manager may void only invoices they
                                // created.
                                if (CurrentManagerPrincipal.UserIdentity.UserId != invoice.CreatedById)
                                {
                                    throw new AccessDeniedException("VoidOtherOperatorInvoices");
                                }
                            }

                            if (!CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "VoidPastDaysInvoices").Any())
                            {
                                // Defaults to today's midnight. With BUSINESS_DAY_START "06:00"
                                // and a current time of 03:00, today 06:00 lies in the future, so
                                // the start moves back to yesterday 06:00. An invoice created
                                // yesterday at 05:00 is then denied. Only the hours, minutes and
                                // seconds of the parsed TimeSpan are used, and text that does not
                                // parse throws.
                                DateTime businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                                var setting = cx.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefault();
                                if (setting != null && !string.IsNullOrEmpty(setting.Value))
                                {
                                    var ts = TimeSpan.Parse(setting.Value);
                                    businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, ts.Hours, ts.Minutes, ts.Seconds);
                                    if (businessDayStart > DateTime.Now)
                                    {
                                        businessDayStart = businessDayStart.AddDays(-1);
                                    }
                                }
                                if (invoice.CreatedTime < businessDayStart)
                                    throw new AccessDeniedException("VoidPastDaysInvoices");
                            }

                        }

                        // Lines already voided are excluded, so they are neither voided again nor
                        // stock-returned again.
                        var invoiceLines = await cx.InvoiceLines.Where(il => !il.IsVoided).Where(il => il.InvoiceId == invoiceid).ToListAsync(ct);

                        if (CurrentManagerPrincipal != null)
                        {
                            // Without this claim, any used time blocks the void. Any time line,
                            // fixed or not, with positive summed usage seconds is denied, and any
                            // session line is denied regardless of its usage.
                            if (!CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "VoidUsedTimeInvoices").Any())
                            {
                                var fixedTimeProducts = invoiceLines.OfType<InvoiceLineTimeFixed>().ToList();
                                foreach (var it in fixedTimeProducts)
                                {
                                    await cx.Entry(it).Collection(a => a.Usages).LoadAsync(ct);
                                }
                                if (fixedTimeProducts.Where(a => a.Usages.Sum(x => x.Seconds) > 0).Any())
                                {
                                    throw new AccessDeniedException("VoidUsedTimeInvoices");
                                }

                                var timeProducts = invoiceLines.OfType<InvoiceLineTime>().ToList();
                                foreach (var it in timeProducts)
                                {
                                    await cx.Entry(it).Collection(a => a.Usages).LoadAsync(ct);
                                }
                                if (timeProducts.Where(a => a.Usages.Sum(x => x.Seconds) > 0).Any())
                                {
                                    throw new AccessDeniedException("VoidUsedTimeInvoices");
                                }
                                if (invoiceLines.OfType<InvoiceLineSession>().Any()){
                                    throw new AccessDeniedException("VoidUsedTimeInvoices");
                                }
                            }
                        }
                        
                        // Each changed flag is marked modified explicitly, so only that column is
                        // written.
                        invoice.IsVoided = true;
                        cx.Entry(invoice).Property(iv => iv.IsVoided).IsModified = true;

                        foreach (InvoiceLine il in invoiceLines)
                        {
                            il.IsVoided = true;
                            cx.Entry(il).Property(ile => ile.IsVoided).IsModified = true;

                            
                            // Only extended lines that took stock and have no return yet get a
                            // RETURN transaction for the original product and amount, on the same
                            // context. This prevents a double return.
                            if (il is InvoiceLineExtended ilex && ilex.StockTransactionId != null && ilex.StockReturnTransactionId == null)
                            {
                                var st = await cx.DemandFindEntityAsync<StockTransaction>((int)ilex.StockTransactionId);
                                ilex.StockReturnTransaction = await StockTransactionAsync(st.ProductId, st.Amount, StockTransactionType.RETURN, cx, true, ct);
                            }
                        }

                        // The register and shift returned here are stamped on the void record and
                        // on every refund row below.
                        var (registerId, shiftId) =  EnsureRegisterAndShift(cx);

                        cx.InvoiceVoids.Add(new VoidInvoice() { InvoiceId = invoiceid, ShiftId = shiftId, RegisterId = registerId });

                        // Payments with a negative amount are skipped by the loop filter. A
                        // payment is also skipped when it is already fully refunded, when it is a
                        // points payment and points are not being refunded, or when it is a
                        // non-points payment and no refund method was given.
                        if (refundMethod != null || refundPoints)
                        {
                            var invoicePayments = await cx.InvoicePayments.Where(ip => ip.InvoiceId == invoiceid).ToListAsync(ct);
                            // refund the payment(s)
                            foreach (InvoicePayment invoicePayment in invoicePayments.Where(a=>a.Amount >= 0))
                            {
                                Payment payment = await cx.Payments.FindAsync(new object[] { invoicePayment.PaymentId }, ct);

                                // When points are redeemed => payment is of type POINTS
                                // if it's a simple refund, the payment will be of type POINTS and REFUND OF POINTS IS SET TO TRUE.

                                // Already refunded
                                if (payment.RefundStatus == RefundStatus.REFUNDED) continue;

                                // cannot refund if not refunding points && payment is of type LOYALTY POINTS
                                if (payment.PaymentMethodId == (int)PaymentMethodType.LOYALITY_POINTS && !refundPoints) continue;

                                // cannot refund if not refunding a payment
                                if (payment.PaymentMethodId != (int)PaymentMethodType.LOYALITY_POINTS && refundMethod == null) continue;

                                // An invoice payment amount of 0 means refund whatever is still
                                // unrefunded. For example, a payment of 50 with 20 already
                                // refunded gives a refund of 30.
                                decimal AMOUNT_TO_REFUND = invoicePayment.Amount;// The amount to be refunded is the original transaction amount

                                if (AMOUNT_TO_REFUND == 0) // return UNREFUNDED (all by default)
                                    AMOUNT_TO_REFUND = payment.Amount - payment.RefundedAmount;
                                // Redeemend is of type POINT
                                // but refunds are of type from dialog UNLESS payment is of type POINTS => it means that refund is only forpoints

                                // if not points, refund for refundMethod 
                                var REFUND_TYPE = (payment.PaymentMethodId == (int)PaymentMethodType.LOYALITY_POINTS ? (int)PaymentMethodType.LOYALITY_POINTS : refundMethod.Value);


                                // This is a cap check. With a payment of 50, 40 already refunded
                                // and an invoice payment of 20, the total would be 60, which
                                // exceeds 50. That payment is skipped with no refund row and no
                                // status change.
                                decimal runningTotalRefunded = payment.RefundedAmount + AMOUNT_TO_REFUND;
                                // Validation
                                if (runningTotalRefunded > payment.Amount) continue; // skip this payment

                                payment.RefundedAmount = runningTotalRefunded;
                                // The payment becomes REFUNDED only when the refunded total
                                // exactly equals its amount; otherwise it becomes
                                // PARTIALLY_REFUNDED.
                                if (payment.RefundedAmount == payment.Amount)
                                    payment.RefundStatus = RefundStatus.REFUNDED;
                                else
                                    payment.RefundStatus = RefundStatus.PARTIALLY_REFUNDED;



                                // RefundMethodId is the loyalty-points method for points payments
                                // and refundMethod otherwise. refundMethod is non-null on that
                                // path because of the earlier continue.
                                var ivPaymentRefund = new RefundInvoicePayment()
                                {
                                    InvoiceId = invoicePayment.InvoiceId,
                                    PaymentId = invoicePayment.PaymentId,
                                    InvoicePaymentId = invoicePayment.Id,
                                    Amount = AMOUNT_TO_REFUND,
                                    ShiftId = shiftId,
                                    RegisterId = registerId,
                                    RefundMethodId = REFUND_TYPE,
                                };
                                // Only positive amounts create a ledger transaction. Points
                                // refunds truncate the decimal amount to int, and deposit refunds
                                // credit the user's deposit. Other refund methods produce only the
                                // refund row.
                                if (AMOUNT_TO_REFUND > 0)
                                {
                                    if (payment.PaymentMethodId == (int)PaymentMethodType.LOYALITY_POINTS)
                                        ivPaymentRefund.PointTransaction = await PointsTransactionAsync(invoice.UserId, (int)AMOUNT_TO_REFUND, LoyalityPointsTransactionType.REFUND, cx, true, true, default(CancellationToken));
                                    else // different from points, revert to refundMethod   
                                          if (refundMethod == (int)PaymentMethodType.DEPOSIT)
                                        ivPaymentRefund.DepositTransaction = await DepositTransactionAsync(invoice.UserId, AMOUNT_TO_REFUND, DepositTransactionType.REFUND, cx, true, true, false, default(CancellationToken));
                                }

                                cx.InvoicePaymentRefund.Add(ivPaymentRefund);

                                // The invoice payment is marked fully refunded with this amount,
                                // even when the underlying payment ends up only partially
                                // refunded.
                                invoicePayment.RefundedAmount = AMOUNT_TO_REFUND;
                                invoicePayment.RefundStatus = RefundStatus.REFUNDED;
                                cx.Entry(invoicePayment).Property(ivp => ivp.RefundStatus).IsModified = true;
                                cx.Entry(invoicePayment).Property(ivp => ivp.RefundedAmount).IsModified = true;



                            }

                        }
                        // Refund Points:
                        var earnedPoints = invoiceLines.Where(il => il.PointsTransactionId != null).Select(il => il.PointsAward).DefaultIfEmpty(0).Sum();
                        // Earned points are the summed PointsAward of lines that carry a points
                        // transaction. They are taken back as an INVOICE_VOID transaction, and
                        // only when the sum is positive.
                        if (earnedPoints > 0)
                        {
                            await PointsTransactionAsync(invoice.UserId, earnedPoints, LoyalityPointsTransactionType.INVOICE_VOID, cx, false, true, ct);
                        }


                        // Changes are saved before the fiscal receipt is printed, so printing sees
                        // the void within the same transaction. If printing throws, Commit is
                        // skipped and disposing the transaction rolls everything back.
                        await cx.SaveChangesAsync(ct);
                        await PrintFiscalReceiptWithinDbTransactionAsync(invoiceid, FiscalReceiptType.VOID, receiptOverride, true, true, cx, ct);

                        trx.Commit();


                       
                    }

                            // Cached events are raised only after the transaction has been
                            // committed and disposed.
                            cx.RaiseEventCache();
                }
            }, 10, 100, 1000);
        }

        /// <summary>
        /// The compiled predicate makes this Where run in memory over every payment row. The
        /// results are untracked and fully materialized before the context is disposed.
        /// </summary>
        public IEnumerable<Payment> PaymentGet(IEnumerable<Filter> filter)
        {
            var expression = ExpressionBuilder.GetExpression<Payment>(filter).Compile();
            using (var cx = GetDbNonProxyContext())
            {
                return cx.Payments.AsNoTracking().Where(expression).ToList();
            }
        }
        /// <summary>
        /// Blocks synchronously on CreatePaymentAsync using the caller's context, passing
        /// ensureShift through.
        /// </summary>
        Payment PaymentTransaction(int userId, decimal amount, decimal amountReceived, int paymentMethodId, DefaultDbContext cx, bool ensureShift = true)
        {
            return CreatePaymentAsync(userId, paymentMethodId, amount, amountReceived, cx, default, ensureShift).GetAwaiter().GetResult();
        }


        #region ------ STOCK -------

        /// <summary>
        /// Returns stock transactions newest first. Managers without the
        /// ViewPastDaysStockTransactions claim see only the current business day, computed as in
        /// InvoiceVoidAsync.
        /// </summary>
        public IEnumerable<StockTransaction> StockTransactionGet(IEnumerable<Filter> filter)
        {
            var expression = ExpressionBuilder.GetExpression<StockTransaction>(filter).Compile();

            using (var cx = GetDbNonProxyContext())
            {
                // After the compiled predicate, AsQueryable wraps an in-memory sequence, so the
                // extra date filter below also runs in memory.
                IQueryable<StockTransaction> query = cx.StockTransactions.AsNoTracking().Where(expression).OrderByDescending(x => x.CreatedTime).AsQueryable();


                if (CurrentManagerPrincipal != null)
                {
                    
                    if (!CurrentManagerPrincipal.Claims.Where(a => a.Type == "Stock" && a.Value == "ViewPastDaysStockTransactions").Any())
                    {
                        DateTime businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                        var setting = cx.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefault();
                        if (setting != null && !string.IsNullOrEmpty(setting.Value))
                        {
                            var ts = TimeSpan.Parse(setting.Value);
                            businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, ts.Hours, ts.Minutes, ts.Seconds);
                            if (businessDayStart > DateTime.Now)
                            {
                                businessDayStart = businessDayStart.AddDays(-1);
                            }
                        }
                        query = query.Where(a => a.CreatedTime >= businessDayStart);
                    }
                }


                // The count passed is the total row count of the stock transactions table, not the
                // filtered count.
                return query.ToResultSet(filter, cx.StockTransactions.Count());
            }

        }
        /// <summary>
        /// Yields the latest transaction per product. Rows are ordered by descending Id, and
        /// in-memory grouping keeps that order within each group, so First picks the highest Id.
        /// The count passed is again the whole table.
        /// </summary>
        public IEnumerable<StockTransaction> StockGet(IEnumerable<Filter> filter)
        {
            var expression = ExpressionBuilder.GetExpression<StockTransaction>(filter).Compile();
            using (var cx = GetDbNonProxyContext())
            {
                return cx.StockTransactions
                    .AsNoTracking()
                    .OrderByDescending(x => x.Id)
                    .Where(expression)
                    .GroupBy(x => x.ProductId)
                    .Select(group => group.First()).ToResultSet(filter, cx.StockTransactions.Count());
            }
        }
        /// <summary>
        /// Adds amount to the product's stock by recording an ADD transaction through
        /// StockTransaction.
        /// </summary>
        public StockTransaction StockAdd(int productId, decimal amount)
        {
            return StockTransaction(productId, amount, StockTransactionType.ADD);
        }
        /// <summary>
        /// Records a REMOVE transaction for amount.
        /// </summary>
        public StockTransaction StockRemove(int productId, decimal amount)
        {
            return StockTransaction(productId, amount, StockTransactionType.REMOVE);
        }
        /// <summary>
        /// Records a SET transaction that fixes the product's stock at amount.
        /// </summary>
        public StockTransaction StockSet(int productId, decimal amount)
        {
            return StockTransaction(productId, amount, StockTransactionType.SET);
        }
        #endregion ------ STOCK -------
    }

}
