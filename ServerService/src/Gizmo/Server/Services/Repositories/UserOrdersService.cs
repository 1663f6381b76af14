/*
 * Reads a user's orders into API models and books the stock and invoice lines that sold order
 * lines produce. GetUserOrdersAsync pages the user's orders with their lines and invoices, loads
 * invoice payments, and flattens each order through OrderEntityToDTO. For invoicing, the list
 * overload of InvoiceLineCreateAsync builds one invoice line per order line. Product and time
 * lines pass through ProductProcessStockAsync, which decides whether the line books stock and, if
 * so, has StockTransactionAsync write a DirectSale transaction. The caller's database context is
 * shared by all these steps, and each stock transaction is saved as soon as it is built.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharedLib;
using SharedLib.Configuration;
using ServerService;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IUserOrdersService))]
    public sealed partial class UserOrdersService : IUserOrdersService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly IOptionsMonitor<ClientGeneralConfig> _clientGeneralConfig;
        private readonly ILogger _logger;
        private readonly IDatabaseLogService _databaseLog;
        public UserOrdersService(
            IGizmoDbContextProviderConcrete dbContextProvider,
            IOptionsMonitor<ClientGeneralConfig> clientGeneralConfig,
            IDatabaseLogService databaseLogService,
            ILogger<UserOrdersService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _clientGeneralConfig = clientGeneralConfig;
            _databaseLog = databaseLogService;
            _logger = logger;
        }
        private ILogger Logger
        {
            get
            {
                return _logger;
            }
        }

        /// <summary>
        /// Builds the API model for one order; OrderLines is iterated without a null check, so the
        /// collection must already be loaded, as GetUserOrdersAsync does with Include.
        /// </summary>
        private static UserOrderModel OrderEntityToDTO(ProductOrder productOrder)
        {
            var dto = new UserOrderModel
            {
                Id = productOrder.Id,
                Date = productOrder.CreatedTime,
                Status = productOrder.Status,
                Total = productOrder.Total,
                PointsTotal = productOrder.PointsTotal,
                UserNote = productOrder.UserNote
            };
            // Only the first invoice is exposed; an order with an empty invoice collection gets a
            // null Invoice.
            if (productOrder.Invoices != null)
            {
                dto.Invoice = productOrder.Invoices.Select(a => new UserOrderInvoiceModel
                {
                    Id = a.Id,
                    CreatedTime = a.CreatedTime,
                    Total = a.Total,
                    UserTotalPrice = a.UserTotalPrice,
                    UserDiscount = a.UserDiscount,
                    PointsTotal = a.PointsTotal,
                    UserNote = a.UserNote
                }).FirstOrDefault();
            }
            var dtoOrderLines = new List<UserOrderLineModel>();
            foreach (var orderLine in productOrder.OrderLines)
            {
                // Lines that belong to a bundle are dropped here, so a bundle shows as its own
                // line only and its contents never reach the model.
                if (orderLine is ProductOLExtended orderLineEx)
                {
                    if (orderLineEx.BundleLineId is not null)
                    {
                        //UI Hide bundle contents
                        continue;
                    }
                }
                var dtoOrderLine = new UserOrderLineModel
                {
                    Id = orderLine.Id,
                };
                // The type checks are separate ifs rather than an else chain, so a line matching
                // none keeps the default LineType and no ProductId.
                if (orderLine is ProductOLProduct orderLineProduct)
                {
                    dtoOrderLine.LineType = LineType.Product;
                    dtoOrderLine.ProductId = orderLineProduct.ProductId;
                }
                if (orderLine is ProductOLTime orderLineTime)
                {
                    dtoOrderLine.LineType = LineType.Time;
                    // Time lines report their time product id through the same ProductId field
                    // used by product lines.
                    dtoOrderLine.ProductId = orderLineTime.ProductTimeId;
                }
                if (orderLine is ProductOLTimeFixed orderLineTimeFixed)
                {
                    dtoOrderLine.LineType = LineType.TimeFixed;
                }
                if (orderLine is ProductOLSession orderLineSession)
                {
                    dtoOrderLine.LineType = LineType.Session;
                }
                dtoOrderLine.PayType = orderLine.PayType;
                dtoOrderLine.ProductName = orderLine.ProductName;
                dtoOrderLine.Quantity = (int)orderLine.Quantity;
                dtoOrderLine.Total = orderLine.Total;
                dtoOrderLine.PointsTotal = orderLine.PointsTotal;
                dtoOrderLines.Add(dtoOrderLine);
            }
            dto.OrderLines = dtoOrderLines;
            return dto;
        }

        /// <summary>
        /// The caller supplies the user id, and the query is filtered by it, so one user's orders
        /// are never returned to another.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.PagedList<UserOrderModel>> GetUserOrdersAsync(int userId, UserOrdersFilter filter, CancellationToken ct = default)
        {
            // The context is disposed when the method returns, so all loading and mapping must
            // finish before then.
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            var query = cx.Orders
                .Include(a => a.OrderLines)
                .Include(a => a.Invoices)
                .Where(a => a.UserId == userId).AsQueryable();
            // Pagination runs on the filtered, included query, and its cursors are copied onto the
            // returned page unchanged.
            var result = await query.PaginateAsync<ProductOrder, UserOrderModel>(filter);
            var dtos = new List<UserOrderModel>();
            foreach (var item in result.Data)
            {
                // Invoice payments are not part of the Include chain, so each invoice's payments,
                // and each payment's Payment reference, are loaded here with separate queries.
                foreach (var invoice in item.Invoices)
                {
                    await cx.Entry(invoice).Collection(a => a.InvoicePayments).LoadAsync(ct);
                    foreach (var payment in invoice.InvoicePayments)
                    {
                        await cx.Entry(payment).Reference(a => a.Payment).LoadAsync(ct);
                    }
                }

                dtos.Add(OrderEntityToDTO(item));

            }
            var resultPage = new PagedList<UserOrderModel>(dtos) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };
            return resultPage;
        }

        public async Task<UserProductAvailabilityCheckResult> UserProductAvailabilityCheckAsync(int userId, int? hostGroupId, UserOrderLineModelCreate userOrderLineModelCreate, CancellationToken ct = default)
        {
            // Only the product id and quantity of the requested line are checked; the host group
            // is not passed on.
            var result = await CheckProductAvailabilityAsync(userId, userOrderLineModelCreate.ProductId, userOrderLineModelCreate.Quantity, ct);
            return result;
        }

        public async Task<UserOrderCreateResultModel> CreateUserOrderAsync(int userId, int? hostGroupId, UserOrderModelCreate userOrderModelCreate, CancellationToken ct = default)
        {
            // The preferred payment method travels inside the create model and is handed on as its
            // own argument.
            var result = await UserOrderCreateAsync(userId, userOrderModelCreate, userOrderModelCreate.PreferredPaymentMethodId, ct);
            return result;
        }

        /// <summary>
        /// Returns the latest stock transaction for a product, chosen by highest Id, or null if it
        /// has none; DemandFindEntityAsync is called first, so it fails on an unknown product id.
        /// </summary>
        private async Task<StockTransaction> StockTransactionGetLastAsync(int productId, DefaultDbContext cx, CancellationToken ct)
        {
            var product = await cx.DemandFindEntityAsync<ProductBase>(productId, ct);
            // AsNoTracking keeps the read-only lookup out of the change tracker, so the later
            // SaveChangesAsync does not touch it.
            var stockTransaction = await cx.StockTransactions.AsNoTracking()
                 .Where(transaction => transaction.ProductId == productId)
                 .OrderByDescending(transaction => transaction.Id).FirstOrDefaultAsync(ct);


            return stockTransaction;
        }

        /// <summary>
        /// Writes one stock transaction and saves the context at once, so each transaction's OnHand
        /// is derived from the last saved one; calls for the same product must therefore run one
        /// after another.
        /// </summary>
        private async Task<StockTransaction> StockTransactionAsync(int productId, 
            decimal amount, 
            StockTransactionType type, 
            DefaultDbContext cx, 
            bool ensureShift = true, 
            CancellationToken ct = default)
        {
            var product = await cx.DemandFindEntityAsync<ProductBase>(productId, ct);

            // The zero check runs before Math.Abs, so zero is rejected for transfers and direct
            // sales, while Inventory and Return accept it.
            if (((type == StockTransactionType.TransferIn) || (type == StockTransactionType.TransferOut) || (type == StockTransactionType.DirectSale))
              && amount == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amount));
            }

            // Transfers and inventory counts require stock to be enabled on the product itself;
            // DirectSale and Return are not checked here.
            if ((type == StockTransactionType.TransferIn) || (type == StockTransactionType.TransferOut) ||
                (type == StockTransactionType.Inventory))
            {
                if (!product.StockOptions.HasFlag(StockOptionType.Enabled))
                {
                    throw new StockException(StockExceptionErrorCodes.StockNotEnabled);
                }
            }

            // The sign of amount is discarded, and direction comes only from type: a DirectSale of
            // -3 still subtracts 3.
            amount = Math.Abs(amount);

            var targetProductId = productId;
            int? sourceProductId = null;
            decimal? sourceProductAmount = null;
            decimal? sourceProductOnHand = null;
            decimal newOnHand = 0;
            decimal? newSourceOnHand = null;

            ProductBase targetProduct = null;
            // With overflow stock the transaction is booked on the product that StockProductId
            // names, and the ordered product is recorded as the source; that target must itself
            // have stock enabled.
            if (product.StockOptions.HasFlag(StockOptionType.OverflowStock))
            {
                if (product.StockProductAmount <= 0)
                {
                    throw new StockException(StockExceptionErrorCodes.OverflowInvalidAmount);
                }
                if (product.StockProductId is null)
                {
                    throw new StockException(StockExceptionErrorCodes.OverflowNotSet);
                }
                targetProductId = product.StockProductId.Value;
                sourceProductId = productId;
                targetProduct = await cx.DemandFindEntityAsync<ProductBase>(targetProductId, ct);
                if (!targetProduct.StockOptions.HasFlag(StockOptionType.Enabled))
                {
                    throw new StockException(StockExceptionErrorCodes.StockNotEnabled);
                }
            }

            var stockTransactionLast = await StockTransactionGetLastAsync(targetProductId, cx, ct);
            // A product with no earlier transaction starts from zero on hand.
            var previousOnHand = stockTransactionLast?.OnHand ?? 0;

            // Overflow conversion example: selling 2 of a product with StockProductAmount 6 whose
            // target has 30 on hand gives amount 12, sourceProductOnHand 5, then newOnHand 18 and
            // newSourceOnHand 3.
            if (targetProduct is not null)
            { //transfer from source to target if source used for calculation
                sourceProductAmount = amount;
                amount *= product.StockProductAmount;
                sourceProductOnHand = previousOnHand / product.StockProductAmount;
            }

            var transaction = new StockTransaction();
            // When ensureShift is false the transaction keeps no register or shift.
            if (ensureShift)
            {
                var (registerId, shiftId) = await Service.Current.EnsureRegisterAndShiftAsync(cx, ct);
                transaction.RegisterId = registerId;
                transaction.ShiftId = shiftId;
            }

            // Without overflow the source values stay null, and lifted nullable arithmetic keeps
            // newSourceOnHand null; a type not named in the switch leaves newOnHand at 0.
            switch (type)
            {
                case StockTransactionType.Inventory:
                    // Inventory sets the count directly instead of adjusting the previous one.
                    newOnHand = amount;//replaces
                    newSourceOnHand = sourceProductOnHand;
                    break;

                case StockTransactionType.Return:
                case StockTransactionType.TransferIn:
                    newOnHand = previousOnHand + amount;
                    newSourceOnHand = sourceProductOnHand + sourceProductAmount;
                    break;
                case StockTransactionType.DirectSale:
                case StockTransactionType.TransferOut:
                    newOnHand = previousOnHand - amount;
                    newSourceOnHand = sourceProductOnHand - sourceProductAmount;
                    break;
            }
            transaction.Type = type;
            transaction.ProductId = targetProductId;
            transaction.Amount = amount;
            transaction.OnHand = newOnHand;
            transaction.SourceProductId = sourceProductId;
            transaction.SourceProductAmount = sourceProductAmount;
            transaction.SourceProductOnHand = newSourceOnHand;
            cx.StockTransactions.Add(transaction);
            // Saving here also commits any other pending changes already tracked by cx.
            await cx.SaveChangesAsync(ct);
            return transaction;
        }

        /// <summary>
        /// Decides whether a sold line books stock and returns the resulting transaction, or null
        /// when it books none; bundleId is the product id of the bundle line the sold line belongs
        /// to.
        /// </summary>
        private async Task<StockTransaction> ProductProcessStockAsync(int productId, int? bundleId, decimal quantity, DefaultDbContext cx, bool ensureShift = true, CancellationToken ct = default)
        {
            // Zero or negative quantities are rejected before any lookup.
            if (quantity <= 0)
            {
                throw new ArgumentException(nameof(quantity));
            }

            var product = await cx.DemandFindEntityAsync<ProductBase>(productId, ct); // directly ordered product

            ProductBundle bundle = null;
            if (bundleId.HasValue)
            {
                bundle = await cx.DemandFindEntityAsync<ProductBundle>(bundleId.Value, ct); //bundle grouped product
            }

            // A bundle product books stock for itself only if one of its overflow flags is set,
            // and even then only when stock is enabled below.
            if (product is ProductBundle productBundle)
            {
                if (!productBundle.BundleStockOptions.HasFlag(BundleStockOptionType.BundledEnabledStockOverflow)
                    && !productBundle.StockOptions.HasFlag(StockOptionType.OverflowStock))
                {
                    return null;
                }
            }
            else if (bundle is not null)
            {
                // Content lines of a bundle book their own stock only when the bundle has stock
                // enabled and books none itself, that is when neither of its overflow flags is set.
                if (!bundle.StockOptions.HasFlag(StockOptionType.Enabled) ||
                     bundle.BundleStockOptions.HasFlag(BundleStockOptionType.BundledEnabledStockOverflow) ||
                     bundle.StockOptions.HasFlag(StockOptionType.OverflowStock))
                {
                    return null;
                }
            }
            // Products reaching this point book a DirectSale for the full quantity only if their
            // own stock is enabled; otherwise no transaction is made.
            if (product.StockOptions.HasFlag(StockOptionType.Enabled))
            {
                var stockTransaction = await StockTransactionAsync(productId, quantity, StockTransactionType.DirectSale, cx, ensureShift, ct);
                return stockTransaction;
            }

            return null;
        }

        /// <summary>
        /// Builds one invoice line from an order line, picking the invoice line subtype by the
        /// order line's type; an order line of any other type throws.
        /// </summary>
        private async Task<InvoiceLine> InvoiceLineCreateAsync(Invoice invoice, ProductOL orderLine, DefaultDbContext cx, bool ensureShift = true, CancellationToken ct = default)
        {
            if (invoice is null) { throw new ArgumentNullException(nameof(invoice)); }
            if (orderLine is null) { throw new ArgumentNullException(nameof(orderLine)); }

            InvoiceLine invoiceLine;
            // Product and time lines may book stock, and the line's bundle, if any, is passed so
            // bundle contents follow the bundle's stock rules.
            if (orderLine is ProductOLProduct orderLineProduct)
            {
                invoiceLine = new InvoiceLineProduct
                {
                    OrderLine = orderLineProduct,
                    ProductId = orderLineProduct.ProductId,
                    StockTransaction = await ProductProcessStockAsync
                        (orderLineProduct.ProductId, orderLineProduct.BundleLine?.ProductId, orderLineProduct.Quantity, cx, ensureShift, ct)
                };
            }
            else if (orderLine is ProductOLTime orderLineTime)
            {
                invoiceLine = new InvoiceLineTime
                {
                    OrderLine = orderLineTime,
                    ProductTimeId = orderLineTime.ProductTimeId,
                    StockTransaction = await ProductProcessStockAsync
                        (orderLineTime.ProductTimeId, orderLineTime.BundleLine?.ProductId, orderLineTime.Quantity, cx, ensureShift, ct)
                };
            }
            else if (orderLine is ProductOLTimeFixed orderLineTimeFixed)
            {
                invoiceLine = new InvoiceLineTimeFixed
                {
                    OrderLine = orderLineTimeFixed,
                };
            }
            else if (orderLine is ProductOLSession orderLineSession)
            {

                invoiceLine = new InvoiceLineSession
                {
                    UsageSessionId = orderLineSession.UsageSessionId,
                    OrderLine = orderLineSession,
                };
            }
            else
            {
                throw new ArgumentException(nameof(orderLine));
            }

            // Price, cost, tax and points fields are copied from the order line unchanged, so
            // invoice totals match the order line exactly.
            invoiceLine.UserId = invoice.UserId;
            invoiceLine.Invoice = invoice;
            invoiceLine.ProductName = orderLine.ProductName;
            invoiceLine.Quantity = orderLine.Quantity;
            invoiceLine.UnitPrice = orderLine.UnitPrice;
            invoiceLine.UnitListPrice = orderLine.UnitListPrice;
            invoiceLine.UnitPointsPrice = orderLine.UnitPointsPrice;
            invoiceLine.UnitCost = orderLine.UnitCost;
            invoiceLine.Cost = orderLine.Cost;
            invoiceLine.Total = orderLine.Total;
            invoiceLine.PointsTotal = orderLine.PointsTotal;
            invoiceLine.TaxRate = orderLine.TaxRate;
            invoiceLine.TaxTotal = orderLine.TaxTotal;
            invoiceLine.PreTaxTotal = orderLine.PreTaxTotal;
            invoiceLine.Points = orderLine.Points;
            invoiceLine.PointsAward = orderLine.PointsAward;
            invoiceLine.PayType = orderLine.PayType;
            // Register and shift are resolved again here; with ensureShift false the invoice line
            // keeps neither.
            if (ensureShift)
            {
                var (registerId, shiftId) = await Service.Current.EnsureRegisterAndShiftAsync(cx, ct);
                invoiceLine.ShiftId = shiftId;
                invoiceLine.RegisterId = registerId;
            }
            return invoiceLine;
        }

        /// <summary>
        /// Lines are built one at a time with awaits in order, because each may save a stock
        /// transaction on the shared context, and later lines for the same product must read the
        /// on-hand value left by earlier ones.
        /// </summary>
        private async Task<IEnumerable<InvoiceLine>> InvoiceLineCreateAsync(Invoice entity, IEnumerable<ProductOL> entitySet, DefaultDbContext cx, bool ensureShift = true, CancellationToken ct = default)
        {
            var invoiceLineSet = new List<InvoiceLine>();
            foreach (var item in entitySet)
            {
                var invoiceLine = await InvoiceLineCreateAsync(entity, item, cx, ensureShift, ct);
                invoiceLineSet.Add(invoiceLine);
            }
            return invoiceLineSet;
        }

    }
}
