/*
 * Decides whether a user may order a product and returns the first failing reason as a
 * ProductOrderPassResult. ProductOrderPass opens one non-proxy database context and reads the
 * user's group and a projection of the product's order, stock and purchase-period settings. It
 * then runs its checks in a fixed order: group, product, order options, ordering setting, group
 * disallow list, guests, stock, date range, then time-of-day windows. The stock check reuses the
 * same context through StockGetLogical. The InvoiceGet overloads open a context and forward to an
 * overload that takes one, using Filter.Default when no filter is given.
 */
using CommandLine;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Timers;

namespace ServerService
{
	public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService,
		IGizmoService, IHostService, IGizmoServiceLog,
		ILicenseManagmentService, IConfigurableService,
		IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
	{
		/// <summary>
		/// Return the exit code.
		/// 0 - The product cam be ordered
		/// 1 - User group is not defined
		/// 2 - Product is not defined
		/// 3 - The product is disallowed for the user
		/// 4 - The order option doesn't allow to order from the price
		/// 5 - The ordering from price is disallowed
		/// 6 - The product disallowed to order for the quests
		/// 7 - The product or service is out of stock
		/// 8 - The purchase period expired
		/// </summary>
		public ProductOrderPassResult ProductOrderPass(int userId, int productId, int? paymentMethodId, int quantity = 1)
		{
			using (var db = GetDbNonProxyContext())
			{
				// FirstOrDefault yields null both when no member has this id and when the member
				// has no group, so both cases end here.
				int? userGroupId = db.UsersMember.Where(user => user.Id == userId).Select(user => user.UserGroupId).FirstOrDefault();
				if (userGroupId == null)
					return ProductOrderPassResult.UserGroupIsNotDefined;

				var products = db.Products.Where(product => product.Id == productId);
				// Only the fields the later checks need are projected, including nested period
				// days and times; a missing product gives null.
				var productOrderOptions = products.Select(product => new
				{
					product.OrderOptions,
					product.StockOptions,
					PurchasePeriod = product.Period != null ?
					new
					{
						product.Period.StartDate,
						product.Period.EndDate,
						product.Period.Options,
						Days = product.Period.Days != null ? 
						product.Period.Days.Select(day => new
						{
							day.Day,
							Times = day.Times.Select(time => new
							{
								time.EndSecond,
								time.StartSecond
							}),
						}) : null,
					} : null
				})
				.FirstOrDefault();

				if (productOrderOptions == null)
					return ProductOrderPassResult.ProductIsNotDefined;

				// Rejects when the OrderFromPayment flag is set, or when OrderFromPriceList is
				// absent.
				if (productOrderOptions.OrderOptions.HasFlag(OrderOptionType.OrderFromPayment) || productOrderOptions.OrderOptions.HasFlag(OrderOptionType.OrderFromPriceList) == false)
					return ProductOrderPassResult.OrderOptionDisallowIt;

				// A missing configuration level makes the whole chain null, and null == false is
				// false, so ordering stays allowed.
				if (Configuration?.Client?.General?.IsOrderingEnabled == false)
					return ProductOrderPassResult.OrderingDisallowed;

				if (db.ProductUserGroupDisallowed.Any(disallowedProduct => disallowedProduct.UserGroupId == userGroupId && disallowedProduct.ProductId == productId && disallowedProduct.IsDisallowed == true))
					return ProductOrderPassResult.ProductIsDisallowed;

				bool isGuest = db.UsersGuest.Any(guest => guest.Id == userId);
				if (isGuest == true && productOrderOptions.OrderOptions.HasFlag(OrderOptionType.DisallowGuests))
					return ProductOrderPassResult.DisallowedForGuests;

				if (productOrderOptions.StockOptions.HasFlag(StockOptionType.Localised) && productOrderOptions.StockOptions.HasFlag(StockOptionType.DisableOutOfStockProductOrdering))
				{
					decimal? count = StockGetLogical(productId, db);
					// For example, 2 in stock and quantity 3 gives -1, which is out of stock; a
					// null count makes the difference null, the comparison false, and the order
					// passes.
					if ((count - quantity) < 0)
						return ProductOrderPassResult.OutOfStock;
				}

				var period = productOrderOptions.PurchasePeriod;

				if (period != null)
				{
					var currentTime = InternalDate.Now;
					double daySecond;
					if (period.Options.HasFlag(PeriodOptionType.PurchaseAtDates))
					{
						if (currentTime < period.StartDate|| currentTime > period.EndDate)
							return ProductOrderPassResult.PourchasePeriodExpired;		
					}

					if (period.Options.HasFlag(PeriodOptionType.PurchaseAtTimesOfDay))
					{
						daySecond = currentTime.TimeOfDay.TotalSeconds;
						// The start second is inclusive and the end second exclusive: at 10:00
						// (36000 s) a window of 36000–43200 on today's weekday matches, while one
						// ending at 36000 does not.
						var matchedDay = period.Days.Where(day => day.Day == currentTime.DayOfWeek && day.Times.Any(time => time.StartSecond <= daySecond && time.EndSecond > daySecond));

						if (matchedDay.Any() == false)
							return ProductOrderPassResult.PourchasePeriodExpired;
					}
				}
			}

			return ProductOrderPassResult.Allowed;
		}

		public IEnumerable<Invoice> InvoiceGet(bool ignorePermissions = false)
		{
			return InvoiceGet(Filter.Default, ignorePermissions);
		}

		public IEnumerable<Invoice> InvoiceGet(IEnumerable<Filter> filter, bool ignorePermissions = false)
		{
			using (var db = GetDbNonProxyContext())
			{
				// The context is disposed when this returns, so the overload called here must
				// fully read its results first.
				return InvoiceGet(filter, db, ignorePermissions);
			}
		}
	}
}
