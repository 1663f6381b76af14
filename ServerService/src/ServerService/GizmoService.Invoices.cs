/*
 * Turns a new product order into an invoice inside one database context. InvoiceCreateFromNewOrder
 * checks the customer's credit, fills in the host, loyalty point awards, shift and delivery data,
 * and opens a serializable transaction if the caller has not supplied one.
 * InvoiceCreateFromNewOrderWithPayments saves the order and builds the invoice through
 * InvoiceCreateFromExistingOrderWithoutPayments. It then either closes a zero-total invoice or
 * runs fiscal receipt checks and records each payment. The order must be saved before the invoice
 * is built, because invoice lines are matched to order lines by their generated ids.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.PointOfService.Enums;
using Gizmo.Server.Exceptions;
using Gizmo.PointOfService.Models;
using Gizmo.Web.Api.Models;
using ProductTime = Gizmo.DAL.Entities.ProductTime;
using Register = Gizmo.DAL.Entities.Register;
using System.ComponentModel.Composition;
using SharedLib;
using System.Data;
using MySqlConnector;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Entry point for a new order. It mutates the order and its lines (user, host, points,
        /// shift, delivery) before anything is saved. When trx is null it runs the rest in its own
        /// serializable transaction. When trx is given, the caller owns the commit.
        /// </summary>
        private Invoice InvoiceCreateFromNewOrder(
            ProductOrder order, 
            IEnumerable<Payment> payments, 
            Gizmo.DAL.Contexts.DefaultDbContext cx,
            IDbContextTransaction trx = null, 
            bool ensureShift = true, 
            bool receiptOverride = false,
            bool ignoreCredit = false)
        {
            ThrowIfEntityNull(order);
            ThrowIfContextIsNull(cx);

            payments ??= new List<Payment>();
            var uid = order.UserId;
            // An order with no user is treated as a guest sale and is reassigned to the joint
            // guest account, so every line carries a real user id.
            var isGuest = uid == 0;
            
            if (uid == 0)
            {
                uid = this.GetJointGuestId();
                order.UserId = uid;
                foreach (var orderLine in order.OrderLines)
                {
                    orderLine.UserId = uid;
                }
            }
            
            {
                // Single throws unless exactly one member matches uid, so the joint guest id must
                // also exist in UsersMember.
                var user = cx.UsersMember.AsNoTracking().Where(x => x.Id == uid).Select(x => new
                {
                    x.UserGroup.PointsMoneyRatio,
                    x.UserGroup.Points,
                    x.UserGroup.PointsAwardOptions,
                    x.UserGroup.CreditLimit,
                    x.UserGroup.CreditLimitOptions
                }).Single();

                // The credit check applies only to non-guest users whose group lacks Unlimited,
                // and only when the payments passed in do not cover the order total.
                if (!ignoreCredit)
                {
                    if (isGuest == false
                        && user.CreditLimitOptions.HasFlag(CreditLimitOptionType.Unlimited) == false)
                    {
                        var amount = payments.Sum(a => a.Amount);
                        if (amount < order.Total)
                        {
                            bool isOpenBalanceAllow =
                                user.CreditLimitOptions.HasFlag(CreditLimitOptionType.OpenBalance);
                            
                            // When payments fall short and the group does not allow an open
                            // balance, the sale is refused before any balance is read.
                            if (!user.CreditLimitOptions.HasFlag(CreditLimitOptionType.Unlimited) && !isOpenBalanceAllow)
                            {
                                throw new InvoiceException(InvoiceExceptionErrorCode.CustomerDoesNotHaveSufficientDeposit);
                            }
                            // Starts from the user's outstanding sales credit and compares it with
                            // the group credit limit below.
                            var currentBalance = this.GetUserSalesCredit(uid, cx);

                            bool isPrepaidTimeAllowed =
                                user.CreditLimitOptions.HasFlag(CreditLimitOptionType.PrePaidTime);

                            // With prepaid time allowed, a negative difference between the latest
                            // deposit balance and the user's time credit is subtracted, which
                            // raises currentBalance. For example, balance 5 and 8 minutes gives
                            // -3, so currentBalance grows by 3.
                            if (isPrepaidTimeAllowed)
                            {
                                var currentMinutes = this.GetUserTimeCredit(uid, cx);
                                if (currentMinutes > 0)
                                {
                                    var todayBalance = cx.DepositTransactions.AsNoTracking().Where(x => x.UserId == uid)
                                        .OrderByDescending(transaction => transaction.Id)
                                        .Select(transaction => transaction.Balance).FirstOrDefault();
                                    var todayMinute = todayBalance - currentMinutes;
                                    if (todayMinute < 0)
                                    {
                                        currentBalance -= todayMinute;
                                    }
                                }
                            }
                            // Projected balance is the existing balance plus the unpaid part of
                            // this order. For example, balance 10, total 20 and paid 5 give 25,
                            // which is refused when the limit is 20.
                            if (currentBalance + order.Total - amount > user.CreditLimit)
                            {
                                throw new InvoiceException(
                                    InvoiceExceptionErrorCode.CustomerDoesNotHaveSufficientCredit);
                            }
                        }
                    }
                }

                if (!isGuest)
                {
                    // A host is only looked up when the order has none. A reservation on a guest
                    // record that has not joined wins over the host of an open session.
                    // SingleOrDefault throws if more than one open session matches.
                    if (order.HostId == null)
                    {
                       var reservedHostId = cx.UsersGuest
                            .Where(guest => !guest.IsJoined)
                            .Where(GUEST => GUEST.Id == uid)
                            .Select(GUEST => GUEST.ReservedHostId)
                            .SingleOrDefault();

                        if (reservedHostId != null)
                        {
                            order.HostId = reservedHostId;
                        }
                        else
                        {
                            order.HostId = cx.Sessions
                                .Where(x => x.UserId == uid)
                                .Where(x => x.State.HasFlag(SessionState.Open))
                                .Select(x => (int?)x.HostId)
                                .SingleOrDefault();
                        }
                    }
                }

                // Group settings drive time-based point awards. Points per minute apply when
                // options are TemplateDriven, and points per money unit apply when options are
                // Money.
                var pointsAwardOptions = (TimePointAwardOptionType?)user?.PointsAwardOptions ?? TimePointAwardOptionType.None;
                var pointsMoneyRatio = user?.PointsMoneyRatio ?? 0M;
                var minute = 60;
                var points = user?.Points;
                // Lines paid with loyalty points earn nothing, and lines that belong to a bundle
                // are skipped, so only the bundle's own line earns points.
                foreach (var ol in order.OrderLines.Where(ol => ol.PayType != OrderLinePayType.LoyaltyPoints))
                {
                    if (ol is not ProductOLExtended { BundleLine: not null })
                    {
                        switch (ol)
                        {
                            case ProductOLProduct productOrderLine:
                            {
                                var p = cx.Products
                                    .Where(x => x.Id == productOrderLine.ProductId)
                                    .Select(x => x.Points)
                                    .Single();
                                productOrderLine.Points = p;
                                // Award is the product's points times quantity, with quantity
                                // truncated to an integer. A product with no points awards 0.
                                productOrderLine.PointsAward = p.GetValueOrDefault() * (int) productOrderLine.Quantity;
                                break;
                            }
                            // Time lines read their points from the product row matching
                            // ProductTimeId.
                            case ProductOLTime productOrderLineTime:
                            {
                                var p = cx.Products
                                    .Where(x => x.Id == productOrderLineTime.ProductTimeId)
                                    .Select(x => x.Points)
                                    .Single();
                                productOrderLineTime.Points = p;
                                productOrderLineTime.PointsAward = p.GetValueOrDefault() * (int) productOrderLineTime.Quantity;

                                break;
                            }
                            case ProductOLSession:
                            case ProductOLTimeFixed:
                            {
                                // Session and fixed time lines use the user group's points, not a
                                // product's.
                                ol.Points = points;
                                switch (pointsAwardOptions)
                                {
                                    case TimePointAwardOptionType.TemplateDriven:
                                        if (ol.Quantity > 0)
                                        {
                                            // Quantity is treated as minutes. For example, 90
                                            // minutes at 10 points gives 90 × 10 / 60 = 15 points,
                                            // truncated.
                                            ol.PointsAward = (int) (ol.Quantity * points.GetValueOrDefault()/ (decimal) minute);
                                        }

                                        break;
                                    case TimePointAwardOptionType.Money:
                                    {
                                        if (ol.Total > 0 && pointsMoneyRatio > 0)
                                        {
                                            // Whole money units are counted first. For example,
                                            // total 7.5 with ratio 2 gives (int)3.75 = 3, times 10
                                            // points gives 30.
                                            ol.PointsAward =
                                                (int) (ol.Total / pointsMoneyRatio)
                                                * points.GetValueOrDefault();
                                        }

                                        break;
                                    }
                                }

                                break;
                            }
                        }
                    }
                }
            
                // The order and all its lines get the same shift and register, so later shift
                // totals include them.
                if (ensureShift)
                {
                    var shiftData = this.EnsureRegisterAndShift(cx);
                    order.ShiftId = shiftData.shiftId;
                    order.RegisterId = shiftData.registerId;
                    
                    //ALSO set order lines shiftr
                    order
                        .OrderLines
                        .ToList()
                        .ForEach(orderLine =>
                        {
                            orderLine.ShiftId = shiftData.shiftId;
                            orderLine.RegisterId = shiftData.registerId;
                        });
                }
            
                // The order and every line share one delivery timestamp and are marked delivered
                // as soon as they are invoiced.
                var currentDate = DateTime.Now;
                order.IsDelivered = true;
                order.DeliveredTime = currentDate;
                foreach (var ol in order.OrderLines)
                {
                    ol.IsDelivered = true;
                    ol.DeliveredTime = currentDate;
                }

                if (trx is null)
                {
                    // Context events are held back while the transaction runs. They are raised
                    // only after the commit, so listeners never see uncommitted data.
                    cx.IsEventsCached = true;
                    Invoice invoice;
                    using (trx = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                    {
                        invoice = this.InvoiceCreateFromNewOrderWithPayments(order, 
                            payments, 
                            cx, 
                            ensureShift, 
                            receiptOverride);
                        trx.Commit();
                    }
                    cx.IsEventsCached = false;
                    cx.RaiseEventCache();;
                    return invoice;
                }
                else
                {
                    var invoice = this.InvoiceCreateFromNewOrderWithPayments(order, 
                        payments, 
                        cx, 
                        ensureShift, 
                        receiptOverride);
                    return invoice;
                }
            }
        }

        /// <summary>
        /// Saves the order, builds its invoice, then either closes a zero-total invoice or
        /// validates and records the payments. Runs inside whatever transaction the context
        /// currently has.
        /// </summary>
        private Invoice InvoiceCreateFromNewOrderWithPayments(
            ProductOrder order, 
            IEnumerable<Payment> payments, 
            Gizmo.DAL.Contexts.DefaultDbContext cx,
            bool ensureShift = true, 
            bool receiptOverride = false)
        {
            ThrowIfEntityNull(order);
            ThrowIfContextIsNull(cx);
            payments ??= new List<Payment>();

            // Line cost is unit cost times quantity. For example, a unit cost of 1.5 and quantity
            // 4 give a cost of 6.
            foreach (ProductOL orderLine in order.OrderLines)
            {
                orderLine.Cost = orderLine.UnitCost * orderLine.Quantity;
            }
            order.Status = OrderStatus.Invoiced;
            // The order is saved first so its lines get ids, which
            // InvoiceCreateFromExistingOrderWithoutPayments uses to link bundle invoice lines.
            cx.Orders.Add(order);
            cx.SaveChanges();
            var invoice = this.InvoiceCreateFromExistingOrderWithoutPayments(order, cx, ensureShift, receiptOverride);

            // An invoice counts as zero only when both the money total and the points total are 0.
            var zeroTotal = (invoice.Total == 0 && invoice.PointsTotal == 0);
            if (zeroTotal)
            {
                if (payments.Any())
                {
                    throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.InvoiceHasZeroTotalAmountSoPaymentsAreNotAccpeted);
                }
                
                invoice.Status = InvoiceStatus.Closed;
                //process invoice award points since it is zero total, normally it is done by payments, however, since this is zero total, points award is here
                this.InvoiceAwardPoints(invoice.Id, cx, ensureShift);
            }
            else
            {
                if (IsPrintingFiscalReceipts)
                {
                    // Fiscal checks look only at payments other than charge-to-account. If every
                    // payment is charge-to-account, only the dual tax check applies.
                    var cashPayments = payments.Where(payment => payment.PaymentMethodId != -4 /*charge to account*/).ToList();
                    if (cashPayments.Count > 0)
                    {
                        decimal cashPaymentsSum = cashPayments.Sum(payment => payment.Amount);

                        // Non-account payments must cover the whole order total. For example,
                        // total 20 with 15 paid in cash is refused.
                        if (order.Total > cashPaymentsSum)
                        {
                            throw new FiscalPrinterException(nameof(FiscalPrinterErrorCodes.LESS_PAYMENTS), FiscalPrinterExceptionErrorCode.FiscalPrinterError, FiscalPrinterErrorCodes.LESS_PAYMENTS);
                        }

                        // Method -3 is accepted only as the sole non-account payment. Mixing it
                        // with another method raises RegistrationOnPartiallyPaidWithCoupon.
                        if (cashPayments.Where(payment => payment.PaymentMethodId == -3).Any() && cashPayments.Count > 1)
                        {
                            throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.RegistrationOnPartiallyPaidWithCoupon);
                        }
                    }

                    if (IsDualTaxSystem)
                    {
                        // Invoice lines are split into Sale and OpenBalance receipt entries. Each
                        // total is rounded to 2 decimals before summing, so the checks below
                        // compare amounts as printed.
                        List<POSReceiptItemEntry> nonTaxableItems =
                            this.SplitInvoiceLines(invoice, ItemEntryType.Sale);
                        List<POSReceiptItemEntry> taxableItems =
                            this.SplitInvoiceLines(invoice, ItemEntryType.OpenBalance);

                        decimal totalNotTaxablePrice =
                            nonTaxableItems.Select(a => Math.Round(a.Total, 2)).Sum(a => a);
                        decimal totalTaxablePrice = taxableItems.Select(a => Math.Round(a.Total, 2)).Sum(a => a);

                        // A single receipt cannot carry positive amounts in both groups, so mixed
                        // invoices are refused with WrongItem.
                        if (totalNotTaxablePrice > 0M && totalTaxablePrice > 0M)
                        {
                            throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.WrongItem);
                        }

                        // When the Sale group has a positive amount, payment method -3 is refused
                        // with DryTaxPayment.
                        if (totalNotTaxablePrice > 0M)
                        {
                            if (cashPayments.Where(payment => payment.PaymentMethodId == -3).Any())
                            {
                                throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.DryTaxPayment);
                            }
                        }
                    }
                }
		
                //create payments
                foreach (var payment in payments)
                {
                    // Each payment is recorded separately against the saved invoice id, keeping
                    // its own amount, amount received and method.
                    this.InvoicePaymentTransaction(
                        invoice.Id, 
                        payment.Amount, 
                        payment.AmountReceived,
                        payment.PaymentMethodId, 
                        cx, 
                        ensureShift, 
                        receiptOverride);
                }
            }
            // Saves anything the payment or point-award steps left pending before the invoice is
            // returned.
            cx.SaveChanges();
            return invoice;
        }

        /// <summary>
        /// Builds an invoice that mirrors an already saved order, with money and points fully
        /// outstanding, and saves it with its lines. Payments are left to the caller.
        /// </summary>
        private Invoice InvoiceCreateFromExistingOrderWithoutPayments(
            ProductOrder order, 
            Gizmo.DAL.Contexts.DefaultDbContext cx, 
            bool ensureShift = true, 
            bool receiptOverride = false)
        {
            ThrowIfContextIsNull(cx);
            ThrowIfEntityNull(order);
            
            // Outstanding starts equal to Total and OutstandngPoints equal to PointsTotal, so the
            // invoice begins fully unpaid.
            var invoice = new Invoice()
            {
                UserId = order.UserId,
                SubTotal = order.SubTotal,
                TaxTotal = order.Tax,
                Total = order.Total,
                PointsTotal = order.PointsTotal,
                ProductOrder = order,
                Outstanding = order.Total,
                OutstandngPoints = order.PointsTotal
            };
            if (ensureShift)
            {
                var shiftData = this.EnsureRegisterAndShift(cx);
                invoice.ShiftId = shiftData.shiftId;
                invoice.RegisterId = shiftData.registerId;
            }

            // Invoice lines are built from the order lines and added to the invoice before it is
            // saved, so all of them are inserted together.
            var invoiceLines = this.InvoiceLineCreate(invoice, order.OrderLines, cx, ensureShift);
            invoice.InvoiceLines.UnionWith(invoiceLines);
            
            cx.Invoices.Add(invoice);
            cx.SaveChanges();

            {
                // Rebuilds bundle links on the invoice side. Each invoice line is keyed by the
                // order line it came from, and ToDictionary throws if two invoice lines reference
                // the same order line.
                var extendedOrderLines = order.OrderLines
                    .OfType<ProductOLExtended>()
                    .Where(ol => ol.BundleLineId != null);
                var dictionary = invoice.InvoiceLines
                    .OfType<IOrderLineReference>()
                    .ToDictionary(il => il.OrderLineId, il => il);
                foreach (var ol in extendedOrderLines)
                {
                    // The indexer throws KeyNotFoundException if a bundled order line, or its
                    // bundle line, produced no referencing invoice line.
                    IOrderLineReference invoiceOrderLineReference= dictionary[ol.Id];
                    if (invoiceOrderLineReference is InvoiceLineExtended invoiceLineExtended)
                    {
                        // If the bundle's invoice line is not an InvoiceLineProduct, the as cast
                        // leaves BundleLine null.
                        invoiceLineExtended.BundleLine = dictionary[ol.BundleLineId.Value] as InvoiceLineProduct;
                    }
                }
            }
            {
                // A second save is needed to persist the bundle links set after the invoice lines
                // were inserted.
                cx.SaveChanges();
            }
            return invoice;
        }
    }
}
