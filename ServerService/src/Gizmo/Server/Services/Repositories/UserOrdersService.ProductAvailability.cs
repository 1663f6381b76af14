/*
 * Decides whether a user may order a given quantity of a product, returning the first failing
 * reason or Ok. It opens one non-proxy database context and reads the user's group. It then reads
 * a projection of the product's order, stock and purchase-period settings. Checks run in a fixed
 * order: existence and sale flags, the global ordering switch, group and guest restrictions,
 * stock, then date and time windows.
 */
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharedLib;

namespace Gizmo.Server.Services.Repositories
{
public sealed partial class UserOrdersService : IUserOrdersService
{
	/// <summary>
	/// Checks if user can perform a purchase for the selected product.
	/// </summary>
	/// <returns>Purchase availability check result</returns>
    public async Task<UserProductAvailabilityCheckResult> CheckProductAvailabilityAsync(int userId, int productId, int quantity, CancellationToken ct)
	{
		using var context = _dbContextProvider.GetDbNonProxyContext();

		// Projecting to int? makes a missing user yield null instead of 0, so NoUserGroup is
		// returned.
		var userGroupId = context.UsersMember
			.Where(user => user.Id == userId)
			.Select(user => (int?)user.UserGroupId)
			.FirstOrDefault();

		if (!userGroupId.HasValue)
		{
			return UserProductAvailabilityCheckResult.NoUserGroup;
		}

		var product = await context.Products.Where(product => product.Id == productId).Select(product => new
		{
			product.OrderOptions,
			product.StockOptions,
			PurchasePeriod = product.Period != null ? new
			{
				product.Period.StartDate,
				product.Period.EndDate,
				product.Period.Options,
				Days = product.Period.Days.Select(day => new
				{
					day.Day,
					Times = day.Times.Select(time => new
					{
						time.EndSecond,
						time.StartSecond
					})
				})
			} : null,
		}).FirstOrDefaultAsync(ct);

		if (product is null)
		{
			return UserProductAvailabilityCheckResult.ProductNotFound;
		}

		// Either flag alone blocks the purchase.
		if (product.OrderOptions.HasFlag(OrderOptionType.NotSale) || product.OrderOptions.HasFlag(OrderOptionType.NotVisable))
		{
			return UserProductAvailabilityCheckResult.ProductNotAllowed;
		}

		if (!_clientGeneralConfig.CurrentValue.IsOrderingEnabled)
		{
			return UserProductAvailabilityCheckResult.OrderingIsDisabled;
		}

		// The cast to int? lets the group id compare with the nullable value; only rows with
		// IsDisallowed set block the product.
		var disallowedForGroup = context.ProductUserGroupDisallowed
			.Where(disallowedProduct => (((int?)disallowedProduct.UserGroupId) == userGroupId && disallowedProduct.ProductId == productId) && disallowedProduct.IsDisallowed)
			.Any();

		if (disallowedForGroup)
		{
			return UserProductAvailabilityCheckResult.ProductInGroupDisallowed;
		}

		// Applies only when the user id exists among guests and the product carries NonGuest.
		if (await context.UsersGuest.Where(guest => guest.Id == userId).AnyAsync(ct) && product.OrderOptions.HasFlag(OrderOptionType.NonGuest))
		{
			return UserProductAvailabilityCheckResult.GuestNotAllowed;
		}

		// HasFlag with a combined value needs both bits, so Enabled alone skips the stock check.
		if (product.StockOptions.HasFlag(StockOptionType.Enabled | StockOptionType.PrepaidBalanceRequired)
			|| product.StockOptions.HasFlag(StockOptionType.Enabled | StockOptionType.VirtualStockUsageSet))
		{
			var stock = await GetDefaultProductOrderAmount(context, productId, ct);

			// A null stock amount skips the check.
			if (stock.HasValue)
			{
				// Stock 3 with quantity 5 gives -2 and fails; stock equal to quantity passes.
				if (stock - quantity is < 0)
				{
					return UserProductAvailabilityCheckResult.NotEnoughStock;
				}
			}
		}

		if (product.PurchasePeriod is { } period)
		{
			var currentTime = InternalDate.Now;

			// Both bounds are inclusive: exactly StartDate or EndDate passes.
			if (((PeriodOptionType)period.Options).HasFlag(PeriodOptionType.DateRange) && (currentTime < period.StartDate || currentTime > period.EndDate))
			{
				return UserProductAvailabilityCheckResult.NotInDateRange;
			}

			if (((PeriodOptionType)period.Options).HasFlag(PeriodOptionType.TimeRange))
			{
				// For example, 14:30 gives 52200; a window matches when StartSecond ≤ 52200 <
				// EndSecond.
				var daySecond = currentTime.TimeOfDay.TotalSeconds;

				if (!period.Days.Where(day => day.Day == currentTime.DayOfWeek && day.Times.Where(time => time.StartSecond <= daySecond && time.EndSecond > daySecond).Any()).Any())
				{
					return UserProductAvailabilityCheckResult.NotInDateRange;
				}
			}
		}

		return UserProductAvailabilityCheckResult.Ok;
	}
}
}
