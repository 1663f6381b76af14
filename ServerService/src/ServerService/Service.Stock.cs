/*
 * Records one stock movement for a product together with the resulting on-hand quantity, and saves
 * it at once. A product may book its stock against another product. In that case the movement is
 * scaled by the product's StockProductAmount and stored on the target product, while the source
 * product's own amount and on-hand are kept in source units. On hand carries forward from the last
 * transaction of whichever product holds the stock.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;

using SharedLib;

using System;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService;


public partial class Service
{
    private async Task<StockTransaction> StockTransactionAsync(int productId, decimal amount, StockTransactionType type, DefaultDbContext cx, bool ensureShift = true, CancellationToken ct = default)
    {
        ThrowIfContextIsNull(cx);

        ProductBase product = await cx.DemandFindEntityAsync<ProductBase>(productId, default);

        // Add, Remove and Sale reject a zero amount; Set and Return accept it.
        if ((type is StockTransactionType.Add or StockTransactionType.Remove or StockTransactionType.Sale) && amount == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        // Only Add, Remove and Set require stock to be enabled on the product itself; Sale and
        // Return skip this check.
        if (type is StockTransactionType.Add or StockTransactionType.Remove or StockTransactionType.Set)
        {
            if (!product.StockOptions.HasFlag(StockOptionType.EnableStock)) { throw new StockException(StockExceptionErrorCodes.StockNotEnabled); }
        }

        // The sign is dropped and the direction comes from the type alone, so -5 and 5 both mean
        // five units.
        amount = Math.Abs(amount);

        int stockProductId = productId;
        int? sourceProductId = null;
        decimal? sourceProductAmount = null;
        decimal? sourceProductLastOnHand = null;
        decimal onHand = 0;
        decimal? sourceProductOnHand = null;
        ProductBase? stockProduct = null;

        if (product.StockOptions.HasFlag(StockOptionType.StockTargetDifferentProduct))
        {
            // For every type, the target needs a positive factor and an id, and the target product
            // must itself have stock enabled.
            if (product.StockProductAmount <= 0) { throw new StockException(StockExceptionErrorCodes.InvalidStockProductAmount); }
            if (product.StockProductId is null) { throw new StockException(StockExceptionErrorCodes.StockProductNotSet); }

            stockProductId = product.StockProductId.Value;
            sourceProductId = productId;
            stockProduct = cx.DemandFind<ProductBase>(stockProductId);

            if (!stockProduct.StockOptions.HasFlag(StockOptionType.EnableStock)) { throw new StockException(StockExceptionErrorCodes.StockNotEnabled); }
        }

        StockTransaction? lastTransaction = StockTransactionGetLast(stockProductId, cx);
        // No earlier transaction counts as 0 on hand.
        decimal lastOnHand = lastTransaction is not null ? lastTransaction.OnHand : 0;

        // With StockProductAmount 6, a Sale of 2 moves 12 units of the target. A target on hand of
        // 30 becomes 18, and the source's on hand, 30 / 6 = 5, becomes 3.
        if (stockProduct is not null)
        {
            sourceProductAmount = amount;
            amount = product.StockProductAmount * amount;
            sourceProductLastOnHand = lastOnHand / product.StockProductAmount;
        }

        StockTransaction transaction = new();

        if (ensureShift)
        {
            var (registerId, shiftId) = EnsureRegisterAndShift(cx);
            transaction.RegisterId = registerId;
            transaction.ShiftId = shiftId;
        }

        // Types not handled below leave onHand at 0 and the source on-hand null.
        switch (type)
        {
            case StockTransactionType.Set:
                // Set takes the scaled amount as the stock product's on hand, and the unscaled
                // amount as the source product's on hand.
                onHand = amount;
                sourceProductOnHand = sourceProductAmount;
                break;

            case StockTransactionType.Add:
            case StockTransactionType.Return:
                onHand = lastOnHand + amount;
                // Without a target product the source fields stay null, because the decimal?
                // arithmetic yields null when either side is null.
                sourceProductOnHand = sourceProductLastOnHand + sourceProductAmount;
                break;

            case StockTransactionType.Remove:
            case StockTransactionType.Sale:
                onHand = lastOnHand - amount;
                sourceProductOnHand = sourceProductLastOnHand - sourceProductAmount;
                break;
        }

        transaction.Type = type;
        transaction.ProductId = stockProductId;
        transaction.Amount = amount;
        transaction.OnHand = onHand;
        transaction.SourceProductId = sourceProductId;
        transaction.SourceProductAmount = sourceProductAmount;
        transaction.SourceProductOnHand = sourceProductOnHand;

        cx.StockTransactions.Add(transaction);
        // Unlike PointsTransactionAsync, this method has no option to defer the save.
        await cx.SaveChangesAsync(ct);

        return transaction;
    }
}
