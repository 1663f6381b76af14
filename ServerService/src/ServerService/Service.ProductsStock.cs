/*
 * Builds a paged list of stock levels for products that have stock enabled. It loads those
 * products and collects their ids, plus any product they take stock from. For bundles it also
 * collects each bundled product and that product's stock target. One query then reads the stock
 * settings and latest on-hand value for all collected ids, and bundles get their component lists
 * attached. Each entry is passed through CalculateStockInfo, and the results are paginated in
 * memory by the filter and mapped to models.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Web.Api.Models;
using JetBrains.Annotations;
using SharedLib;

namespace ServerService
{
    public partial class Service
    {
        public async Task<PagedList<ProductStockModel>> GetProductsStock([NotNull] ProductsStockFilter filter)
        {
            using var ctx = GetDbNonProxyContext();

            var stockedProducts = await ctx
                .Products
                .Where(a => a.StockOptions.HasFlag(StockOptionType.EnableStock))
                .AsQueryable()
                .ToListAsync();

            // Ids can repeat, for example a stocked product that is also a bundle component, but
            // the list only feeds a Contains filter, so repeats add no extra rows.
            var requiredProductIds = new List<int>();
            foreach (var product in stockedProducts)
            {
                requiredProductIds.Add(product.Id);

                if (product.StockOptions.HasFlag(StockOptionType.IsStockedBySubproduct)
                    && product.StockProductId.HasValue)
                {
                    requiredProductIds.Add(product.StockProductId.Value);
                    // A product stocked by another product skips the bundle expansion below, even
                    // when it is itself a bundle.
                    continue;
                }

                if (!(product is ProductBundle))
                    continue;

                // This issues one database query per stocked bundle, so the query count grows with
                // the number of bundles.
                var bundleProducts = await ctx
                    .BundleProducts
                    .Include(a => a.Product)
                    .Where(a => a.ProductBundleId == product.Id)
                    .ToListAsync();

                foreach (var bundleProduct in bundleProducts)
                {
                    requiredProductIds.Add(bundleProduct.ProductId);

                    if (bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IsStockedBySubproduct)
                        && bundleProduct.Product.StockProductId.HasValue)
                        requiredProductIds.Add(bundleProduct.Product.StockProductId.Value);
                }
            }

            // OnHand is taken from the stock transaction with the highest Id; a product with no
            // transactions gets the default value instead.
            var productRawStock = await ctx
                .Products
                .Where(a => requiredProductIds.Contains(a.Id))
                .Select(a => new ProductStockInfo()
                {
                    Id = a.Id,
                    StockProductId = a.StockProductId,
                    StockProductAmount = a.StockProductAmount,
                    EnableStock = a.StockOptions.HasFlag(StockOptionType.EnableStock),
                    DisallowSaleIfOutOfStock = a.StockOptions.HasFlag(StockOptionType.DontSellIfZeroInStock),
                    TargetDifferentProduct = a.StockOptions.HasFlag(StockOptionType.IsStockedBySubproduct),
                    OnHand = a.StockTransactions.OrderByDescending(transaction => transaction.Id).Select(transaction => transaction.OnHand).FirstOrDefault(),
                    IsBundle = a is ProductBundle,
                    BundleSelfStock = (a is ProductBundle) ? (a as ProductBundle).BundleStockOptions.HasFlag(BundleStockOptionType.StockBundleSelf) : false,
                })
                .ToListAsync();

            foreach (var product in productRawStock.Where(a => a.IsBundle))
            {
                product.BundledProducts = await ctx
                    .BundleProducts
                    .Where(a => a.ProductBundleId == product.Id)
                    .Select(bp => new ProductBundledModel
                    {
                        ProductId = bp.ProductId,
                        Quantity = bp.Quantity,
                    })
                    .ToListAsync();
            }

            // CalculateStockInfo receives the whole raw list alongside each entry, not just that
            // entry.
            var stockQuery = productRawStock
                .Select(product => CalculateStockInfo(product, productRawStock))
                .AsQueryable();

            // Paging runs over an in-memory sequence, so every collected product is loaded and
            // calculated whatever page the filter asks for.
            var pagedStock = await Pagination.PaginateAsync<ProductStockInfo, ProductStockModel>(stockQuery, filter);

            var models = new List<ProductStockModel>();
            foreach (var info in pagedStock.Data)
                models.Add(new ProductStockModel() { Id = info.Id, OnHand = info.OnHand ?? 0 });

            return new PagedList<ProductStockModel>(models)
            {
                PrevCursor = pagedStock.PrevCursor,
                NextCursor = pagedStock.NextCursor,
            };
        }
    }
}
