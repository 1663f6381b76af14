/*
 * Creates a client product order for a user and reports whether it was completed, accepted, put on
 * hold or failed. It rejects the request when ordering is disabled or the model is invalid. It
 * then looks up the user's group, the optional payment method and the host of the user's active
 * session, and builds priced lines through OrderLineCreateAsync, checking each against the
 * client-sent totals. The order is saved in a serializable transaction with events cached. An
 * order accepted at once gets an invoice, points and deposit payments, and delivery marks. After
 * commit, status, invoice and payment events are scheduled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;
using ServerService;
using SharedLib;

namespace Gizmo.Server.Services.Repositories;

public sealed partial class UserOrdersService : IUserOrdersService
{
	public async Task<UserOrderCreateResultModel> UserOrderCreateAsync(int userId, UserOrderModelCreate productOrder, int? paymentMethodId, CancellationToken ct)
	{
		// The source is fixed to Client, so the ordering-enabled check below always applies.
		OrderSource source = OrderSource.Client;

		if (source == OrderSource.Client && !_clientGeneralConfig.CurrentValue.IsOrderingEnabled)
		{
			return new UserOrderCreateResultModel
			{
				Result = OrderResult.Fail,
				FailReason = OrderFailReason.OrderingDisabled
			};
		}

		if (productOrder == null)
		{
			return new UserOrderCreateResultModel
			{
				Result = OrderResult.Fail,
				FailReason = OrderFailReason.InvalidModel
			};
		}

		// A missing or empty line list fails the order, and so does any line with quantity zero or
		// less: a single line with quantity 0 rejects the whole order.
		if (productOrder.OrderLines == null || productOrder.OrderLines.Count() == 0 || productOrder.OrderLines.Where(line => line.Quantity <= 0).Any())
		{
			return new UserOrderCreateResultModel
			{
				Result = OrderResult.Fail,
				FailReason = OrderFailReason.InvalidModel
			};
		}

		using (var cx = _dbContextProvider.GetDbNonProxyContext())
		{
			// Casting to int? makes an unknown user come back as null rather than group 0.
			int? userGroupId = await cx.UsersMember
				.Where(user => user.Id == userId)
				.Select(user => (int?)user.UserGroupId)
				.SingleOrDefaultAsync(ct);

			if (!userGroupId.HasValue)
			{
				return new UserOrderCreateResultModel
				{
					Result = OrderResult.Fail,
					FailReason = OrderFailReason.InvalidSessionId
				};
			}

			// A payment method is looked up only when an id is given; without one the order has no
			// preferred method.
			var paymentMethod = paymentMethodId.HasValue
				? await cx.PaymentMethods
					.Where(method => method.Id == paymentMethodId)
					.Select(method => new { method.IsEnabled, method.Options, method.Id })
					.FirstOrDefaultAsync(ct)
				: null;

			if (paymentMethodId.HasValue && paymentMethod == null)
			{
				return new UserOrderCreateResultModel
				{
					Result = OrderResult.Fail,
					FailReason = OrderFailReason.InvalidPaymentMethod
				};
			}

			// SingleOrDefaultAsync yields null when the user has no active session, leaving the
			// order without a host, and throws if more than one session matches.
			int? hostId = await cx.Sessions
				.Where(session => session.UserId == userId && session.State.HasFlag(SessionState.Active))
				.Select(session => (int?)session.HostId)
				.SingleOrDefaultAsync(ct);

			var productOrderEntity = new ProductOrder
			{
				HostId = hostId,
				UserId = userId,
				PreferedPaymentMethodId = paymentMethodId,
				Source = source,
				UserNote = productOrder.UserNote
			};

			var lines = new List<ProductOL>();

			foreach (var orderLine in productOrder.OrderLines)
			{
				// One product can produce several lines: a priced line plus lines flagged
				// IsNonBillable.
				IEnumerable<ProductOL> createdLines = await OrderLineCreateAsync(orderLine.ProductId, null, userId, userGroupId.Value, orderLine.Quantity, orderLine.PayType, null, cx, ct);

				List<ProductOLExtended> nonBillableItemLines = createdLines.OfType<ProductOLExtended>()
					.Where(line => line.IsNonBillable)
					.ToList();

				// The first line that is not non-billable is taken as the priced line for the
				// check below.
				ProductOL createdLine = createdLines.Where(line => !nonBillableItemLines.Contains(line as ProductOLExtended)).FirstOrDefault();

				// Any difference in total, points total or points award from the client's figures
				// aborts the whole order before anything is saved, reporting only this line's Guid
				// as ChangedPrice.
				if (createdLine.Total != orderLine.Total || createdLine.PointsTotal != orderLine.PointsTotal || createdLine.PointsAward != orderLine.PointsAwardTotal)
				{
					return new UserOrderCreateResultModel
					{
						Result = OrderResult.Fail,
						FailReason = OrderFailReason.InvalidPhysicalItemPrice,
						OrderLines = new List<UserOrderLineCreateResultModel>
						{
							new UserOrderLineCreateResultModel
							{
								Guid = orderLine.Guid,
								Result = UserProductAvailabilityCheckResult.ChangedPrice
							}
						}
					};
				}

				lines.AddRange(createdLines);
			}

			List<ProductOLExtended> nonBillableLines = lines.OfType<ProductOLExtended>()
				.Where(line => line.IsNonBillable)
				.ToList();

			List<ProductOL> billableLines = lines.Where(line => !nonBillableLines.Contains(line as ProductOLExtended)).ToList();

			// Each billable line is followed by the non-billable lines whose ParentLine is that
			// line; non-billable lines without such a parent are not attached.
			foreach (var item in billableLines)
			{
				productOrderEntity.OrderLines.Add(item);
				productOrderEntity.OrderLines.UnionWith(nonBillableLines.Where(line => line.ParentLine == item));
			}

			// Totals sum only billable lines, and DefaultIfEmpty gives zero for an empty list.
			productOrderEntity.Total = billableLines.Select(line => line.Total).DefaultIfEmpty().Sum();
			productOrderEntity.SubTotal = billableLines.Select(line => line.SubTotal).DefaultIfEmpty().Sum();
			productOrderEntity.Tax = billableLines.Select(line => line.Tax).DefaultIfEmpty().Sum();
			productOrderEntity.PointsTotal = billableLines.Select(line => line.PointsTotal).DefaultIfEmpty().Sum();

			decimal total = productOrderEntity.Total;
			int pointsTotal = productOrderEntity.PointsTotal;
			// Payment method id -3 sets isDeposit; the same id is passed as the method of the
			// deposit payment below.
			bool isDeposit = paymentMethodId.GetValueOrDefault() == -3;

			bool hasProducts = lines.Where(line => !nonBillableLines.Contains(line as ProductOLExtended))
				.OfType<ProductOLProduct>()
				.Any();

			// Orders without product lines are accepted at once when paid by deposit or free: a
			// total of 5 paid with -3 is accepted now, while any product line keeps the order on
			// hold.
			bool deliverNow = !hasProducts && (isDeposit || total == decimal.Zero);

			OrderResult result = OrderResult.OnHold;
			OrderFailReason failReason = OrderFailReason.Unknown;

			try
			{
				// Cached events are raised only after commit; if an exception occurs,
				// RaiseEventCache is skipped.
				cx.IsEventsCached = true;

				using (var transaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
				{
					productOrderEntity.Status = deliverNow ? OrderStatus.Accepted : OrderStatus.OnHold;
					cx.Orders.Add(productOrderEntity);
					// The first save assigns the order's Id before the invoice is built from it.
					await cx.SaveChangesAsync(ct);

					if (productOrderEntity.Status == OrderStatus.Accepted)
					{
						Invoice orderInvoice = await InvoiceCreateFromExistingOrderWithoutPaymentsAsync(productOrderEntity, cx, false, false, ct);

						if (pointsTotal > 0)
						{
							// Points are charged with method -4 for the full points total; a
							// shortfall throws and is mapped in the catch.
							await Service.Current.InvoicePaymentWithinTransactionAsync(orderInvoice.Id, pointsTotal, pointsTotal, -4, cx, false, true);
						}

						if (total > decimal.Zero && isDeposit)
						{
							await Service.Current.InvoicePaymentWithinTransactionAsync(orderInvoice.Id, total, total, -3, cx, false, true);
						}

						if (deliverNow)
						{
							DateTime currentTime = InternalDate.Now;

							productOrderEntity.IsDelivered = true;
							productOrderEntity.DeliveredTime = currentTime;
							cx.Entry(productOrderEntity).Property(e => e.IsDelivered).IsModified = true;
							cx.Entry(productOrderEntity).Property(e => e.DeliveredTime).IsModified = true;

							productOrderEntity.OrderLines.ToList().ForEach(line =>
							{
								line.IsDelivered = true;
								line.DeliveredTime = currentTime;
							});

							// The order is marked Completed only when the invoice has nothing
							// outstanding.
							if (orderInvoice.Outstanding <= decimal.Zero)
							{
								productOrderEntity.Status = OrderStatus.Completed;
								cx.Entry(productOrderEntity).Property(e => e.Status).IsModified = true;
							}
						}

						// A second save persists the delivery marks and status set above.
						await cx.SaveChangesAsync(ct);
					}

					transaction.Commit();

					switch (productOrderEntity.Status)
					{
						case OrderStatus.Completed:
							result = OrderResult.Completed;
							break;
						case OrderStatus.Accepted:
							result = OrderResult.Accepted;
							break;
						default:
							result = OrderResult.OnHold;
							break;
					}
				}

				cx.RaiseEventCache();
			}
			catch (Exception ex)
			{
				// The transaction ends without Commit. Shortages of money, deposit or points
				// become InsufficientMoney. Other codes of those exception types leave Unknown and
				// are not logged.
				result = OrderResult.Fail;

				if (ex is DepositException depositException)
				{
					if (depositException.ErrorCode == DepositExceptionErrorCode.NotEnoughToWithdraw)
						failReason = OrderFailReason.InsufficientMoney;
				}
				else if (ex is PaymentException paymentException)
				{
					if (paymentException.ErrorCode == PaymentExceptionErrorCode.InsufficientFunds)
						failReason = OrderFailReason.InsufficientMoney;
				}
				else if (ex is PointTransactionException pointTransactionException)
				{
					if (pointTransactionException.ErrorCode == PointTransactionExceptionErrorCode.NotEnoughPoints)
						failReason = OrderFailReason.InsufficientMoney;
				}
				else
				{
					_logger.LogError(ex, "Error creating user order.");
				}
			}

			if (result != OrderResult.Fail)
			{
				// Events are scheduled only for orders that did not fail.
				Service.Current.ScheduleManagerEvent(new OrderStatusChangeEventArgs(userId, productOrderEntity.Id, productOrderEntity.Status, null));

				// An invoice exists only when the order was accepted at once, so on-hold orders
				// raise only the status event.
				Invoice invoice = productOrderEntity.Invoices.FirstOrDefault();
				if (invoice != null)
				{
					Service.Current.ScheduleManagerEvent(new OrderInvoicedEventArgs(productOrderEntity.Id, userId, invoice.Id));

					invoice.InvoicePayments
						.Select(payment => new OrderInvoicePaymentEventArgs(productOrderEntity.Id, invoice.Id, payment.Id))
						.ToList()
						.ForEach(Service.Current.ScheduleManagerEvent);
				}
			}

			return new UserOrderCreateResultModel
			{
				Result = result,
				FailReason = failReason
			};
		}
	}
}
