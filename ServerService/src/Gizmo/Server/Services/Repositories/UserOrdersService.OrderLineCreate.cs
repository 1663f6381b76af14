/*
 * Builds the order lines for one product purchase: the product's own line plus, for a bundle, the
 * lines of every bundled product. It reads price, cost, points, the first enabled tax and any
 * group price from the given context, then chooses the unit price in one of three ways: a bundle,
 * a product sold inside a bundle, or a standalone product with an optional group price. A bundle
 * calls this method again for each member, passing its own id so members take the bundle's pricing
 * and tax. Cash and points totals are then filled in by pay type.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Generic;
using Gizmo.Web.Api.Models;
using Serilog.Context;
using System.Collections.Concurrent;

namespace Gizmo.Server.Services.Repositories
{
    public sealed partial class UserOrdersService : IUserOrdersService
    {
        public async Task<IEnumerable<ProductOL>> OrderLineCreateAsync(int productId, int? productBundleId, int? userId, int? userGroupId, decimal quantity, OrderLinePayType payType, decimal? customPrice, Gizmo.DAL.Contexts.DefaultDbContext cx, CancellationToken ct)
        {
            // Rejecting zero also guards the bundle price division by quantity further down.
            if (quantity <= 0) { throw new ArgumentOutOfRangeException(nameof(quantity)); }

            // TaxRate is the first enabled tax by UseOrder, or 0 when there is none. The group
            // price is only loaded for lines not inside a bundle.
            var itemData = await cx.Products.Where(pr => pr.Id == productId).Select(pr => new
            {
                pr.Name,
                pr.Price,
                pr.PointsPrice,
                pr.Points,
                pr.PurchaseOptions,
                pr.Cost,
                TaxRate = pr.Taxes.OrderBy(tax => tax.UseOrder).Where(tax => tax.IsEnabled).Select(tax => tax.Tax!.Value).FirstOrDefault(),
                UserGroupPrice = productBundleId == null ? pr.UserGroupPrices.Where(up => up.IsEnabled && up.UserGroupId == userGroupId).Select(up => new { up.PurchaseOptions, up.PointsPrice, up.Price }).FirstOrDefault() : null,
                Type = pr is ProductBundle ? ProductType.Bundle : pr is ProductTime ? ProductType.Time : ProductType.Product
            }).FirstOrDefaultAsync(ct);

            if (itemData is null)
            {
                throw new EntityNotFoundException(productId, typeof(ProductModel));
            }

            var purchasedLines = new HashSet<ProductOL>();

            decimal? cost = itemData.Cost;
            decimal price = itemData.Price, taxRate = itemData.TaxRate;
            int? pricePoints = itemData.PointsPrice;
            int? productPoints = itemData.Points;
            PurchaseOptionType purchaseOptions = itemData.PurchaseOptions;

            // Because a bundle cannot contain a bundle, the recursion below goes only one level
            // deep.
            if (productBundleId.HasValue && itemData.Type == ProductType.Bundle)
            {
                throw new ArgumentException("Bundles cannot be sold as part of a bundle.", nameof(productId));
            }

            // The query yields only these three types, so the switch always replaces the
            // placeholder.
            ProductOL primaryLine = null!;
            switch (itemData.Type)
            {
                case ProductType.Product:
                case ProductType.Bundle:
                    primaryLine = new ProductOLProduct() { ProductId = productId, };
                    break;
                case ProductType.Time:
                    primaryLine = new ProductOLTime() { ProductTimeId = productId };
                    break;
            }

            if (itemData.Type == ProductType.Bundle)
            {
                // Each member row gives the quantity per single bundle.
                var products = await cx.BundleProducts
                       .Where(pr => pr.ProductBundleId == productId)
                       .Select(pr => new { ProductId = pr.ProductId, Quantity = pr.Quantity })
                       .ToListAsync(ct);

                var sublines = new List<ProductOL>();
                foreach (var product in products)
                {
                    // Member quantity is scaled by the bundle quantity: 3 per bundle times 2
                    // bundles gives 6.
                    var subLines = await this.OrderLineCreateAsync(product.ProductId, productBundleId: productId,
                        userId, userGroupId, quantity: product.Quantity * quantity, payType, customPrice: null, cx: cx, ct: ct);
                    sublines.AddRange(subLines);
                }

                // The bundle's unit price is the sum of member totals divided by quantity. Members
                // totalling 10 and 20 for 2 bundles give 15. With no members it is 0.
                price = sublines.Select(line => line.Total).DefaultIfEmpty().Sum() / quantity;

                foreach (var subLine in sublines)
                {
                    // The cast throws if a member line is not a ProductOLExtended. Clearing points
                    // leaves points to the bundle line, and BundleLine links each member back to
                    // it.
                    var productSubline = (ProductOLExtended)subLine;
                    productSubline.Points = null;
                    productSubline.UnitPointsListPrice = null;
                    productSubline.BundleLine = primaryLine as ProductOLProduct;
                }

                purchasedLines.UnionWith(sublines);
                // The list price is the summed member price, recorded before a custom price can
                // replace it.
                primaryLine.UnitListPrice = price;

                if (customPrice is not null)
                {
                    price = customPrice.Value;
                }

                sublines = null;
            }
            else if (productBundleId.HasValue)
            {
                // A member is priced by the first non-null group price set for it in the bundle,
                // else by its bundle price. Its tax comes from the bundle's first enabled tax, or
                // 0 when there is none.
                var bundledProduct = await cx.BundleProducts
                                        .Where(pr => pr.ProductBundleId == productBundleId && pr.ProductId == productId)
                                        .Select(bundledProduct => new
                                        {
                                            TaxRate = bundledProduct.ProductBundle.Taxes.OrderBy(tax => tax.UseOrder).Where(tax => tax.IsEnabled).Select(tax => (decimal?)tax.Tax!.Value).FirstOrDefault(),
                                            bundledProduct.Price,
                                            UserPrice = bundledProduct.UserPrices.Where(up => up.UserGroupId == userGroupId).Where(up => up.Price != null).Select(up => up.Price).FirstOrDefault()
                                        }).FirstOrDefaultAsync(ct);

                if (bundledProduct is null)
                {
                    throw new ArgumentException("Specified product is not part of a bundle.");
                }
                // The product's own price is kept as the list price before the bundle price
                // replaces it.
                primaryLine.UnitListPrice = price;
                price = bundledProduct.UserPrice ?? bundledProduct.Price;
                taxRate = bundledProduct.TaxRate ?? 0;
            }
            else
            {
                var userGroupPrice = itemData.UserGroupPrice;
                if (userGroupPrice is not null)
                {
                    // The list price is recorded only when a group price exists. The group
                    // purchase options replace the product's options when the group sets them,
                    // even when the group price fields are null.
                    primaryLine.UnitListPrice = price;
                    price = userGroupPrice.Price ?? price;
                    pricePoints = (int?)userGroupPrice.PointsPrice ?? pricePoints;
                    purchaseOptions = userGroupPrice.PurchaseOptions ?? purchaseOptions;
                }
            }

            // A missing user is stored as 0.
            primaryLine.UserId = userId ?? 0;
            primaryLine.ProductName = itemData.Name;
            primaryLine.Quantity = quantity;
            primaryLine.TaxRate = taxRate;
            primaryLine.PayType = payType;
            primaryLine.UnitCost = cost;
            // Cost stays null when the product has no cost.
            primaryLine.Cost = quantity * cost;
            primaryLine.Points = productPoints;

            if (payType == OrderLinePayType.CashPoints || payType == OrderLinePayType.Cash)
            {
                if (productBundleId is null)
                {
                    // Only standalone lines award points. Quantity is truncated, so 10 points
                    // times 2.5 gives 20.
                    primaryLine.PointsAward = (productPoints ?? 0) * (int)quantity;
                }
            }

            if (payType == OrderLinePayType.CashPoints || payType == OrderLinePayType.Cash)
            {
                primaryLine.UnitPrice = price;

                // Prices include tax.
                var grossTotal = primaryLine.UnitPrice * quantity;

                // Tax is taken back out of the gross: 12 at 20 percent gives 12 / 1.2 = 10 before
                // tax and 2 tax.
                var preTaxTotal = grossTotal / ((100 + taxRate) / 100);

                var taxTotal = grossTotal - preTaxTotal;

                // Each total is rounded to two places on its own.
                primaryLine.Total = Math.Round(grossTotal, 2);
                primaryLine.PreTaxTotal = Math.Round(preTaxTotal, 2);
                primaryLine.TaxTotal = Math.Round(taxTotal, 2);
            }

            if (payType == OrderLinePayType.CashPoints || payType == OrderLinePayType.Points)
            {
                // A missing points price counts as 0, and the points total uses the truncated
                // quantity.
                primaryLine.UnitPointsPrice = pricePoints ?? 0;
                primaryLine.PointsTotal = (pricePoints ?? 0) * (int)quantity;
            }

            // The primary line joins any member lines already collected for a bundle.
            purchasedLines.Add(primaryLine);

            return purchasedLines;
        }
    }
}
