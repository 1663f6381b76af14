/*
 * Creates product orders from client entries and accepts orders that are still waiting.
 * ProductOrderCreate checks the input and builds the order and its lines. It then chooses a
 * starting status and saves the order in a serializable transaction. If that status is Accepted,
 * it also invoices the order, posts payments and marks delivery. ProductOrderAccept moves an
 * existing order to Accepted, invoices it and posts automatic payments. Both methods set
 * IsEventsCached before the work, call RaiseEventCache only after the commit, and schedule order,
 * invoice and payment events after the data is stored.
 */
using CommandLine;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;


namespace ServerService
{
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo.DAL.Entities;
    using Gizmo.Server.Exceptions;
    using System.ComponentModel.Composition.Hosting;
    using System.Security.Cryptography.X509Certificates;

    public partial class Service
    {

        /// <summary>
        /// Returns a fail reason instead of throwing for validation failures. It reports errors
        /// raised during the transaction as OrderResult.Exception, with a fail reason set only for
        /// some deposit, payment and point error codes.
        /// </summary>
        private ProductOrderResult ProductOrderCreate(int userId,
            ClientProductOrder productOrder, int? paymentMethodId, DefaultDbContext cx, OrderSource source = OrderSource.WebClient)
        {
            #region initializations

            // A null context or order is a caller error and throws, unlike the validation failures
            // below, which return a ProductOrderResult.
            ThrowIfContextIsNull(cx);
            if (productOrder == null)
            {
                throw new ArgumentNullException("productOrder");
            }

            var entries = productOrder.Entries;


            #endregion


            #region validate Product Ordering is enabled globally
            // Only web-client orders are blocked by the global switch. Because of the == false
            // comparison, a missing configuration object does not block ordering.
            if (source == OrderSource.WebClient && Configuration?.Client?.General?.IsOrderingEnabled == false)
            {
                return new ProductOrderResult() { FailReason = OrderFailReason.OrderingNotAllowed };
            }

            #endregion

            #region validate userId

            // SingleOrDefault yields null when no member has this id, and that null is reported as
            // an unknown user.
            var userGroupId = (from user in cx.UsersMember
                               where user.Id == userId
                               select user.UserGroupId).SingleOrDefault();
            if (userGroupId == null)
            {
                return new ProductOrderResult() { FailReason = OrderFailReason.OrderUserNotfound };
            }
            #endregion

            #region validate product order entries
            // An order with no entries is rejected before any payment method or session lookup.
            if (entries == null || entries.Count() <= 0)
            {
                return new ProductOrderResult() { FailReason = OrderFailReason.OrderEnteriesNull };
            }

            #endregion

            #region inquire preferedPaymentMethodData
            // The query runs only when a payment method was requested. It projects just the fields
            // needed to check that the method exists and is enabled.
            var preferedPaymentMethodData = paymentMethodId == null ? null : (from method in cx.PaymentMethods
                                                                              where method.Id == paymentMethodId
                                                                              select new
                                                                              {
                                                                                  method.IsEnabled,
                                                                                  method.Options,
                                                                                  method.Id
                                                                              }).SingleOrDefault();
            // A requested method that is missing or disabled fails the order. With no method
            // requested, the order goes ahead without one.
            if (paymentMethodId != null && (preferedPaymentMethodData == null || !preferedPaymentMethodData.IsEnabled))
            {
                return new ProductOrderResult() { FailReason = OrderFailReason.PreferedPaymentMethodNotFound };
            }
            #endregion

            #region inqquire user activeSessions

            // Finds the host of the user's current in-session session. With no such session the
            // default value is stored, and more than one matching session makes SingleOrDefault
            // throw.
            var hostId = (from session in cx.Sessions
                          where
                          session.UserId == userId &&
                          session.State.HasFlag(SessionState.InSession)
                          select session.HostId).SingleOrDefault();

            #endregion


            #region initializations

            ProductOrder productOrderEntity = new ProductOrder
            {
                HostId = hostId,
                UserId = userId,
                PreferedPaymentMethodId = paymentMethodId,
                Source = source,
                UserNote = productOrder.UserNote,
            };

            // Each client entry can expand into several order lines, so the lines of all entries
            // are flattened into one list.
            var lines = entries.SelectMany(item => OrderLinesFromOrderEntity(item, cx)).ToList();
            // Extended lines that point to a BundleLine are bundle children. They are stored with
            // the order but left out of the totals.
            var nonBillableLines = lines.OfType<ProductOLExtended>().Where(line => line.BundleLine != null).ToList();

            // Any line that is not a bundle child counts as billable, including lines that are not
            // ProductOLExtended at all.
            var billableLines = lines.Where(line => (line as ProductOLExtended)?.BundleLine == null).ToList();

            // Each billable line is added together with its own bundle children. A child whose
            // BundleLine is not one of the billable lines is never added.
            billableLines.ForEach(item =>
            {
                productOrderEntity.OrderLines.Add(item);

                productOrderEntity.OrderLines.UnionWith(nonBillableLines.Where(a => a.BundleLine == item));
            });

            // DefaultIfEmpty makes each sum 0 when there are no billable lines. For example,
            // billable totals of 5 and 3 give Total 8, and a bundle child's total adds nothing.
            productOrderEntity.Total = billableLines.Select(line => line.Total).DefaultIfEmpty().Sum();
            productOrderEntity.SubTotal = billableLines.Select(line => line.PreTaxTotal).DefaultIfEmpty().Sum();
            productOrderEntity.Tax = billableLines.Select(line => line.TaxTotal).DefaultIfEmpty().Sum();


            productOrderEntity.PointsTotal = billableLines.Select(line => line.PointsTotal).DefaultIfEmpty().Sum();


            var orderTotal = productOrderEntity.Total;
            var orderPointsTotal = productOrderEntity.PointsTotal;

            // A payment method id of -3 is treated as prepaid.
            var prepaid = paymentMethodId == -3;

            bool hasProducts = lines.OfType<ProductOLProduct>().Any();

            // Only orders without ProductOLProduct lines can be delivered at once. For example, a
            // zero-total order of extended lines is delivered, while any order with a product line
            // starts as Initial.
            bool isDelivered = !hasProducts && (prepaid || orderTotal == 0);

            // isAccepted is never set to true here, so an order starts as Accepted only when it
            // can be delivered at once.
            bool isAccepted = false;

            OrderResult result = OrderResult.Failure;
            OrderFailReason failReason = OrderFailReason.None;
            #endregion

            try
            {
                // Events produced during the transaction are held back and raised only after the
                // commit. An exception skips RaiseEventCache, so held-back events are not raised.
                cx.IsEventsCached = true;
                // If anything throws before Commit, disposing the transaction rolls back the
                // order, the invoice and the payments together.
                using (var dbTransaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    productOrderEntity.Status = (isAccepted || isDelivered) ? OrderStatus.Accepted : OrderStatus.Initial;

                    cx.Orders.Add(productOrderEntity);
                    // The order is saved first so that it has an Id the invoice can refer to.
                    cx.SaveChanges();

                    if (productOrderEntity.Status == OrderStatus.Accepted)
                    {
                        #region load related data


                        // The invoice is created without payments, and the point and prepaid
                        // payments are posted on it separately.
                        var invoice = InvoiceCreateFromExistingOrderWithoutPayments(productOrderEntity, cx);

                        if (orderPointsTotal > 0)
                        {
                            // The whole points total is posted as a payment under method id -4.
                            InvoicePaymentTransaction(invoice.Id, orderPointsTotal, orderPointsTotal, -4, cx, true);
                        }

                        #region payment transactions

                        if (orderTotal > 0 && prepaid)
                        {
                            InvoicePaymentTransaction(invoice.Id, orderTotal, orderTotal, -3, cx);
                        }

                        if (isDelivered)
                        {
                            // One timestamp is used for the order and for every delivered product
                            // line.
                            var currentTime = InternalDate.Now;

                            productOrderEntity.IsDelivered = true;
                            productOrderEntity.DeliveredTime = currentTime;


                            // The two delivery fields are flagged as modified so that the
                            // SaveChanges below writes them.
                            cx.Entry(productOrderEntity).Property(e => e.IsDelivered).IsModified = true;
                            cx.Entry(productOrderEntity).Property(e => e.DeliveredTime).IsModified = true;

                            // The lines are copied with ToList before they are changed. Product
                            // lines get a delivered quantity and time, while extended lines get
                            // only the flag and the quantity.
                            productOrderEntity.OrderLines.ToList()
                                .ForEach(line =>
                                {
                                    ProductOLProduct productLine = line as ProductOLProduct;
                                    if (productLine != null)
                                    {
                                        productLine.DeliveredQuantity = productLine.Quantity;
                                        productLine.DeliveredTime = currentTime;

                                        productLine.IsDelivered = true;
                                    }
                                    else
                                    {
                                        ProductOLExtended extendedLine = line as ProductOLExtended;

                                        if (extendedLine != null)
                                        {
                                            extendedLine.IsDelivered = true;
                                            extendedLine.DeliveredQuantity = extendedLine.Quantity;
                                        }
                                    }
                                });

                            // Delivered is final only when nothing is outstanding. For example, a
                            // prepaid total of 10 paid with 10 leaves 0 outstanding and becomes
                            // Delivered. Otherwise the order stays Accepted.
                            if (invoice.Outstanding <= 0)
                            {
                                productOrderEntity.Status = OrderStatus.Delivered;
                                cx.Entry(productOrderEntity).Property(e => e.Status).IsModified = true;
                            }
                        }
                        cx.SaveChanges();
                        #endregion
                        #endregion
                    }

                    dbTransaction.Commit();

                    // Maps the final status to the result: Delivered gives Success, Accepted gives
                    // Pending, Initial gives OnHold, and any other status gives Failure.
                    switch (productOrderEntity.Status)
                    {
                        case OrderStatus.Delivered:
                            result = OrderResult.Success;
                            break;
                        case OrderStatus.Accepted:
                            result = OrderResult.Pending;
                            break;
                        case OrderStatus.Initial:
                            result = OrderResult.OnHold;
                            break;
                        default:
                            result = OrderResult.Failure;
                            break;
                    }
                }
                cx.RaiseEventCache();


            }
            catch (Exception ex)
            {
                // Every caught exception gives OrderResult.Exception. The listed error codes each
                // set InsufficentDepositBalance, other codes of those exception types keep None,
                // and only unrelated exception types are traced.
                result = OrderResult.Exception;
                if (ex is DepositException)
                {
                    if ((ex as DepositException).ErrorCode == DepositExceptionErrorCode.InsufficentFund)
                    {
                        failReason = OrderFailReason.InsufficentDepositBalance;
                    }
                }
                else if (ex is PaymentException)
                {
                    if ((ex as PaymentException).ErrorCode == PaymentExceptionErrorCode.InvalidPostPaidCashier)
                    {
                        failReason = OrderFailReason.InsufficentDepositBalance;
                    }
                }
                else if (ex is PointTransactionException)
                {
                    if ((ex as PointTransactionException).ErrorCode == PointTransactionExceptionErrorCode.InsufficentPointsBalance)
                    {
                        failReason = OrderFailReason.InsufficentDepositBalance;
                    }
                }
                else
                {
                    TraceException(ex);
                }
            }

            // Events are scheduled only when the transaction completed, using the status the order
            // ended with.
            if (result != OrderResult.Exception)
            {
                var status = productOrderEntity.Status;
                var evtArg = new OrderStatusChangeEventArgs(userId, productOrderEntity.Id, status);
                ScheduleManagerEvent(evtArg);

                // Invoice and payment events follow only when the order has an invoice attached.
                // One payment event is scheduled for each invoice payment and carries the
                // invoice's outstanding amount.
                var invoice = productOrderEntity.Invoices.FirstOrDefault();
                if (invoice != null)
                {
                    var invoiceEvtArg = new OrderInvoicedEventArgs(productOrderEntity.Id, userId, invoice.Id);
                    ScheduleManagerEvent(invoiceEvtArg);

                    var paymentEvtArgs = invoice.InvoicePayments.Select(ip =>
                            new OrderInvoicePaymentEventArgs(productOrderEntity.Id, userId, invoice.Id, ip.Payment.PaymentMethodId, ip.Amount, invoice.Outstanding)
                        );

                    // ToList forces the lazy Select so that every payment event is scheduled.
                    paymentEvtArgs.ToList().ForEach(arg => ScheduleManagerEvent(arg));

                }

            }

            return new ProductOrderResult() { FailReason = failReason, Result = result };
        }

