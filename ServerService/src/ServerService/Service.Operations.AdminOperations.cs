/*
 * Handles orders: creating, invoicing, completing, and reading or setting their delivery state.
 * CalculateOrderPriceClientOperationAsync checks the requested lines and loads their products. It
 * builds an unsaved ProductOrder from lines made by CreateOrderLineClientOperation or from
 * fixed-time lines, then totals it. CreateUserOrderAsync saves that order, while
 * InvoiceUserOrderAsync passes it with payments to ProductOrderInvoice. InvoiceOrderAsync and
 * CompleteOrderAsync check an existing order's status in a short-lived context and then call
 * ProductOrderAccept or ProductOrderComplete. The delivery methods read line or order flags, or
 * mark every line delivered and raise an OrderDeliveredArgs event.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Logging;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using SharedLib;
using Microsoft.EntityFrameworkCore;
using System.Net.WebSockets;
using System.Transactions;

using IsolationLevel = System.Data.IsolationLevel;
using ProductOrder = Gizmo.DAL.Entities.ProductOrder;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Configuration;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Prices the order through the shared calculation, then stores it in a second context,
        /// because the context used for pricing is disposed before this method gets the order back.
        /// </summary>
        public async Task<CreateResult> CreateUserOrderAsync(int userId, OrderCalculatePaymentModelOptions calculateOrderOptions)
        {
            var calculatedOrder = await CalculateOrderPriceClientOperationAsync(userId, calculateOrderOptions);
            var createdOrder = calculatedOrder;
            using (var dbContext = GetDbNonProxyContext())
            {
                // Add tracks the whole graph as new, so the order lines built during calculation
                // are inserted with the order in one SaveChanges.
                dbContext.Orders.Add(createdOrder);
                dbContext.SaveChanges();
            }

            // Id holds the key the database assigned during SaveChanges.
            return new CreateResult()
            {
                Id = createdOrder.Id,
            };
        }

        /// <summary>
        /// A null userId prices the order for a guest; the calculation then rejects time and
        /// fixed-time lines. The result Id is the invoice's id, not the order's.
        /// </summary>
        public async Task<CreateResult> InvoiceUserOrderAsync(int? userId, InvoiceOrderCalculateModelOptions invoiceUserOrderOptions)
        {
            var calculatedOrder = await CalculateOrderPriceClientOperationAsync(userId, invoiceUserOrderOptions.Order);
            var createdOrder = calculatedOrder;
            // The payments are only mapped into entities here; ProductOrderInvoice receives them
            // together with the unsaved order.
            var payments = invoiceUserOrderOptions.Payments.Select(a => new Gizmo.DAL.Entities.Payment()
            {
                PaymentMethodId = a.PaymentMethodId,
                AmountReceived = a.AmountReceived,
                Amount = a.Amount,
            }).ToList();

            var createdInvoice = ProductOrderInvoice(createdOrder, payments, false);
            return new CreateResult()
            {
                Id = createdInvoice.Id,
            };
        }

        /// <summary>
        /// Status checks run in their own context, which is closed before ProductOrderAccept runs.
        /// </summary>
        public async Task<CreateResult> InvoiceOrderAsync(int orderId, InvoiceOrderModelOptions invoiceOrderOptions)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var order = await cx.Orders.Where(a => a.Id == orderId).FirstOrDefaultAsync();
                if (order == null)
                {
                    throw new EntityNotFoundException(orderId, typeof(OrderModel));
                }

                // A delivered order is refused as a dual state and a canceled one as
                // undeliverable; any other status goes on to acceptance.
                if (order.Status == OrderStatus.ORDER_DELIVERED)
                {
                    throw new OrderStatusException(OrderStatusExceptionErrorCode.OrderDualState);
                }

                if (order.Status == OrderStatus.ORDER_CANCELED)
                {
                    throw new OrderStatusException(OrderStatusExceptionErrorCode.OrderCanceledCannotDeliver);
                }
            }

            // The accept result supplies the invoice that every payment below is booked against,
            // and its id becomes the returned Id.
            var acceptResult = ProductOrderAccept(orderId);

            // If the options or their payment list is null, the order is accepted with no
            // payments. Otherwise each payment is recorded by a separate InvoicePayment call, in
            // list order.
            if (invoiceOrderOptions is not null && invoiceOrderOptions.Payments is not null)
            {
                foreach (var payment in invoiceOrderOptions.Payments)
                {
                    this.InvoicePayment(
                        acceptResult.InvoiceId,
                        payment.Amount,
                        payment.AmountReceived,
                        payment.PaymentMethodId);
                }
            }

            return new CreateResult()
            {
                Id = acceptResult.InvoiceId,
            };
        }

        /// <summary>
        /// Uses the same not-found, delivered and canceled checks as InvoiceOrderAsync before
        /// handing the order to ProductOrderComplete, and returns an empty UpdateResult.
        /// </summary>
        public async Task<UpdateResult> CompleteOrderAsync(int orderId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var order = await cx.Orders.Where(a => a.Id == orderId).FirstOrDefaultAsync();
                if (order == null)
                {
                    throw new EntityNotFoundException(orderId, typeof(OrderModel));
                }

                if (order.Status == OrderStatus.ORDER_DELIVERED)
                {
                    throw new OrderStatusException(OrderStatusExceptionErrorCode.OrderDualState);
                }

                if (order.Status == OrderStatus.ORDER_CANCELED)
                {
                    throw new OrderStatusException(OrderStatusExceptionErrorCode.OrderCanceledCannotDeliver);
                }
            }

            ProductOrderComplete(orderId);

            return new UpdateResult();
        }

        /// <summary>
        /// Returns a ProductOrder that is not saved, with its lines and totals filled in; callers
        /// decide whether to store or invoice it.
        /// </summary>
        private async Task<ProductOrder?> CalculateOrderPriceClientOperationAsync(int?userId, Gizmo.Web.Api.Models.Abstractions.IOrderCalculateOptionsModel calculateOrderOptions)
        {
            // Each line type must carry its matching detail object, so later reads of Product,
            // TimeProduct and FixedTime cannot meet a null. The checks run in that order, and the
            // first one that fails throws.
            if (calculateOrderOptions.OrderLines.Where(a => a.LineType == LineType.ProductLine && a.Product == null).Count() > 0)
            {
                throw new InvalidPropertyException("Product", "Field Product is required.");
            }

            if (calculateOrderOptions.OrderLines.Where(a => a.LineType == LineType.TimeLine && a.TimeProduct == null).Count() > 0)
            {
                throw new InvalidPropertyException("TimeProduct", "Field TimeProduct is required.");
            }

            if (calculateOrderOptions.OrderLines.Where(a => a.LineType == LineType.FixedTimeLine && a.FixedTime == null).Count() > 0)
            {
                throw new InvalidPropertyException("FixedTime", "Field FixedTime is required.");
            }

            // Only OrderCalculatePaymentModelOptions carries a preferred payment method; any other
            // options type leaves it null.
            var preferredPaymentMethodId = calculateOrderOptions is OrderCalculatePaymentModelOptions orderCalculatePaymentModelOptions ?
                orderCalculatePaymentModelOptions.PreferredPaymentMethodId : (int?)null;

            using (var cx = GetDbNonProxyContext())
            {
                var productOrder = new ProductOrder();

                // Ids from product lines and time lines are gathered so every needed product loads
                // in one query. A repeated id still matches once in Contains.
                var productIds = calculateOrderOptions.OrderLines.Where(a => a.LineType == LineType.ProductLine).Select(a => a.Product.ProductId).ToList();
                productIds.AddRange(calculateOrderOptions.OrderLines.Where(a => a.LineType == LineType.TimeLine).Select(a => a.TimeProduct.ProductId).ToList());
                var products = await cx.Products.Where(a => productIds.Contains(a.Id)).ToListAsync();

                foreach (var orderLine in calculateOrderOptions.OrderLines)
                {
                    // Product and time lines share one path. Fixed-time lines are handled below,
                    // and lines of any other type add nothing to the order.
                    if (orderLine.LineType == LineType.ProductLine || orderLine.LineType == LineType.TimeLine)
                    {
                        if (orderLine.LineType == LineType.TimeLine && !userId.HasValue)
                        {
                            throw new Exception("Cannot sell time product to a non reserved guest.");
                        }

                        var productId = orderLine.LineType == LineType.ProductLine ? orderLine.Product.ProductId : orderLine.TimeProduct.ProductId;
                        // Looks the product up in the preloaded list, so an id with no matching
                        // row ends in EntityNotFoundException.
                        var product = products.Where(a => a.Id == productId).FirstOrDefault();
                        if (product == null)
                        {
                            throw new EntityNotFoundException(productId, typeof(ProductModel));
                        }

                        if (product.IsDeleted)
                        {
                            throw new Exception($"Product {productId} is deleted.");
                        }

                        // Products flagged MARKED_PRODUCT need a non-empty Mark on the line.
                        if (product.OrderOptions.HasFlag(OrderOptionType.MARKED_PRODUCT) && string.IsNullOrEmpty(orderLine.Mark))
                        {
                            throw new Exception($"Cannot sell marked product without mark.");
                        }

                        // The cast to int truncates the quantity, so 2.7 is priced as 2. A custom
                        // price is passed only when the line's IsCustomPrice flag is set.
                        var addProductOrderLines = this.CreateOrderLineClientOperation(
                            productId: productId,
                            quantity: (int)orderLine.Quantity,
                            userId: userId,
                            preferredPaymentMethodId,
                            customPrice: orderLine.IsCustomPrice ? orderLine.CustomPrice : null,
                            cx: cx);

                        // A bundle produces several lines, and all of them are added.
                        foreach (var addProductOrderLine in addProductOrderLines)
                        {
                            productOrder.OrderLines.Add(addProductOrderLine);
                        }
                    }

                    if (orderLine.LineType == LineType.FixedTimeLine)
                    {
                        if (!userId.HasValue)
                        {
                            throw new Exception("Cannot sell fixed time to a non reserved guest.");
                        }

                        // A fixed-time line either buys an amount of time priced by
                        // GetMoneyForTime, or spends an amount of money that GetTimeForMoney turns
                        // into time.
                        var addedOrderLine = new ProductOLTimeFixed();

                        decimal productQuantity = 0;
                        decimal productTotal = 0;

                        // In time mode, Quantity is the time and the price is looked up for it. A
                        // null price throws, a negative one throws, and zero is allowed.
                        if (orderLine.FixedTime.QuantityType == FixedTimeQuantityType.Time)
                        {
                            productQuantity = (decimal)orderLine.Quantity;
                            var moneyForTime = GetMoneyForTime(userId.Value, (int)productQuantity);
                            if (!moneyForTime.HasValue)
                            {
                                throw new Exception("Infinite amount of money.");
                            }
                            if (moneyForTime < 0)
                            {
                                throw new Exception("Negative amount of money.");
                            }
                            productTotal = moneyForTime.Value;
                        }
                        else
                        {
                            // In money mode, Quantity is the amount to spend. The time it buys
                            // must be non-null and greater than zero.
                            productTotal = orderLine.Quantity;
                            var timeForMoney = GetTimeForMoney(userId.Value, productTotal);
                            if (!timeForMoney.HasValue)
                            {
                                throw new Exception("Infinite amount of time.");
                            }
                            if (timeForMoney <= 0)
                            {
                                throw new Exception("Negative amount of time.");
                            }
                            productQuantity = (decimal)timeForMoney.Value;
                        }

                        // With a total of 5 for 60 units, the unit price is 0.0833…, stored as
                        // 0.08. Total and Quantity stay unrounded. A zero time quantity in time
                        // mode makes this decimal division throw DivideByZeroException.
                        var unitPrice = productTotal / productQuantity;
                        addedOrderLine.Total = productTotal;
                        addedOrderLine.Quantity = productQuantity;
                        addedOrderLine.UnitPrice = Math.Round(unitPrice, 2);

                        // Tax is split out only for a positive total when TimeSaleVAT is
                        // configured; otherwise the tax fields keep their defaults. The total is
                        // treated as tax-inclusive: the pre-tax part is the total divided by (100
                        // + rate) / 100, and the tax is the remainder.
                        if (productTotal > 0)
                        {
                            var vat = this.Configuration?.Global?.Financial?.TimeSaleVAT;
                            if (vat.HasValue)
                            {
                                var preTaxTotal = productTotal / ((100 + vat.Value) / 100);
                                var taxTotal = productTotal - preTaxTotal;

                                addedOrderLine.PreTaxTotal = Math.Round(preTaxTotal, 2);
                                addedOrderLine.TaxTotal = Math.Round(taxTotal, 2);
                                addedOrderLine.TaxRate = vat.Value;
                            }
                        }

                        productOrder.OrderLines.Add(addedOrderLine);
                    }
                }

                // A guest order gets UserId 0 through GetValueOrDefault.
                productOrder.UserId = userId.GetValueOrDefault();
                productOrder.PreferedPaymentMethodId = preferredPaymentMethodId;

                // Lines belonging to a bundle (ProductOLExtended with BundleLine set) are left out
                // of the sums, so only the bundle's own line is charged. With billable lines of 10
                // (tax 2) and 5 (tax 0), Total is 15, Tax is 2 and SubTotal is 13.
                var nonBillableLines = productOrder.OrderLines.OfType<ProductOLExtended>().Where(a => a.BundleLine != null).ToList();
                var billableLines = productOrder.OrderLines.Where(a => !nonBillableLines.Contains(a)).ToList();
                productOrder.Total = billableLines.Sum(a => a.Total);
                productOrder.PointsTotal = billableLines.Sum(a => a.PointsTotal);
                productOrder.Tax = billableLines.Sum(a => a.TaxTotal);
                productOrder.SubTotal = billableLines.Sum(a => a.Total - a.TaxTotal);
                return productOrder;
            }
        }

        /// <summary>
        /// Returns the requested product's own line first, followed by the bundle's other lines
        /// when the product is a bundle.
        /// </summary>
        private List<ProductOL> CreateOrderLineClientOperation(int productId, int quantity, int? userId, int? preferredPaymentMethodId, decimal? customPrice, DefaultDbContext cx)
        {
            var product = cx.DemandFind<ProductBase>(productId);

            // Stays null for guests; for members, the user's group id is passed on to
            // OrderLineCreate with the line.
            int? userGroupId = null;

            if (userId != null)
            {
                var user = cx.DemandFind<UserMember>(userId.Value);
                userGroupId = user.UserGroupId;
            }

            // The pay type is chosen in order of precedence. Mixed mode, when required, beats
            // everything. Next, a preferred method of -4 gives Points, and any other preferred
            // method gives Money. Next, Points is used if the product requires points. Otherwise
            // it stays Money.
            var orderLinePayType = OrderLinePayType.Money;
            if (ProductMixedModeRequired(userId, productId, cx))
            {
                orderLinePayType = OrderLinePayType.Mixed;
            }
            else if (preferredPaymentMethodId.HasValue)
            {
                orderLinePayType = preferredPaymentMethodId == -4 ? OrderLinePayType.Points : OrderLinePayType.Money;
            }
            else if (ProductPointsRequired(userId, productId, cx))
            {
                orderLinePayType = OrderLinePayType.Points;
            }

            var isBundle = product is ProductBundle;

            var bundleLines = new List<ProductOL>();
            ProductOL targetLine = null;

            // For a bundle, OrderLineCreate returns a set of lines. The ProductOLProduct whose
            // ProductId equals the bundle's id becomes the target line, and the rest are collected
            // as bundle lines.
            if (isBundle)
            {
                var entireBundleLine = OrderLineCreate(productId, null, userId, userGroupId, (decimal)quantity, orderLinePayType, customPrice, cx);
                foreach (var entireBundleLineOrderLine in entireBundleLine)
                {
                    if (entireBundleLineOrderLine is ProductOLProduct productOLProduct && productOLProduct.ProductId == productId)
                    {
                        targetLine = entireBundleLineOrderLine;
                    }
                    else
                    {
                        bundleLines.Add(entireBundleLineOrderLine);
                    }
                }
            }
            else
            {
                // For a plain product, this overload returns a single line.
                targetLine = OrderLineCreate(productId: productId, userId: userId, userGroupId: userGroupId, quantity: quantity, payType: orderLinePayType, customPrice: customPrice, cx: cx);
            }

            var lines = new List<ProductOL>();
            lines.Add(targetLine);
            if (isBundle)
            {
                lines.AddRange(bundleLines);
            }

            return lines;
        }

        /// <summary>
        /// Reports only the order-level IsDelivered flag; an unknown id throws
        /// EntityNotFoundException.
        /// </summary>
        public async Task<GetResult<bool>> GetOrderDeliveredStatusAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Orders.Where(a => a.Id == id).FirstOrDefaultAsync();

                if (entity == null)
                {
                    throw new EntityNotFoundException(id, typeof(OrderModel));
                }

                return new GetResult<bool>()
                {
                    Value = entity.IsDelivered,
                };
            }
        }

        /// <summary>
        /// Marks a whole order and all its lines delivered. An order that was never accepted is
        /// refused. Calling it again on an already delivered order changes nothing, raises no
        /// event, and still succeeds.
        /// </summary>
        public async Task<UpdateResult> SetOrderDeliveredStatusAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Lines are loaded with the order because each one is updated and reported in the
                // event.
                var entity = await cx.Orders
                    .Include(a => a.OrderLines)
                    .Where(a => a.Id == id).FirstOrDefaultAsync();

                if (entity == null)
                {
                    throw new EntityNotFoundException(id, typeof(OrderModel));
                }

                if (entity.Status == OrderStatus.ORDER_NOT_PROCESSED)
                {
                    throw new OrderStatusException(OrderStatusExceptionErrorCode.OrderCannotDeliverNotAccepted);
                }

                var isChanged = !entity.IsDelivered;
                if (isChanged)
                {
                    // One timestamp is shared by the order and every line, so their delivery times
                    // match exactly.
                    var deliverTime = DateTime.Now;
                    foreach (var orderLine in entity.OrderLines)
                    {
                        // Each line's delivered quantity is set to its full quantity, whatever
                        // part of it was marked delivered before.
                        orderLine.DeliveredQuantity = orderLine.Quantity;
                        orderLine.IsDelivered = true;
                        orderLine.DeliveredTime = deliverTime;
                    }
                    entity.IsDelivered = true;
                    entity.DeliveredTime = deliverTime;
                    await cx.SaveChangesAsync();

                    // Built after SaveChangesAsync, so the event carries the stored values and the
                    // line ids.
                    var args = new OrderDeliveredArgs(entity.UserId, entity.Id)
                    {
                        IsDelivered = entity.IsDelivered,
                        DeliverTime = entity.DeliveredTime,
                        States = entity.OrderLines.Select(o => new OrderLineState
                        {
                            IsDelivered = o.IsDelivered,
                            DeliveredQuantity = o.DeliveredQuantity,
                            DeliverTime = o.DeliveredTime,
                            OrderLineId = o.Id,
                        }).ToList()
                    };
                    this.ScheduleManagerEvent(args);
                }

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Matches both the order id and the line id, so a line id that belongs to another order is
        /// reported as not found. The exception names the line id.
        /// </summary>
        public async Task<OrderLineDeliveredStatusModel> GetOrderLineDeliveredStatusAsync(int orderId, int orderLineId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.OrderLines
                    .Where(a => a.ProductOrderId == orderId && a.Id == orderLineId).FirstOrDefaultAsync();

                if (entity == null)
                {
                    throw new EntityNotFoundException(orderLineId, typeof(OrderLineModel));
                }

                return new OrderLineDeliveredStatusModel()
                {
                    Quantity = entity.Quantity,
                    DeliveredQuantity = entity.DeliveredQuantity,
                    IsDelivered = entity.IsDelivered,
                    DeliveredTime = entity.DeliveredTime,
                };
            }
        }
    }
}
