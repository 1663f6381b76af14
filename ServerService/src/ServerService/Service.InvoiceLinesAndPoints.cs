/*
 * Extends the Service partial class with invoice line creation, stock deduction rules,
 * purchase-option checks, loyalty point awards and invoice payment and refund queries. Protected
 * helpers take the caller's DefaultDbContext, throw when it is null and leave saving to the
 * caller, except for the points award, which saves itself. Public methods open their own context,
 * materialize results with ToList or a scalar overload, then dispose it. Purchase checks prefer an
 * enabled per-user-group price row and fall back to the product's own settings.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using ServerService.Reporting;

namespace ServerService
{
    public partial class Service : 
        IReportsService,
        IBackupService,
        ISettingsService, 
        IDBRepository, 
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IApplicationExecutablesRepository,
        IProductsRepository,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService,
        IGizmoDbContextProvider
    {
		/// <summary>
		/// Returns a deferred Select, so no line is built until the caller enumerates the result,
		/// and enumerating it twice builds each line twice. The null checks still run at call time
		/// because the method is not an iterator.
		/// </summary>
		protected IEnumerable<InvoiceLine> InvoiceLineCreate(Invoice entity, IEnumerable<ProductOL> entitySet, DefaultDbContext cx, bool ensureShift = true)
		{
			ThrowIfContextIsNull(cx);
			ThrowIfEntitySetNull(entitySet);

			return entitySet.Select(
				(orderLine) =>
				{
					var line = this.InvoiceLineCreate(entity, orderLine, cx, ensureShift);
					return line;
				}
				);
		}

		/// <summary>
		/// Returns the stock transaction for an ordered product, or null when no stock should move.
		/// Quantity must be positive. For a bundle ordered directly, stock moves only if it deducts
		/// from the bundle or is virtual. For an item ordered as part of a bundle, stock moves only
		/// if that bundle is tracked, does not deduct from the bundle and is not virtual. For
		/// example, a tracked bundle with DeductFromBundle set moves its own stock, while its lines
		/// return null.
		/// </summary>
		protected StockTransaction ProductProcessStock(int productId, int? bundleId, decimal quantity,
	DefaultDbContext cx, bool ensureShift = true)
		{
			ThrowIfContextIsNull(cx);
			if (quantity <= 0)
			{
				throw new System.ArgumentException(nameof(quantity));
			}

			var productEntity = cx.DemandFind<ProductBase>(productId);
			ProductBundle bundle = null;

			if (bundleId.HasValue)
			{
				bundle = cx.DemandFind<ProductBundle>(bundleId.Value);
			}

			if (productEntity is ProductBundle productBundle)
			{
				//bundle:
				if (!productBundle.BundleStockOptions.HasFlag(BundleStockOptionType.DeductFromBundle) && !productBundle.StockOptions.HasFlag(StockOptionType.Virtual))
					return null;
			}
			else if (bundle != null)
			{
				//bundle line:
				if (!bundle.StockOptions.HasFlag(StockOptionType.Tracked) || bundle.BundleStockOptions.HasFlag(BundleStockOptionType.DeductFromBundle) || bundle.StockOptions.HasFlag(StockOptionType.Virtual))
					return null;
			}
            //tracked?
			if (productEntity.StockOptions.HasFlag(StockOptionType.Tracked))
			{
				return this.StockTransaction(productId, quantity, StockTransactionType.Order, cx, ensureShift);
			}
			return null;
		}

		/// <summary>
		/// True when the effective purchase option is CashOnly. Without a user the product's option
		/// decides. With a user, an enabled price row for the product and the user's group
		/// overrides it. SingleOrDefault throws if more than one such row matches.
		/// </summary>
		protected bool ProductMixedModeRequired(int? userId, int productId, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			var product = cx.DemandFind<ProductBase>(productId);

			if (!userId.HasValue)
				return product.PurchaseOptions == PurchaseOptionType.CashOnly;

			var user = cx.DemandFind<UserMember>(userId.Value);
			var userGroupId = user.UserGroupId;

			var productUserConfig = cx.ProductUserPrices
				.Where(price => price.IsEnabled)
                .Where(price => price.ProductId == productId && price.UserGroupId == userGroupId)
                .Select(price => price.PurchaseOptions)
                .SingleOrDefault();

			if (productUserConfig != null)
			{
				return productUserConfig == PurchaseOptionType.CashOnly;
			}
			else
				return product.PurchaseOptions == PurchaseOptionType.CashOnly;
		}

		/// <summary>
		/// Same resolution as the mixed-mode check, but the result also requires a points price
		/// above zero, and a null points price counts as zero. For example, a CashOnly group row
		/// with a points price of 50 gives true, and the same row with a null points price gives
		/// false. The group row supplies both values together.
		/// </summary>
		protected bool ProductPointsRequired(int? userId, int productId, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			var product = cx.DemandFind<ProductBase>(productId);

			if (!userId.HasValue)
			{
				var result = product.PurchaseOptions == PurchaseOptionType.CashOnly && (product.PointsPrice ?? 0) > 0;
				return result;
			}
            var user = cx.DemandFind<UserMember>(userId.Value);
            var userGroupId = user.UserGroupId;

            var productUserConfig = cx.ProductUserPrices
                .Where(price => price.IsEnabled)
                .Where(price => price.ProductId == productId && price.UserGroupId == userGroupId)
                .Select(price => new { price.PurchaseOptions, price.PointsPrice })
                .SingleOrDefault();
			if (productUserConfig != null)
			{
				return productUserConfig.PurchaseOptions == PurchaseOptionType.CashOnly && (productUserConfig.PointsPrice ?? 0) > 0;
			}
			else
			{
                return product.PurchaseOptions == PurchaseOptionType.CashOnly && (product.PointsPrice ?? 0) > 0;
            }

		}

		/// <summary>
		/// Blocks the calling thread until the async award completes.
		/// </summary>
		protected void InvoiceAwardPoints(int invoiceId, DefaultDbContext cx, bool ensureShift = true)
		{
			this.InvoiceAwardPointsAsync(invoiceId, cx, ensureShift).GetAwaiter().GetResult();
		}
		protected async Task InvoiceAwardPointsAsync(int invoiceId, DefaultDbContext cx, bool ensureShift = true, CancellationToken ct= default)
		{
			ThrowIfContextIsNull(cx);

			// Selects only this invoice's lines that award points and are not yet linked to a
			// points transaction, so lines already awarded and saved are skipped on a repeat call.
			var invoiceLinesAS = await cx.InvoiceLines
						.Where(x => x.InvoiceId == invoiceId)
						.Where(x => x.PointsTransactionId == null)
						.Where(x => x.PointsAward > 0)
						.ToListAsync(ct);
			foreach (var orderLineAS in invoiceLinesAS)
			{
				// Each line's UserId is cast to int, so every selected line needs a user. Each
				// transaction is saved as it is created.
				orderLineAS.PointsTransaction = await this.PointsTransactionAsync(
					(int)orderLineAS.UserId, 
					orderLineAS.PointsAward, 
					LoyalityPointsTransactionType.AwardPurchase,
					cx, 
					saveChanges: true,
					ensureShift: ensureShift, ct: ct);
			}
			// Persists the new PointsTransaction links on the lines.
			await cx.SaveChangesAsync(ct);
		}

		public IEnumerable<Invoice> InvoiceGetOutstanding(int userId)
		{
			using (var cx = GetDbNonProxyContext())
			{
				// ToList runs the query before the context is disposed.
				return cx.Invoices
					.Where(x => x.UserId == userId && x.Status == InvoiceStatus.OUTSTANDING)
					.ToList<Invoice>();
			}
		}

        public IEnumerable<Invoice> InvoiceGetOutstanding()
        {
			using (var cx = GetDbNonProxyContext())
			{
				return cx.Invoices.Where(x => x.Status == InvoiceStatus.OUTSTANDING)
					.ToList<Invoice>();
			}
		}

        /// <summary>
        /// Returns the invoice payments, with their payments, that match the filter.
        /// </summary>
        /// <param name="filter">
        /// 
        /// Filter e = new Filter("Status", InvoiceStatus.OUTSTANDING, FilterOperator.IsEqualTo);
        /// Filter e2 = new Filter("DateCreated",DateTime.Now.AddDays(-3) , FilterOperator.IsGreaterThenOrEqualTo);
        /// </param>
        /// <returns></returns>
        public IEnumerable<InvoicePayment> InvoicePaymentGet(IEnumerable<Filter> filter)
        {
            // Compiling to a Func makes the Where below run in memory, on every invoice payment
            // loaded with its Payment, rather than in the database.
            Func<InvoicePayment, bool> FilterFunc = filter.GetExpression<InvoicePayment>().Compile();
            using (var cx = GetDbNonProxyContext())
            {
                return cx.InvoicePayments.AsNoTracking().Include(x => x.Payment)
                    .Where(FilterFunc).ToList<InvoicePayment>();
            }
        }

		/// <summary>
		/// Lists refunds for the invoice. When there are none, the first void record is returned as
		/// a single row with zero amount, method id -999 and the localized no-refund text. The
		/// result is empty if neither exists.
		/// </summary>
		public IEnumerable<RefundDTO> InvoiceRefundGet(int invoiceId)
		{
			int NO_REFUND_ID = -999;
			using (var cx = this.GetDbNonProxyContext())
			{
				var noRefundLiteral = this.ResourceManager.GetString("REPORTS_NO_REFUND");
				var dto = cx.InvoicePaymentRefund
					.AsNoTracking().Where(a => a.InvoiceId == invoiceId)
					.Select(refund => new RefundDTO
					{
						CreatedTime = refund.CreatedTime,
						OperatorId = refund.CreatedById,
						OperatorName = refund.CreatedBy.Username,
						RegisterId = refund.RegisterId,
						RegisterName = refund.Register.Name,
						RefundedAmount = refund.Amount,
						RefundMethodId = refund.RefundMethodId,
						RefundMethodName = refund.RefundMethod.Name,
					}
					).ToList();
				if (dto.Count == 0)
				{
					var refund2 = cx.InvoiceVoids
						.AsNoTracking().Where(a => a.InvoiceId == invoiceId)
						.Select(p => new RefundDTO
						{
							CreatedTime = p.CreatedTime,
							OperatorId = p.CreatedById,
							OperatorName = p.CreatedBy.Username,
							RegisterId = p.RegisterId,
							RegisterName = p.Register.Name,
							RefundedAmount = 0,
							RefundMethodId = NO_REFUND_ID,
							RefundMethodName = noRefundLiteral
						})
						.FirstOrDefault();
					// With neither refunds nor a void, the list stays empty.
					if (refund2 != null )
					   dto.Add(refund2);
				}
				return dto;
			}

		}
		/// <summary>
		/// Opens a context and delegates to the context overload for one payment method's total.
		/// </summary>
		public decimal InvoiceGetPaymentsTotal(int invoiceId, int paymentMethod)
        {
			using (var cx = this.GetDbContext())
			{
				return InvoiceGetPaymentsTotal(invoiceId, paymentMethod, cx);
			}
        }
		
		public decimal InvoiceGetPaymentsTotal(int invoiceId)
		{
			using (var cx = this.GetDbNonProxyContext())
			{
				return InvoiceGetPaymentsTotal(invoiceId, cx);
			}

		}

        public decimal InvoiceGetOutstandingPoints(int invoiceId)
        {
			using (var cx = this.GetDbNonProxyContext())
			{
				// Passes the fixed method code -4 to the shared outstanding-total overload. The
				// plain outstanding total below passes -1.
				return this.InvoiceGetOutstandingTotal(invoiceId, -4, cx);
			}
        }

		public decimal InvoiceGetOutstandingTotal(int invoiceId)
		{
			using (var cx = this.GetDbNonProxyContext())
			{
				return this.InvoiceGetOutstandingTotal(invoiceId, -1, cx);
			}
		}

		/// <summary>
		/// Wraps a single payment in a list for the list overload. It returns null if that overload
		/// yields nothing and throws if it yields more than one payment.
		/// </summary>
		public InvoicePayment InvoicePayment(int invoiceId, decimal amount, decimal amountReceived, int paymentMethod)
		{
			List<Payment> paymentsList = new List<Payment>(){
					new Payment()
					{
						PaymentMethodId = paymentMethod,
						Amount = amount,
						AmountReceived = amountReceived,
					}
				};
			return this.InvoicePayment(invoiceId, paymentsList).SingleOrDefault<InvoicePayment>();
		}

    }
}
