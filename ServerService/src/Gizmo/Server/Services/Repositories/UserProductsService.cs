/*
 * Builds the product catalogue as one user sees it, either as a page of products or as a single
 * product by id. Both public methods first resolve the user's group and guest status. They then
 * load products with group restrictions, group prices, hidden host groups and purchase period, and
 * map each one through UserProductEntityToDTO. Type-specific data is layered on afterwards: the
 * first image id, bundle contents with a bundle price summed from its items, and time product
 * details with usage periods and host group restrictions. Each call opens and disposes its own
 * database context, so no loaded state is shared between calls.
 */
using ServerService;
using Microsoft.Extensions.Logging;
using System.Reflection.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Gizmo.Web.Api.Models;
using System.Linq.Expressions;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using SharedLib;

namespace Gizmo.Server.Services.Repositories
{
	[Register(typeof(IUserProductsService))]
	public sealed class UserProductsService : IUserProductsService
	{
		/// <summary>
		/// Supplies a fresh non-proxy context for each call, and each method disposes it with
		/// using.
		/// </summary>
		private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
		private readonly IDatabaseLogService _databaseLog;
		private readonly ILogger _logger;

		public UserProductsService(IGizmoDbContextProviderConcrete dbContextProvider, IDatabaseLogService databaseLogService, ILogger<UserProductsService> logger)
		{
			_dbContextProvider = dbContextProvider;
			_databaseLog = databaseLogService;
			_logger = logger;
		}

		private ILogger Logger => _logger;

		/// <summary>
		/// Expects Period with Days and Times, UserGroupPrices, DisallowedUserGroups and
		/// HiddenHostGroups to be loaded already, and both callers include them. The user group
		/// decides the price and the group restriction, while isGuest only matters for products
		/// flagged DenyForOperatorGuest.
		/// </summary>
		private static UserProductModel UserProductEntityToDTO(int userGroupId, bool isGuest, ProductBase product)
		{
			// Only an enabled price row for the user's group overrides anything. With no such row
			// pp is null, and Price, PointsPrice and PurchaseOptions fall back to the product's
			// own values. If several rows match, FirstOrDefault takes the first.
			var pp = product.UserGroupPrices.Where(a => a.IsEnabled && a.UserGroupId == userGroupId).Select(price => new { price.Price, price.PointsPrice, price.PurchaseOptions }).FirstOrDefault();
			// A product that is neither time nor bundle is typed Item. IsStockLimited needs
			// StockEnabled plus either decrease flag. For example, StockEnabled with
			// DecreaseOnStockOperation gives true, but DecreaseOnOrder without StockEnabled gives
			// false.
			var result = new UserProductModel()
			{
				Id = product.Id,
				ProductType = product is ProductTime ? ProductType.Time : (product is ProductBundle ? ProductType.Bundle : ProductType.Item),

				ProductGroupId = product.ProductGroupId,
				Name = product.Name,
				Description = product.Description,
				Price = pp?.Price ?? product.Price,
				PointsPrice = pp?.PointsPrice ?? product.PointsPrice,
				PointsAward = product.Points,
				PurchaseOptions = pp?.PurchaseOptions ?? product.PurchaseOptions,

				IsStockLimited = product.StockOptions.HasFlag(StockOptionType.StockEnabled) && product.StockOptions.HasFlag(StockOptionType.DecreaseOnOrder) || (product.StockOptions.HasFlag(StockOptionType.StockEnabled) && product.StockOptions.HasFlag(StockOptionType.DecreaseOnStockOperation)),
				IsRestrictedForGuest = isGuest && product.OrderOptions.HasFlag(OrderOptionType.DenyForOperatorGuest),
				IsRestrictedForUserGroup = product.DisallowedUserGroups.Where(a => a.IsDisallowed && a.UserGroupId == userGroupId).Any(),
				HiddenHostGroups = product.HiddenHostGroups.Where(a => a.IsHidden).Select(a => a.HostGroupId),
				OrderOptions = product.OrderOptions,
				DisplayOrder = product.DisplayOrder,

				CreatedTime = product.CreatedTime,
				IsDeleted = product.IsDeleted,
			};
			// Without a period PurchaseAvailability stays null. With a period but neither check
			// flag set, an empty availability model is still attached.
			if (product.Period != null)
			{
				result.PurchaseAvailability = new ProductPurchaseAvailabilityModel();
				if (product.Period.Options.HasFlag(PeriodOptionType.DateCheck))
				{
					result.PurchaseAvailability.DateRange = true;
					result.PurchaseAvailability.StartDate = product.Period.StartDate;
					result.PurchaseAvailability.EndDate = product.Period.EndDate;
				}

				if (product.Period.Options.HasFlag(PeriodOptionType.TimeCheck))
				{
					result.PurchaseAvailability.TimeRange = true;
					// With TimeCheck set but Days null, TimeRange is true while DaysAvailable is
					// left unset.
					if (product.Period.Days != null)
					{
						var days = new List<ProductModelAvailabilityDay>();
						foreach (var day in product.Period.Days)
						{
							var dayModel = new ProductModelAvailabilityDay()
							{
								Day = day.Day,
								DayTimesAvailable = day.Times.Select(a => new ProductModelAvailabilityDayTime() { StartSecond = a.StartSecond, EndSecond = a.EndSecond })
							};
							days.Add(dayModel);
						}
						result.PurchaseAvailability.DaysAvailable = days;
					}
				}
			}
			return result;
		}

