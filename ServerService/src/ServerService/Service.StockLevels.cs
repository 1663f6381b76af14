/*
 * Keeps product stock as a ledger of StockTransaction rows, where each row stores the OnHand level
 * after it and the row with the highest Id for a product is its current level. StockGet returns
 * that raw level. StockGetLogical also handles products that draw on another product's stock
 * (dividing by StockProductAmount) and bundles (the smallest count any component allows). The
 * three-argument StockTransaction opens a context and a database transaction, then commits or
 * rolls back around the five-argument overload. That overload validates the request, moves the row
 * onto the stock product when one is used, derives the new OnHand from the last row and saves it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using SharedLib;

namespace ServerService
{
	public partial class Service
	{
		public decimal StockGet(int productId)
		{
			using var cx = GetDbNonProxyContext();

			// The product is looked up first so an unknown id fails before the ledger is read; a
			// product with no rows yields 0.
			var product = cx.DemandFind<ProductBase>(productId);

			var stockTransactionGetLast = cx.StockTransactions
				.Where(transaction => transaction.ProductId == productId)
				.OrderByDescending(transaction => transaction.Id)
				.Select(x => (decimal?)x.OnHand)
				.FirstOrDefault();

			return stockTransactionGetLast.GetValueOrDefault();
		}

		/// <inheritdoc/>
		/// <returns>
		/// <para>'<see langword="null"/>' if StockOptions has no stock option.</para>
		/// <para>'<see cref="decimal"/>'-value otherwise.</para>
		/// </returns>
		public decimal? StockGetLogical(int productId)
		{
			using var cx = GetDbNonProxyContext();

			return StockGetLogical(productId, cx);
		}

		private decimal? StockGetLogical(int productId,DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			var targetProductId = productId;

			var targetProduct = cx.DemandFind<ProductBase>(productId);

			bool unlimited = targetProduct.StockOptions.HasFlag(StockOptionType.UnlimitedStock);

			decimal? unlimitedAmount = null;

			// A product without the UnlimitedStock flag has no logical stock and gets null.
			if (!unlimited)
			{
				return null;
			}

			if(targetProduct is ProductBundle bundle)
			{
				// A bundle takes this path only when neither flag is set; otherwise it falls
				// through to the single-product path below, using its own or its stock product's
				// rows.
				if (!bundle.BundleStockOptions.HasFlag(BundleStockOptionType.UseBundleProductsStock)
					&& !bundle.StockOptions.HasFlag(StockOptionType.UseStockTransactionsOfAnotherProduct))
				{
					var products = cx.BundleProducts
						.Where(x => x.ProductBundleId == bundle.Id)
						.Where(x => x.Product.StockOptions.HasFlag(StockOptionType.UnlimitedStock))
						.Select(x => new
						{
							IsTargetDifferent = x.Product.StockOptions.HasFlag(StockOptionType.UseStockTransactionsOfAnotherProduct),
							StockProductAmount = x.Product.StockProductAmount,
							Multiplier = x.Quantity,
							OnHand = x.Product.StockOptions.HasFlag(StockOptionType.UseStockTransactionsOfAnotherProduct)
								? (x.Product.StockProduct.StockTransactions.OrderByDescending(trx => trx.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0)
								: (x.Product.StockTransactions.OrderByDescending(trx => trx.Id).Select(trx => (decimal?)trx.OnHand).FirstOrDefault() ?? 0)
						})
						.ToList();

					if (products.Count == 0)
					{
						return null;
					}

					var calculatedList = products.Select(stock =>
					{
						// Each component gives the whole number of bundles it can fill, e.g.
						// OnHand 10 with Quantity 3 gives (int)3.33 = 3, and a borrowing component
						// with OnHand 20, StockProductAmount 2, Quantity 3 gives 20/2/3 → 3; zero
						// or negative inputs give 0.
						var statement = !stock.IsTargetDifferent
						? (stock.Multiplier > 0 && stock.OnHand > 0) ? (int)(stock.OnHand / stock.Multiplier) : 0
						: stock.Multiplier > 0 && stock.StockProductAmount > 0 && stock.OnHand > 0 ? (int)(stock.OnHand / stock.StockProductAmount / stock.Multiplier) : 0;
						return statement;
					}).ToList();

					// The scarcest component limits the bundle.
					return calculatedList.Min();
				}
			}
			if (targetProduct.StockOptions.HasFlag(StockOptionType.UseStockTransactionsOfAnotherProduct))
			{
				if(!targetProduct.StockProductId.HasValue)
				{
					// Unlike the writer, which throws StockException here, the reader throws
					// ArgumentNullException.
					throw new ArgumentNullException(nameof(targetProduct.StockProductId));
				}
				targetProductId = targetProduct.StockProductId.Value;
				unlimitedAmount = targetProduct.StockProductAmount;
			}
			var stockTransactionGetLast = cx.StockTransactions
				.OrderByDescending(x => x.Id)
				.Where(x => x.ProductId == targetProductId)
				.Select(x => (decimal?)x.OnHand)
				.FirstOrDefault();

			var onHand = stockTransactionGetLast.GetValueOrDefault();

			if (unlimitedAmount.HasValue)
			{
				// A non-positive StockProductAmount yields null rather than a division by zero.
				if (unlimitedAmount <= 0)
				{
					return null;
				}
				else
				{
					// This division is not truncated, e.g. onHand 10 and StockProductAmount 4 give
					// 2.5.
					return onHand / unlimitedAmount.Value;
				}
			}

			return onHand;
		}

		private StockTransaction StockTransactionGetLast(int productId, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			var targetProduct = cx.DemandFind<ProductBase>(productId);
			
			// AsNoTracking returns a detached row, so the caller only reads it.
			var lastTransaction = cx.StockTransactions.AsNoTracking().Where(transaction => transaction.ProductId == productId)
				.OrderByDescending(transaction => transaction.Id)
				.FirstOrDefault();
			return lastTransaction;
		}

		/// <exception cref="ArgumentOutOfRangeException">Thrown when type is In, Out or Write and amount is 0.</exception>
		/// <exception cref="RowNotFoundException">Thrown when ProductBase not found.</exception>
		/// <exception cref="StockException">
		/// <para>Thrown when selected ProductBase doesn't have StockOption or ProductBase have UseStockTransactionsOfAnotherProduct, 
		/// while 'targetProduct.StockProductAmount' is equal or less than 0 or
		/// 'targetProduct.StockProductId' is null.</para>
		/// </exception>
		private StockTransaction StockTransaction(int productId, decimal amount, StockTransactionType type)
		{
			using var cx = GetDbNonProxyContext();
			// Everything the inner overload saves through cx, including any work in
			// EnsureRegisterAndShift, is committed or rolled back as one unit.
			using var transaction = cx.Database.BeginTransaction();
			try
			{
				var stockTransaction = StockTransaction(productId, amount, type, cx);
				transaction.Commit();
				return stockTransaction;
			}
			catch
			{
				transaction.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Creates a stock transaction and adds it to the database context.
		/// </summary>
		/// <param name="ensureShift">Create a shift and register if it doesn't exist.</param>
		/// <exception cref="ArgumentOutOfRangeException">Thrown when type is In, Out or Write and amount is 0.</exception>
		/// <exception cref="StockException">
		/// <para>Thrown when selected ProductBase doesn't have StockOption or ProductBase have UseStockTransactionsOfAnotherProduct, 
		/// while 'targetProduct.StockProductAmount' is equal or less than 0 or
		/// 'targetProduct.StockProductId' is null.</para>
		/// </exception>
		/// <exception cref="RowNotFoundException">Thrown when ProductBase not found.</exception>
		private StockTransaction StockTransaction(int productId, decimal amount, StockTransactionType type, DefaultDbContext cx, bool ensureShift = true)
		{
			ThrowIfContextIsNull(cx);

			var productBase = cx.DemandFind<ProductBase>(productId);
			// Order, StockTakingExcess and StockTakingAppending may carry a zero amount; the other
			// three types may not.
			if ((type == StockTransactionType.In || type == StockTransactionType.Out || type == StockTransactionType.Write) && amount == decimal.Zero)
			{
				throw new ArgumentOutOfRangeException(nameof(amount));
			}
			if((type == StockTransactionType.In || type == StockTransactionType.Out || type == StockTransactionType.StockTakingAppending) && !productBase.StockOptions.HasFlag(StockOptionType.UnlimitedStock))
			{
				throw new StockException(StockExceptionErrorCodes.NoStockOption);
			}
			// The sign is dropped because the switch below takes the direction from type.
			amount = Math.Abs(amount);
			var targetProductId = productId;

			decimal? sourceProductAmount = null;

			int? sourceProductId = null;

			decimal? sourceProductTargetAmount = null;

			decimal sourceProductOnHand = decimal.Zero;

			decimal? targetProductStockProductAmount = null;

			ProductBase sourceProduct = null;

			// For a product that uses another product's stock, the row is written against the
			// stock product and the requested product is kept as the source.
			if (productBase.StockOptions.HasFlag(StockOptionType.UseStockTransactionsOfAnotherProduct))
			{
				if(productBase.StockProductAmount <= decimal.Zero)
				{
					throw new StockException(StockExceptionErrorCodes.InvalidAmountOfOtherProduct);
				}

				if(!productBase.StockProductId.HasValue)
				{
					throw new StockException(StockExceptionErrorCodes.NullProductId);
				}
				targetProductId = productBase.StockProductId.Value;
				sourceProductId = productId;
				sourceProduct = cx.DemandFind<ProductBase>(targetProductId);
				if(!sourceProduct.StockOptions.HasFlag(StockOptionType.UnlimitedStock))
				{
					throw new StockException(StockExceptionErrorCodes.NoStockOption);
				}
			}

			var stockTransactionGetLast = StockTransactionGetLast(targetProductId, cx);

			var onHand = stockTransactionGetLast?.OnHand ?? decimal.Zero;

			if (sourceProduct is not null)
			{
				sourceProductAmount = amount;
				// Source units become stock-product units, e.g. StockProductAmount 2 and amount 3
				// give 6; with onHand 10 the source's current level is 10/2 = 5.
				amount = productBase.StockProductAmount * amount;

				sourceProductTargetAmount = onHand / productBase.StockProductAmount;
			}

			var stockTransaction = new StockTransaction();

			if (ensureShift)
			{
				// When ensureShift is false, RegisterId and ShiftId keep their defaults.
				var (RegisterId, ShiftId) = EnsureRegisterAndShift(cx);
				stockTransaction.RegisterId = RegisterId;
				stockTransaction.ShiftId = ShiftId;
			}

			switch (type)
			{
				case StockTransactionType.StockTakingAppending:
					// Stock taking replaces the level with the counted amount instead of adjusting
					// it.
					onHand = amount;

					targetProductStockProductAmount = sourceProductAmount ?? null;
					break;
				case StockTransactionType.StockTakingExcess:
				case StockTransactionType.In:
					onHand = onHand + amount;

					// With a source product, In of 3 on a level of 5 gives SourceProductOnHand 8;
					// without one, the null operands make it null.
					targetProductStockProductAmount = sourceProductTargetAmount + sourceProductAmount ?? (decimal?)null;
					break;
				case StockTransactionType.Write:
				case StockTransactionType.Out:
				case StockTransactionType.Order:
					onHand = onHand - amount;

					targetProductStockProductAmount = sourceProductTargetAmount - sourceProductAmount ?? (decimal?)null;

					break;
				// Other types leave onHand at the last recorded level, so the row repeats it.
				default:
					break;
			}

			stockTransaction.Type = type;
			stockTransaction.ProductId = targetProductId;
			stockTransaction.Amount = amount;
			stockTransaction.OnHand = onHand;
			stockTransaction.SourceProductId = sourceProductId;
			stockTransaction.SourceProductAmount = sourceProductAmount;
			stockTransaction.SourceProductOnHand = targetProductStockProductAmount;

			cx.StockTransactions.Add(stockTransaction);

			// Saving here makes the row visible to the next StockTransactionGetLast on the same
			// context, though inside the outer transaction it is not committed until Commit.
			cx.SaveChanges();

			return stockTransaction;
		}
	}
}
