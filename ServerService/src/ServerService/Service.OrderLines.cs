/*
 * Builds the order lines and invoice lines behind a sale, all working through the caller's
 * DefaultDbContext. OrderLineCreate prices a product line for a quantity and pay type, using a
 * user-group price override and the first applicable tax rate. OrderLineSessionCreate turns a
 * usage session into a line whose quantity counts billing cycles and whose total comes from the
 * session's rates. InvoiceLineCreate then copies an order line's money fields onto the matching
 * invoice line subtype, records stock movement for product and time lines, and optionally stamps
 * the current register and shift.
 */
using Gizmo.DAL.Entities;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Create an invoice line from the order line
        /// </summary>
        /// <param name="invoice">The parent invoice</param>
        /// <param name="orderLine">The order line to invoice</param>
        private Gizmo.DAL.Entities.InvoiceLine InvoiceLineCreate(Gizmo.DAL.Entities.Invoice invoice, Gizmo.DAL.Entities.ProductOL orderLine, Gizmo.DAL.Contexts.DefaultDbContext cx, bool ensureShift = true)
        {
            // Both the invoice and the order line are required; the invoice supplies the user and
            // is set as the line's parent.
            if (invoice == null)
                throw new ArgumentNullException(nameof(invoice));

            if (orderLine == null)
                throw new ArgumentNullException(nameof(orderLine));

            Gizmo.DAL.Entities.InvoiceLine invoiceLine = null;
            // The concrete order-line type selects the invoice-line subtype. Product and time
            // lines also get a stock transaction, while fixed-time and session lines do not touch
            // stock.
            if (orderLine is Gizmo.DAL.Entities.ProductOLProduct orderLineProduct)
            {
                var invoiceLineProduct = new Gizmo.DAL.Entities.InvoiceLineProduct()
                {
                    OrderLine = orderLineProduct,
                    ProductId = orderLineProduct.ProductId,
                };

                // When the line belongs to a bundle, the bundle line's product id is passed along;
                // otherwise null is passed. ensureShift is forwarded so stock processing follows
                // the same shift rule as the invoice line.
                invoiceLineProduct.StockTransaction = ProductProcessStock(orderLineProduct.ProductId, orderLineProduct.BundleLine?.ProductId, orderLineProduct.Quantity, cx, ensureShift);

                invoiceLine = invoiceLineProduct;
            }
            else if (orderLine is Gizmo.DAL.Entities.ProductOLTime orderLineTime)
            {
                var invoiceLineTime = new Gizmo.DAL.Entities.InvoiceLineTime()
                {
                    OrderLine = orderLineTime,
                    ProductTimeId = orderLineTime.ProductTimeId,
                };
                invoiceLineTime.StockTransaction = ProductProcessStock(orderLineTime.ProductTimeId, orderLineTime.BundleLine?.ProductId, orderLineTime.Quantity, cx, ensureShift);
                invoiceLine = invoiceLineTime;
            }
            else if (orderLine is Gizmo.DAL.Entities.ProductOLTimeFixed orderLineTimeFixed)
            {
                var invoiceLineTimeFixed = new Gizmo.DAL.Entities.InvoiceLineTimeFixed()
                {
                    OrderLine = orderLineTimeFixed,
                };
                invoiceLine = invoiceLineTimeFixed;

            }
            else if (orderLine is Gizmo.DAL.Entities.ProductOLSession orderLineSession)
            {
                var invoiceLineTimeSession = new Gizmo.DAL.Entities.InvoiceLineSession()
                {
                    UsageSessionId = orderLineSession.UsageSessionId,
                    OrderLine = orderLineSession,
                };
                invoiceLine = invoiceLineTimeSession;
            }
            else
            {
                // Any order-line type other than the four handled above is rejected.
                throw new ArgumentException(nameof(orderLine));
            }

            // Amounts are copied as they are, not recomputed, so the invoice line's totals, tax
            // and points always match the order line they came from.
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

            // When ensureShift is false, ShiftId and RegisterId are left at their defaults for the
            // caller to fill in.
            if (ensureShift)
            {
                var rs = EnsureRegisterAndShift(cx); 
                invoiceLine.ShiftId = rs.shiftId;
                invoiceLine.RegisterId = rs.registerId;
            }


            return invoiceLine;
        }

        /// <summary>
        /// Creates a session line for the given session
        /// </summary>
        private Gizmo.DAL.Entities.ProductOLSession OrderLineSessionCreate(int usageSessionId, Gizmo.DAL.Contexts.DefaultDbContext cx)
        {

            ThrowIfContextIsNull(cx);

            var usageSession = cx.DemandFind<Gizmo.DAL.Entities.UsageSession>(usageSessionId);

            // The sum is taken over nullable values, so a session with no usage rates gives null
            // and then 0 seconds instead of failing.
            var seconds = cx.UsageRate.Where(x => x.UsageSessionId == usageSession.Id).Sum(usageRate => (double?)usageRate.Seconds) ?? 0;
            // Seconds are divided by BILL_CYCLE_SECONDS and rounded to a whole count with banker's
            // rounding, so a midpoint goes to the even neighbour: 2.5 cycles becomes 2 and 3.5
            // becomes 4.
            var quantity = Decimal.Round((decimal)(seconds / BILL_CYCLE_SECONDS), 0, MidpointRounding.ToEven);
            // The charged total comes from the session's accumulated rates, not from the rounded
            // quantity.
            var total = Math.Round(usageSession.RatesTotal, 2);

            var result = new Gizmo.DAL.Entities.ProductOLSession()
            {
                UserId = usageSession.UserId,

                UsageSessionId = usageSessionId,
                ProductName = "Usage Session", 
                Quantity = quantity, 
				Total = total
            };

            // A zero or negative total leaves the unit price and tax fields at their defaults. The
            // quantity check prevents a division by zero when less than half a cycle was used.
            if (total > 0)
            {
                if (quantity > 0)
                    result.UnitPrice = Math.Round(total / quantity, 2);

                var timeSaleVat = Configuration?.Global?.Financial?.TimeSaleVAT;

                if (timeSaleVat != null)
                {

                    // The total is treated as VAT-inclusive: with a total of 12.00 and 20 percent
                    // VAT, the pre-tax amount is 12 / 1.2 = 10.00 and the tax is 2.00.
                    var preTaxTotal = total / ((100 + timeSaleVat.Value) / 100);
                    var taxTotal = total - preTaxTotal;

                    result.PreTaxTotal = Math.Round(preTaxTotal, 2);
                    result.TaxTotal = Math.Round(taxTotal, 2);
                    result.TaxRate = timeSaleVat.Value;
                }
            }



            return result;
        }

        /// <summary>
        /// Create an order line
        /// </summary>
        private Gizmo.DAL.Entities.ProductOL OrderLineCreate(int productId, int? userId, int? userGroupId, int quantity, SharedLib.OrderLinePayType payType, decimal? customPrice, Gizmo.DAL.Contexts.DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            // Quantity must be at least 1; zero or negative values are rejected before any lookup.
            if (quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(quantity));

            var product = cx.DemandFind<Gizmo.DAL.Entities.ProductBase>(productId);
            decimal taxRate = 0;

			decimal productPrice = product.Price;
			int? productPointsPrice = product.PointsPrice;

			// The product's own enabled tax with the lowest UseOrder wins. If there is none, the
			// first global tax by UseOrder is used, and with no taxes at all FirstOrDefault yields
			// a rate of 0.
			decimal? productTax = cx.ProductsTaxes
                .Where(tax => tax.ProductId == productId)
                .Where(tax => tax.IsEnabled)
                .OrderBy(tax => tax.UseOrder)
                .Select(tax => (decimal?)tax.Tax.Value)
                .FirstOrDefault();


            if (productTax != null)
            {
				taxRate = productTax.Value;
			}
            else
            {
                taxRate = cx.Taxes
                    .OrderBy(x => x.UseOrder)
                    .Select(x => x.Value)
                    .FirstOrDefault();
            }

			ProductUserPrice productUserPrice = null;
            if (userGroupId != null)
            {
                // SingleOrDefault throws if more than one enabled price row exists for the same
                // product and user group.
                productUserPrice = (from userPrice in cx.ProductUserPrices.AsNoTracking()
                                    where userPrice.IsEnabled == true
                                    where userPrice.ProductId == productId && userPrice.UserGroupId == userGroupId
                                    select userPrice).SingleOrDefault();
            }
            
			// Each override field replaces the product's value only when it is set, so a group can
			// override just the cash price or just the points price.
			if (productUserPrice != null)
			{
                if (productUserPrice.PointsPrice != null)
                    productPointsPrice = productUserPrice.PointsPrice;
				if (productUserPrice.Price != null)
					productPrice = productUserPrice.Price.GetValueOrDefault();
			}

			ProductOL result = null;
            // Bundles are billed as ProductOLProduct lines under the bundle's own id, the same way
            // as plain products.
            if (product is Gizmo.DAL.Entities.Product onlyProduct)
            {
                result = new ProductOLProduct()
                {
                    ProductId = productId,
                };
            }
            else if (product is Gizmo.DAL.Entities.ProductTime productTime)
            {
                result = new ProductOLTime()
                {
                    ProductTimeId = productId,
                };
            }
            else if (product is Gizmo.DAL.Entities.ProductBundle productBundle)
            {
                result = new ProductOLProduct()
                {
                    ProductId = productId,
                };
            }

            // An order without a user gets UserId 0.
            result.UserId = userId ?? 0;
            result.PayType = payType;
            
			result.UnitListPrice = productPrice;
            result.UnitPointsListPrice = productPointsPrice;

            result.ProductName = product.Name; 
            result.Quantity = quantity;

            result.UnitCost = product.Cost;
            // Cost is rounded with banker's rounding: a unit cost of 1.235 with quantity 3 gives
            // 3.705, which becomes 3.70.
            result.Cost = product.Cost == null ? (decimal?)null : decimal.Round((decimal)product.Cost * quantity, 2);

            result.TaxRate = taxRate;
            result.Points = product.Points;
            // A custom price changes only the charged unit price; UnitListPrice keeps the list or
            // group price for reference.
            decimal newPrice = productPrice;
            if (customPrice != null)
            {
                newPrice = customPrice.Value;
            }

            // Cash fields are filled only for Cash and PointsCash. A points-only line keeps its
            // cash totals at their defaults.
            if ((payType == SharedLib.OrderLinePayType.PointsCash) || (payType == SharedLib.OrderLinePayType.Cash))
            {
                result.UnitPrice = newPrice;
                
                var total = (decimal)result.UnitPrice * quantity;
				// Tax is taken out of the gross total before any rounding: unit price 5.50,
				// quantity 2 and a 10 percent rate give a total of 11.00, pre-tax 10.00 and tax
				// 1.00.
				var preTaxTotal = total / ((100 + taxRate) / 100);
				var taxTotal = total - preTaxTotal;

				result.Total = Math.Round(total, 2);


				result.PreTaxTotal = Math.Round(preTaxTotal, 2);
				result.TaxTotal = Math.Round(taxTotal, 2);

			}

			// The points price ignores customPrice and uses the group override or the product
			// value, with null treated as 0. For example, 50 points with quantity 3 gives a
			// PointsTotal of 150.
			if ((payType == SharedLib.OrderLinePayType.PointsCash) || (payType == SharedLib.OrderLinePayType.Points))
            {
                result.UnitPointsPrice = productPointsPrice ?? 0;
                result.PointsTotal = (productPointsPrice ?? 0) * quantity;
            }

            return result;
        }
    }
}