        /// <summary>
        /// Moves an order to Accepted and invoices it. It throws for an unknown order or a status
        /// that cannot be accepted, and it returns the new invoice id.
        /// </summary>
        public ProductOrderAcceptResult ProductOrderAccept(int entityId)
        {
            #region initializations


            // These values are declared outside the using blocks because the events after the
            // context is disposed still need them.
            int? userId = default(int?);
            int? invoiceId = default(int?);
            OrderStatus? preAcceptStatus = OrderStatus.Initial;
            Invoice invoice = null;

            #endregion

            using (var cx = GetDbNonProxyContext())
            {
                using (var dbTransaction = cx.Database.BeginTransaction())
                {
                    try
                    {
                        cx.IsEventsCached = true;

                        #region entity validation and update

                        // Only the status and user id are read, which is enough to decide whether
                        // the order can be accepted.
                        var order = (from ord in cx.Orders
                                     where ord.Id == entityId
                                     select new
                                     {
                                         Status = ord.Status,
                                         UserId = ord.UserId,
                                     }).SingleOrDefault();

                        if (order == null)
                        {
                            ThrowEntityNotfound<ProductOrder>(entityId);
                        }

                        // Delivered, Accepted and Injected orders are refused with an
                        // OrderStatusException. Any other status goes on to acceptance.
                        if (order.Status == OrderStatus.Delivered)
                        {
                            throw new OrderStatusException(OrderStatusExceptionErrorCode.AlreadyDelivered);
                        }

                        if (order.Status == OrderStatus.Accepted)
                        {
                            throw new OrderStatusException(OrderStatusExceptionErrorCode.AlreadyAccepted);
                        }
                        if (order.Status == OrderStatus.Injected)
                        {
                            throw new OrderStatusException(OrderStatusExceptionErrorCode.Injected);
                        }

                        // A stub with only Id and Status is attached, so the update writes just
                        // the Status column without loading the order.
                        ProductOrder productOrderEntity = new ProductOrder() { Id = entityId, Status = OrderStatus.Accepted };

                        cx.Orders.Attach(productOrderEntity);
                        cx.Entry(productOrderEntity).Property(x => x.Status).IsModified = true;


                        cx.SaveChanges();

                        #endregion

                        #region reload order entity with related data
                        // Reload fills the stub with the stored values, and the lines are loaded
                        // so that the invoice can be built from them.
                        cx.Entry(productOrderEntity).Reload();
                        cx.Entry(productOrderEntity).Collection(order => order.OrderLines).Load();


                        // Only time lines are marked delivered when the order is accepted, and
                        // they take the full ordered quantity.
                        foreach (var line in productOrderEntity.OrderLines)
                        {
                            var timeLine = line as ProductOLTime;
                            if (timeLine != null)
                            {
                                line.DeliveredQuantity = line.Quantity;
                                line.DeliveredTime = DateTime.Now;

                                line.IsDelivered = true;
                            }
                        }

                        #endregion


                        invoice = InvoiceCreateFromExistingOrderWithoutPayments(productOrderEntity, cx);

                        // An invoice with no money and no points due is marked paid and its points
                        // are awarded directly. Otherwise the outstanding points are posted under
                        // method id -4, and any outstanding money is posted under -3 when that was
                        // the preferred method.
                        if (invoice.Total == 0 && invoice.PointsTotal == 0)
                        {
                            invoice.Status = InvoiceStatus.Paid;
                            InvoiceAwardPoints(invoice.Id, cx);
                        }
                        else
                        {
                            if (invoice.OutstandngPoints > 0)
                            {
                                InvoicePaymentTransaction(invoice.Id, invoice.OutstandngPoints, invoice.OutstandngPoints, -4, cx, true, false);
                            }
                            if (productOrderEntity.PreferedPaymentMethodId == -3 && invoice.Outstanding > 0)
                            {
                                InvoicePaymentTransaction(invoice.Id, invoice.Outstanding, invoice.Outstanding, -3, cx, true, false);
                            }


                        }


                        // The payment transactions run inside this transaction, so a failed
                        // payment rolls back the status change and the invoice.
                        dbTransaction.Commit();

                        // The status read before the update is kept so that the status-change
                        // event can report the transition.
                        preAcceptStatus = order.Status;

                        #region raise event

                        userId = order.UserId;
                        invoiceId = invoice.Id;


                        cx.RaiseEventCache();


                        #endregion

                    }
                    catch
                    {
                        throw;
                    }

                }
            }


            #region raise server event to the client

            // These events are scheduled after the context is disposed, from the values and the
            // invoice object captured inside it.
            var evtArg = new OrderStatusChangeEventArgs(userId.GetValueOrDefault(), entityId, OrderStatus.Accepted, preAcceptStatus);
            ScheduleManagerEvent(evtArg);


            var invoiceEvtArg = new OrderInvoicedEventArgs(entityId, userId.GetValueOrDefault(), invoiceId.GetValueOrDefault());
            ScheduleManagerEvent(invoiceEvtArg);

            // One payment event is scheduled for each payment posted above. It carries the
            // invoice's outstanding amount.
            var paymentEvtArgs = invoice.InvoicePayments.Select(ip =>
                    new OrderInvoicePaymentEventArgs(entityId, userId.GetValueOrDefault(), invoice.Id, ip.Payment.PaymentMethodId, ip.Amount, invoice.Outstanding)
                );

            paymentEvtArgs.ToList().ForEach(arg => ScheduleManagerEvent(arg));


            #endregion


            // The result holds the order id that was passed in and the id of the invoice created
            // for it.
            ProductOrderAcceptResult result = new ProductOrderAcceptResult() { InvoiceId = invoiceId.GetValueOrDefault(), ProductOrderId = entityId };

            return result;



        }







    }




}
