/*
 * Builds the order lines for selling a quantity of one product, reading product, tax, bundle and
 * user group prices through the given DefaultDbContext. A bundle calls this method again for each
 * of its component products, passing its own id as the bundle id. Components are then priced at
 * their in-bundle price, and the bundle's list price is the sum of their totals. Other products
 * use an enabled user group price when one matches. Money totals are set only for Hybrid or
 * Inventory pay types and points totals only for Hybrid or Points. The returned set holds any
 * component lines plus the line for the requested product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using SharedLib;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Create an OrderLine, given a ProductId and optionally a ProductBundleId and UserId
        /// </summary>
        private IEnumerable<ProductOL> OrderLineCreate(int productId, int? productBundleId, int? userId, int? userGroupId, decimal quantity, OrderLinePayType payType, decimal? customPrice, DefaultDbContext cx)
        {
            // Checked before any query; the bundle unit price later divides by quantity, so zero
            // would otherwise divide by zero.
            if (quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(quantity));

            // A single projection reads the product, its first enabled tax by UseOrder (0 when
            // none) and its enabled price for the user group. The group price is not read when
            // pricing a bundle component, which uses bundle prices instead.
            var product = cx.Products.Where(pr => pr.Id == productId)
                .Select(pr => new
                {
                    pr.Name,
                    pr.Price,
                    pr.PointsPrice,
                    pr.Points,
                    pr.PurchaseOptions,
                    pr.Cost,
                    TaxRate = pr.Taxes.OrderBy(tax => tax.UseOrder).Where(tax => tax.IsEnabled == true).Select(tax => tax.Tax.Value).FirstOrDefault(),
                    UserGroupPrice = productBundleId == null ? pr.UserGroupPrices.Where(up => up.IsEnabled == true && up.UserGroupId == userGroupId).Select(up => new { up.PurchaseOptions, up.PointsPrice, up.Price }).FirstOrDefault() : null,
                    Type = (pr is ProductBundle ? ProductType.Bundle : (pr is ProductTime ? ProductType.Time : ProductType.Product))
                })
                .FirstOrDefault();

            // A missing product is reported through ThrowEntityNotfound rather than continuing
            // with null values.
            if (product == null)
                this.ThrowEntityNotfound<ProductBase>(productId);

            var lines = new HashSet<ProductOL>();

            // Initialize from default product price and purchase options, we will modify these
            // values if a bundle or user group price applies
            var unitCostPrice = product.Cost;
            var unitListPrice = product.Price;
            var unitPointsPrice = product.PointsPrice;
            var unitPoints = product.Points;
            var productTaxrate = product.TaxRate;
            var productPurchaseOptions = product.PurchaseOptions;

            // A bundle may not be a component of another bundle, which also keeps the recursion
            // below to one level.
            if (productBundleId.HasValue && product.Type == ProductType.Bundle)
                throw new ArgumentException("Bundles cannot be sold as part of a bundle.", nameof(productId));

            ProductOL line = null!;

            // Products and bundles share ProductOLProduct keyed by ProductId, while time products
            // use ProductOLTime keyed by ProductTimeId.
            switch (product.Type)
            {
                case ProductType.Product:
                case ProductType.Bundle:
                    line = new ProductOLProduct { ProductId = productId };
                    break;

                case ProductType.Time:
                    line = new ProductOLTime { ProductTimeId = productId };
                    break;
            }

            // Determine if this is a bundle, in which case we have to create order lines for the component items
            if (product.Type == ProductType.Bundle)
            {
                // Get the list of bundled products (child-items of the bundle)
                var bundledProductIds = cx.BundleProducts
                    .Where(pr => pr.ProductBundleId == productId)
                    .Select(pr => new
                    {
                        pr.ProductId,
                        pr.Quantity
                    })
                    .ToList();

                // Component quantities are scaled by the bundle quantity, so 2 bundles each
                // holding 3 of an item give a component line of 6. ToList materializes the lines
                // first, so the loop below edits the same objects that are added to the set.
                var bundledLines = bundledProductIds.SelectMany(bpi => OrderLineCreate(bpi.ProductId, productId, userId, userGroupId, bpi.Quantity * quantity, payType, null, cx)).ToList().OfType<ProductOLExtended>();

                // Determine the unit price of the bundle - this is the total price of the child items
                unitListPrice = bundledLines.Select(bundledLine => bundledLine.Total).DefaultIfEmpty(0).Sum() / quantity;

                // Make sure the bundled products are not billed in the common PO either
                foreach (var bundledLine in bundledLines)
                {
                    // Points fields are cleared on components so that points are charged only
                    // through the bundle line, which each component now links to.
                    bundledLine.Points = null;
                    bundledLine.UnitPointsListPrice = null;
                    bundledLine.BundleLine = line as ProductOLProduct;
                }

                lines.UnionWith(bundledLines);

                // This is a bundle, add a pseudo order line for the bundle itself and the listing price
                line.UnitListPrice = unitListPrice;

                // A custom price replaces only the selling price; UnitListPrice keeps the
                // component sum set just above.
                if (customPrice.HasValue == true)
                    unitListPrice = customPrice.Value;
            }
            else if (productBundleId.HasValue)
            {
                // Select the price for this product in the specified bundle, standard prices are ignored
                var bundledResults = cx.BundleProducts
                    .Where(bundledProduct => bundledProduct.ProductBundleId == productBundleId && bundledProduct.ProductId == productId)
                    .Select(bundledProduct => new
                    {
                        TaxRate = bundledProduct.ProductBundle.Taxes.OrderBy(tax => tax.UseOrder).Where(tax => tax.IsEnabled == true).Select(tax => (decimal?)tax.Tax.Value).FirstOrDefault(),
                        bundledProduct.Price,
                        UserPrice = bundledProduct.UserPrices.Where(up => up.UserGroupId == userGroupId && up.Price != null).Select(up => up.Price).FirstOrDefault()
                    })
                    .FirstOrDefault();

                // The product has no entry in the given bundle.
                if (bundledResults == null)
                    throw new ArgumentException("Specified product is not part of a bundle.");

                // The list price keeps the product's standard price, while the selling price comes
                // from the group's bundle price, else the bundle entry price.
                line.UnitListPrice = unitListPrice;
                unitListPrice = bundledResults.UserPrice ?? bundledResults.Price;
                // The bundle's first enabled tax replaces the product's own, falling back to 0.
                productTaxrate = bundledResults.TaxRate.GetValueOrDefault();
            }
            else
            {
                // Select user group pricing
                var userGroupPrice = product.UserGroupPrice;

                if (userGroupPrice != null)
                {
                    line.UnitListPrice = unitListPrice; // Save the 'price' as the List price
                    // Null group values fall back to the product's price and points price.
                    unitListPrice = userGroupPrice.Price ?? unitListPrice;
                    unitPointsPrice = userGroupPrice.PointsPrice ?? unitPointsPrice;
                    productPurchaseOptions = userGroupPrice.PurchaseOptions.GetValueOrDefault();
                }

            }

            // A missing user id is stored as 0.
            line.UserId = userId.GetValueOrDefault();
            line.ProductName = product.Name;
            line.Quantity = quantity;
            line.TaxRate = productTaxrate;
            line.PayType = payType;
            line.UnitCost = unitCostPrice;
            line.Cost = quantity * unitCostPrice;
            line.Points = unitPoints;

            if (payType == OrderLinePayType.Hybrid || payType == OrderLinePayType.Inventory)
            {
                if (productBundleId.HasValue == false)
                {
                    // Only lines outside a bundle earn points, and the int cast truncates
                    // quantity, so 2.5 units at 10 points award 20.
                    line.PointsAward = ((unitPoints ?? 0) * (int)quantity);
                }
            }
            if (payType == OrderLinePayType.Hybrid || payType == OrderLinePayType.Inventory)
            {
                line.UnitPrice = unitListPrice;

                var total = (line.UnitPrice * quantity);
                // Prices include tax, so a total of 12.00 at a 20 percent rate gives a pre-tax
                // total of 12.00 / 1.2 = 10.00 and tax of 2.00; each figure is rounded on its own
                // afterwards.
                var preTaxTotal = total / ((100 + productTaxrate) / 100);
                var taxReceived = total - preTaxTotal;

                line.Total = decimal.Round(total, 2);
                line.PreTaxTotal = decimal.Round(preTaxTotal, 2);
                line.TaxTotal = decimal.Round(taxReceived, 2);

            }

            if (payType == OrderLinePayType.Hybrid || payType == OrderLinePayType.Points)
            {
                line.UnitPointsPrice = unitPointsPrice ?? 0;
                // The quantity is truncated here as well, so fractional quantities earn no extra
                // points.
                line.PointsTotal = ((unitPointsPrice ?? 0) * (int)quantity);
            }

            // The requested product's line goes in last, after any component lines.
            lines.Add(line);
            return lines;
        }
    }
}