		public async Task<PagedList<UserProductModel>> GetUserProductsAsync(int userId, int? hostGroupId, UserProductsFilter filter, CancellationToken ct = default)
		{
			try
			{
				using var context = _dbContextProvider.GetDbNonProxyContext();
				//user & user group exists
				//determine user group have restrictions for time products
				var userGroupId = context.UsersMember.Where(user => user.Id == userId).Select(user => (int?)user.UserGroupId).FirstOrDefault();
				// A user with no member row is reported as not found before any product is
				// queried.
				if (userGroupId is null)
					throw new EntityNotFoundException(userId, typeof(UserModel));

				var isGuest = await context.UsersGuest.Where(guest => guest.Id == userId).AnyAsync(ct);


				// The string include reaches the Times collection under each Day, which the lambda
				// includes do not cover.
				var query = context.Products.
					Include(a => a.DisallowedUserGroups).//Include user restrictions for product
					Include(a => a.Period).//Include Product availability period
					Include(a => a.Period.Days).Include("Period.Days.Times").//Include Product availability day times
					Include(a => a.UserGroupPrices).//Include user group availability/prices for product
					Include(a => a.HiddenHostGroups).
					AsQueryable();

				// Paging and cursors come from the filter and are applied to the entity query. The
				// entities are mapped to user models in the loop below, not by the pager.
				var page = await Pagination.PaginateAsync<ProductBase, UserProductModel>(query, filter, ct);
				var productIds = page.Data.Select(a => a.Id);

				// Ids are split by concrete type so bundle items and time details are each fetched
				// with one query for the whole page rather than one per product.
				var bundleIds = page.Data.OfType<ProductBundle>().Select(a => a.Id).ToList();
				var timeIds = page.Data.OfType<ProductTime>().Select(a => a.Id).ToList();

				// A single query covers the images of every product on the page. Below, the first
				// row found for each product becomes its DefaultImageId, or null when it has none.
				var imageIds =   await context.ProductImages.Where(a => productIds.Contains(a.ProductId)).Select(a => new { ProductId = a.ProductId, ImageId = a.Id }).ToListAsync(ct);//reuse this for query default image

				// Each bundle row carries only the price overrides for this user's group, so the
				// bundle price below needs no extra lookup.
				var bundledProducts = await context.BundleProducts.Where(a => bundleIds.Contains(a.ProductBundleId)).Include(a => a.UserPrices).
					Select(a => new { ProductBundleId = a.ProductBundleId, ProductId = a.ProductId, Price = a.Price, Quantity = a.Quantity, IsDeleted = a.Product.IsDeleted, UserPrices = a.UserPrices.Where(up => up.UserGroupId == userGroupId).Select(up => new { Price = up.Price }) }).ToListAsync(ct);

				var times = await context.ProductTimes.Where(a => timeIds.Contains(a.Id)).
					Include(a => a.DisallowedHostsGroup).Include(a => a.UsePeriod).Include(a => a.UsePeriod.Days).Include("UsePeriod.Days.Times").
					ToListAsync(ct);

				var result = new List<UserProductModel>();
				foreach (var product in page.Data)
				{
					var dto = UserProductEntityToDTO(userGroupId.Value, isGuest, product);
					dto.DefaultImageId = imageIds.Where(a => a.ProductId == product.Id).Select(a => (int?)a.ImageId).FirstOrDefault();
					if (product is ProductBundle bundle)
					{
						// Bundled items whose product is deleted are left out of the listed
						// contents.
						dto.Bundle = new UserProductBundleModel()
						{
							BundledProducts = bundledProducts.Where(a => a.ProductBundleId == product.Id).Where(a=>a.IsDeleted == false).Select(a => new UserProductBundledModel()
							{
								ProductId = a.ProductId,
								Quantity = a.Quantity
							}).ToList()
						};
						// This replaces the mapped price. Each row uses its group price when
						// present, else its own price, multiplied by quantity. Example: rows
						// (group price 3, quantity 2) and (no group price, price 5, quantity 1)
						// give 3*2 + 5*1 = 11. A bundle with no rows sums to 0.
						dto.Price = bundledProducts.Where(bp => bp.ProductBundleId == product.Id).
							Select(pp => (pp.UserPrices.Select(up=>up.Price).FirstOrDefault() ?? pp.Price) * pp.Quantity).DefaultIfEmpty().Sum();
					}
					if (product is ProductTime time)
					{
						// Details come from the batch loaded above, matched by product id.
						var timeEntity = times.Where(a => a.Id == product.Id).FirstOrDefault();
						// The host group restriction compares against the caller's hostGroupId, so
						// a null hostGroupId matches no row and the flag is false.
						dto.TimeProduct = new UserProductTimeModel()
						{
							Minutes = timeEntity.Minutes,
							IsRestrictedForHostGroup = timeEntity.DisallowedHostsGroup.Where(a => a.IsDisallowed && a.HostGroupId == hostGroupId).Any(),
							DisallowedHostGroups = timeEntity.DisallowedHostsGroup.Where(a => a.IsDisallowed).Select(a => a.HostGroupId).ToList(),
							ExpiresAfter = timeEntity.ExpiresAfter,
							ExpirationOptions = timeEntity.ExpirationOptions,
							ExpireFromOptions = timeEntity.ExpireFromOptions,
							ExpireAfterType = timeEntity.ExpireAfterType,
							ExpireAtDayTimeMinute = timeEntity.ExpireAtDayTimeMinute
						};
						if (timeEntity.UsePeriod != null)
						{
							dto.TimeProduct.UsageAvailability = new ProductTimeUsageAvailabilityModel();
							if (timeEntity.UsePeriod.Options.HasFlag(PeriodOptionType.DateCheck))
							{
								dto.TimeProduct.UsageAvailability.DateRange = true;
								// A missing start or end date becomes the default value of its
								// type rather than null.
								dto.TimeProduct.UsageAvailability.StartDate = timeEntity.UsePeriod.StartDate.GetValueOrDefault();
								dto.TimeProduct.UsageAvailability.EndDate = timeEntity.UsePeriod.EndDate.GetValueOrDefault();
							}
							if (timeEntity.UsePeriod.Options.HasFlag(PeriodOptionType.TimeCheck))
							{
								dto.TimeProduct.UsageAvailability.TimeRange = true;
								if (timeEntity.UsePeriod.Days != null)
								{
									// Times are copied into lists here, so the returned model does
									// not depend on the context after it is disposed.
									var days = new List<ProductModelAvailabilityDay>();
									foreach (var day in timeEntity.UsePeriod.Days)
									{
										var dayModel = new ProductModelAvailabilityDay()
										{
											Day = day.Day,
											DayTimesAvailable = day.Times.Select(a => new ProductModelAvailabilityDayTime() { StartSecond = a.StartSecond, EndSecond = a.EndSecond }).ToList()
										};
										days.Add(dayModel);
									}
									dto.TimeProduct.UsageAvailability.DaysAvailable = days;
								}
							}
						}

					}
					result.Add(dto);
				}

				// The cursors are carried over from the entity page so the caller can continue
				// paging.
				var dtoPage = new PagedList<UserProductModel>(result) { PrevCursor = page.PrevCursor, NextCursor = page.NextCursor };
				return dtoPage;
			}
			catch (Exception ex)
			{
				// Every failure, including the not-found case, is logged and then rethrown with
				// its original stack trace.
				Logger.LogError(ex, "Could not load user products.");
				throw;
			}
		}

