/*
 * Decides whether a product can be ordered and how much stock allows, taking the OnHand of the
 * highest-Id stock transaction as current stock. Both stock methods branch the same way: products
 * without DecreaseStock skip stock, bundles that calculate stock and do not draw from another
 * product are judged part by part, and any other product reads stock from itself or, with
 * IncreaseStockProduct, from its linked stock product scaled by StockProductAmount.
 * DemandCheckIfUserCanOrderProduct turns the availability result into a throwing guard.
 */
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;


using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;

using Microsoft.Extensions.DependencyInjection;

using SharedLib;

namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IUserOrdersService))]
public sealed partial class UserOrdersService :
    IUserOrdersService
{
    /// <summary>
    /// Delegates to GetUserProductAvailabilityCheckResult and throws ArgumentException when the
    /// product is reported unavailable, so callers can use it as a precondition before ordering.
    /// </summary>
    public async Task DemandCheckIfUserCanOrderProduct(DefaultDbContext cx, int productId, CancellationToken ct)
    {
        if (!(await GetUserProductAvailabilityCheckResult(cx, productId, ct)).IsAvailable)
        {
            throw new ArgumentException("Cant order unavailable product");
        }
    }

    /// <summary>
    /// Returns the largest amount stock allows, or null when the product is not stock-tracked, when
    /// a bundle has no stock-tracked parts, or when a linked stock product has a non-positive
    /// StockProductAmount.
    /// </summary>
    public async Task<decimal?> GetDefaultProductOrderAmount(DefaultDbContext cx, int productId, CancellationToken ct)
    {
        var product = await cx.DemandFindEntityAsync<ProductBase>(productId, ct);
        if (!product.StockOptions.HasFlag(StockOptionType.DecreaseStock))
        {
            return null;
        }

        // Only bundles with stock calculation on, which do not point at a separate stock product,
        // are computed from their parts; other bundles fall through to the single-product path
        // below.
        if (product is ProductBundle bundle && !bundle.BundleStockOptions.HasFlag(BundleStockOptionType.NoStockCalculation)
            && bundle?.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct) is not true)
        {
            var productBundlesQry = cx
                .BundleProducts
                .Where(x => x.ProductBundleId == bundle.Id)
                .Where(x => x.Product.StockOptions.HasFlag(StockOptionType.DecreaseStock))
                .Select(bundleProduct =>
                    new
                    {
                        IsTargetDifferent = bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct),
                        StockProductAmount = bundleProduct.Product.StockProductAmount,
                        Multiplier = bundleProduct.Quantity,
                        OnHand = bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct) ? bundleProduct.Product.StockProduct.StockTransactions.OrderByDescending(x => x.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0
                                : bundleProduct.Product.StockTransactions.OrderByDescending(x => x.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0,
                    }
                );
            var productBundles = await productBundlesQry.ToListAsync(ct);
            if (productBundles.Count == 0)
            {
                return null;
            }

            // Each part gives how many whole bundles it can supply, and the smallest wins.
            // Example: part A with quantity 2 and 7 on hand gives 3; part B with quantity 1
            // drawing from a stock product with amount 0.5 and 4 on hand gives 8; the result is 3.
            // A non-positive quantity, amount or stock makes that part 0.
            return productBundles.Select(stock => stock.IsTargetDifferent
                    ? stock.Multiplier <= 0 || stock.StockProductAmount <= 0 || stock.OnHand <= 0 ? 0
                        : (int)(stock.OnHand / stock.StockProductAmount / stock.Multiplier)
                    : stock.Multiplier <= 0 || stock.OnHand <= 0 ? 0
                        : (int)(stock.OnHand / stock.Multiplier))
                .ToList()
                .Min();
        }
        // With IncreaseStockProduct the stock is read from the linked product, and one unit of
        // this product is counted as StockProductAmount of it.
        var targetProductId = productId;
        decimal? qtyDivider = null;
        if (product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct))
        {
            if (!product.StockProductId.HasValue)
            {
                throw new ArgumentNullException(nameof(product.StockProductId));
            }

            targetProductId = product.StockProductId.Value;
            qtyDivider = product.StockProductAmount;
        }


        // With no transactions for the target product, stock on hand counts as 0.
        var stockOnHand = (await cx
                .StockTransactions
                .OrderByDescending(x => x.Id)
                .Where(x => x.ProductId == targetProductId)
                .Select(x => (decimal?)x.OnHand)
                .FirstOrDefaultAsync(ct)
            ) ?? 0;

        if (qtyDivider.HasValue)
        {
            // Not truncated, unlike the bundle path: 5 on hand with amount 2 returns 2.5.
            return !(qtyDivider <= 0)
                ? (stockOnHand / qtyDivider)
                : null;
        }

        return stockOnHand;
    }

    /// <summary>
    /// Only the single-product path fills ProductStockOnHand; bundle and non-stock results leave it
    /// at its default.
    /// </summary>
    public async Task<UserProductAvailabilityCheckResult> GetUserProductAvailabilityCheckResult(DefaultDbContext cx, int productId, CancellationToken ct)
    {
        var result = new UserProductAvailabilityCheckResult
        {
            ProductId = productId,
            IsAvailable = false,
        };
        var product = await cx.DemandFindEntityAsync<ProductBase>(productId, ct);
        if (!product.StockOptions.HasFlag(StockOptionType.DecreaseStock))
        {
            //All those products are available because they don't have a stock
            result.IsAvailable = true;
            return result;
        }

        if (product is ProductBundle bundle && !bundle.BundleStockOptions.HasFlag(BundleStockOptionType.NoStockCalculation)
            && bundle?.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct) is not true)
        {
            // StockProductAmount is only read when IsTargetDifferent is true, so what it holds for
            // other parts does not affect the check.
            var productBundlesQry = cx
                .BundleProducts
                .Where(x => x.ProductBundleId == bundle.Id)
                .Where(x => x.Product.StockOptions.HasFlag(StockOptionType.DecreaseStock))
                .Select(bundleProduct =>
                    new
                    {
                        IsTargetDifferent = bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct),
                        StockProductAmount = bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct)
                            ? bundleProduct.Product.StockProductAmount
                            : (bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct) ? bundleProduct.Product.StockProduct.StockTransactions.OrderByDescending(x => x.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0
                            : bundleProduct.Product.StockTransactions.OrderByDescending(x => x.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0),
                        Multiplier = (int?)bundleProduct.Quantity,
                        OnHand = bundleProduct.Product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct) ? bundleProduct.Product.StockProduct.StockTransactions.OrderByDescending(x => x.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0
                            : bundleProduct.Product.StockTransactions.OrderByDescending(x => x.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0,
                    }
                );
            var productBundles = await productBundlesQry.ToListAsync(ct);
            // A bundle with no stock-tracked parts is reported unavailable here, while
            // GetDefaultProductOrderAmount returns null for it.
            if (productBundles.Count == 0)
            {
                return result;
            }

            // Each part must have at least the stock one bundle takes. A part with quantity 3 and
            // exactly 3 on hand still makes the bundle available.
            result.IsAvailable = productBundles.All(stock => stock.IsTargetDifferent
                ? stock.OnHand - (stock.Multiplier!.Value * stock.StockProductAmount * 1) >= 0
                : stock.OnHand - (stock.Multiplier!.Value * 1) >= 0);
            return result;
        }

        var targetProductId = productId;
        decimal? qtyDivider = null;
        if (product.StockOptions.HasFlag(StockOptionType.IncreaseStockProduct))
        {
            if (!product.StockProductId.HasValue)
            {
                throw new ArgumentNullException(nameof(product.StockProductId));
            }

            targetProductId = (int)product.StockProductId;
            qtyDivider = product.StockProductAmount;
        }


        var stockOnHand = (await cx
                .StockTransactions
                .OrderByDescending(x => x.Id)
                .Where(x => x.ProductId == targetProductId)
                .Select(x => (decimal?)x.OnHand)
                .FirstOrDefaultAsync(ct)
            ) ?? 0;
        result.ProductStockOnHand = stockOnHand;

        // Any stock above zero is enough; on the linked-product path a fraction counts, so 1 on
        // hand with StockProductAmount 2 gives 0.5 and the product is available.
        result.IsAvailable = !qtyDivider.HasValue ? stockOnHand > 0 : (stockOnHand / qtyDivider) > 0;
        return result;
    }
}