		/// <summary>
		/// Unlike the page method, failures here are not logged. An empty bundle keeps its mapped
		/// price, and the time model carries no expiration fields.
		/// </summary>
		public async Task<UserProductModel> GetUserProductByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default)
		{
			using var context = _dbContextProvider.GetDbNonProxyContext();

			//determine user group have restrictions for time products
			var userGroupId = context.UsersMember.Where(user => user.Id == userId).Select(user => (int?)user.UserGroupId).FirstOrDefault();
			if (userGroupId is null)
				throw new EntityNotFoundException(userId, typeof(UserModel));

			var isGuest = await context.UsersGuest.Where(guest => guest.Id == userId).AnyAsync(ct);

			var entity = await context.Products.
					Include(a => a.DisallowedUserGroups).//Include user restrictions for product
					Include(a => a.Period).//Include Product availability period
					Include(a => a.Period.Days).Include("Period.Days.Times").//Include Product availability day times
					Include(a => a.UserGroupPrices).//Include user group availability/prices for product
					Include(a => a.HiddenHostGroups).//Include hosts group hidden for product
					Where(a => a.Id == id).//Filter by product
					FirstOrDefaultAsync(ct);


			// The user check runs first, so an unknown user is reported before an unknown product
			// id.
			if (entity is null)
				throw new EntityNotFoundException(id, typeof(UserProductModel));

			var result = UserProductEntityToDTO(userGroupId.Value, isGuest, entity);

			// Takes the first image row in whatever order the database returns it, or null when
			// the product has no image.
			result.DefaultImageId = await context.ProductImages.Where(a => a.ProductId == entity.Id).Select(a => (int?)a.Id).FirstOrDefaultAsync(ct);

			if (entity is ProductBundle bundle)
			{
				var bundledProducts = await context.BundleProducts.Where(a => a.ProductBundleId == entity.Id).
					Select(a => new
					{
						ProductBundleId = a.ProductBundleId,
						ProductId = a.ProductId,
						Price = a.Price,
						Quantity = a.Quantity,
						UserPrices = a.UserPrices.Where(up => up.UserGroupId == userGroupId).Select(up => new { Price = up.Price })
					}).ToListAsync(ct);
				// Guarded so that a bundle with no item rows keeps the price set by the mapping
				// instead of dropping to 0.
				if (bundledProducts.Any())
				{
					result.Price = bundledProducts.
						Select(pp => (pp.UserPrices.Select(up => up.Price).FirstOrDefault() ?? pp.Price) * pp.Quantity).DefaultIfEmpty().Sum();
				}
			}
			else
			{
				// A non-bundle product takes its enabled group price when present, else its own
				// price. This is the same rule the mapping applies.
				var pp = entity.UserGroupPrices.Where(a => a.IsEnabled && a.UserGroupId == userGroupId).Select(price => new { price.Price, price.PointsPrice, price.PurchaseOptions }).FirstOrDefault();
				result.Price = pp?.Price ?? entity.Price;
				result.PointsPrice = pp?.PointsPrice ?? entity.PointsPrice;
				result.PurchaseOptions = pp?.PurchaseOptions ?? entity.PurchaseOptions;
			}
			if (entity is ProductTime time)
			{
				// Times are not included in this query, so they are loaded for each day in the
				// loop below.
				var timeEntity = await context.ProductTimes.Include(a => a.DisallowedHostsGroup).Include(a => a.UsePeriod).Include(a => a.UsePeriod.Days).
					Where(a => a.Id == entity.Id).FirstOrDefaultAsync(ct);
				result.TimeProduct = new UserProductTimeModel()
				{
					Minutes = timeEntity.Minutes,
					IsRestrictedForHostGroup = timeEntity.DisallowedHostsGroup.Where(a => a.IsDisallowed && a.HostGroupId == hostGroupId).Any(),
					DisallowedHostGroups = timeEntity.DisallowedHostsGroup.Where(a => a.IsDisallowed).Select(a => a.HostGroupId)
				};
				if (timeEntity.UsePeriod != null)
				{
					// The usage model is created only when a check flag is set. With a period but
					// no flags, UsageAvailability stays null.
					if (timeEntity.UsePeriod.Options.HasFlag(PeriodOptionType.DateCheck) || timeEntity.UsePeriod.Options.HasFlag(PeriodOptionType.TimeCheck))
						result.TimeProduct.UsageAvailability = new ProductTimeUsageAvailabilityModel();
					if (timeEntity.UsePeriod.Options.HasFlag(PeriodOptionType.DateCheck))
					{
						result.TimeProduct.UsageAvailability.DateRange = true;
						result.TimeProduct.UsageAvailability.StartDate = timeEntity.UsePeriod.StartDate.GetValueOrDefault();
						result.TimeProduct.UsageAvailability.EndDate = timeEntity.UsePeriod.EndDate.GetValueOrDefault();
					}
					if (timeEntity.UsePeriod.Options.HasFlag(PeriodOptionType.TimeCheck))
					{
						result.TimeProduct.UsageAvailability.TimeRange = true;
						if (timeEntity.UsePeriod.Days != null)
						{
							var days = new List<ProductModelAvailabilityDay>();
							foreach (var day in timeEntity.UsePeriod.Days)
							{
								// Each day's times are loaded explicitly because only UsePeriod
								// and its days were included for this single product.
								await context.Entry(day).Collection(a => a.Times).LoadAsync(ct);
								var dayModel = new ProductModelAvailabilityDay()
								{
									Day = day.Day,
									DayTimesAvailable = day.Times.Select(a => new ProductModelAvailabilityDayTime() { StartSecond = a.StartSecond, EndSecond = a.EndSecond })
								};
								days.Add(dayModel);
							}
							result.TimeProduct.UsageAvailability.DaysAvailable = days;
						}
					}
				}
			}

			return result;
		}
	}
}
