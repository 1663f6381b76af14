/*
 * Stores and reads bill profiles, payment methods and product orders, opening a new database
 * context for each call. Updates attach object graphs that the context is not tracking and set
 * each entry's state by hand. Stored rows missing from the incoming graph are deleted, rows with
 * Id 0 are added, and the rest are modified. One SaveChanges call then commits the whole batch.
 * Payment method updates keep the stored PaymentProvider unless both the stored and incoming
 * values are set, and order reads return the newest orders first.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Serilog;
using SharedLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Claims;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using CommandLine;
using System.Runtime.Loader;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Linq.Expressions;
using static Gizmo.DAL.Entities.Device;

namespace ServerService
{
	public partial class Service : IApplicationExecutablesRepository, IProductsRepository
	{
		#region IBillProfileService

		public void BillProfileUpdate(BillProfile entity)
		{
			ThrowIfEntityNull(entity);

			using (var cx = GetDbNonProxyContext())
			{
				// New rates (Id 0) are left out, so they can never match a stored row.
				var currentRates = entity.BillRates.Where(x => x.Id != 0).Select(x => x.Id).ToList();

				var rates = cx.BillRates.AsNoTracking().Where(x => x.BillProfileId == entity.Id).ToList();
				// Any stored rate whose Id is absent from the incoming list is deleted: with
				// stored rates 1, 2, 3 and incoming rates 1, 3, 0, only rate 2 is deleted.
				foreach (var rate in rates.Where(rate => !currentRates.Contains(rate.Id)))
				{
					cx.Entry(rate).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
				}

				foreach (var rate in entity.BillRates)
				{
					var currentSteps = rate.BillRateSteps.Select(x => x.Id).ToList();

					// Loaded untracked, so only the steps being dropped are attached here; for a
					// new rate (Id 0) the query finds nothing.
					var steps = cx.BillRateSteps.Where(x => x.BillRateId == rate.Id).AsNoTracking().ToList();
					foreach (var step in steps.Where(step => !currentSteps.Contains(step.Id)))
					{
						cx.Entry(step).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
					}

					foreach (var billRateStep in rate.BillRateSteps)
					{
						// An Id of 0 inserts a new step; any other Id overwrites the stored row
						// with the incoming values.
						cx.Entry(billRateStep).State = billRateStep.Id == 0
							? Microsoft.EntityFrameworkCore.EntityState.Added
							: Microsoft.EntityFrameworkCore.EntityState.Modified;
					}

					foreach (var day in rate.Days)
					{
						// Days are matched by rate and day value, not by Id; SingleOrDefault
						// throws if two stored rows share both.
						var currentDay = cx.BillRatePeriodDays.AsNoTracking().SingleOrDefault(x => x.BillRateId == rate.Id && x.Day == day.Day);

						if (currentDay != null)
						{
							var dbTimes =
								cx.BillRatePeriodTimes.Where(x => x.PeriodDayId == currentDay.Id);

							// All stored times of the matched day are removed and the incoming
							// ones are added again, so times are replaced as a whole rather than
							// merged.
							cx.BillRatePeriodTimes.RemoveRange(dbTimes);

							// Copying the stored key onto the incoming day makes the Modified
							// state hit the existing row and gives its times the correct foreign
							// key.
							day.Id = currentDay.Id;
							foreach (var dbBillRatePeriodDayTime in day.Times)
							{

								dbBillRatePeriodDayTime.PeriodDayId = day.Id;

								cx.Entry(dbBillRatePeriodDayTime).State = Microsoft.EntityFrameworkCore.EntityState.Added;
							}

							cx.Entry(day).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
						}
						else
						{
							foreach (var dbBillRatePeriodDayTime in day.Times)
							{
								cx.Entry(dbBillRatePeriodDayTime).State = Microsoft.EntityFrameworkCore.EntityState.Added;
							}

							cx.Entry(day).State = Microsoft.EntityFrameworkCore.EntityState.Added;
						}
					}

					cx.Entry(rate).State = rate.Id == 0
						? Microsoft.EntityFrameworkCore.EntityState.Added
						: Microsoft.EntityFrameworkCore.EntityState.Modified;
				}

				// The profile is always marked Modified, so the caller must pass the Id of an
				// existing profile.
				cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
				cx.SaveChanges();
			}
		}

		public void BillProfileRemove(int entityId)
		{
			using (var cx = GetDbNonProxyContext())
			{
				var billProfileEntity = cx.DemandFind<BillProfile>(entityId);

				var userGroups = cx.UserGroups.Where(x => x.BillProfileId == entityId);
				// Groups that use this profile are kept; only their BillProfileId is cleared and
				// flagged as changed.
				foreach (var userGroup in cx.UserGroups.Where(x => x.BillProfileId == entityId))
				{
					userGroup.BillProfileId = null;

					cx.Entry(userGroup).Property(x => x.BillProfileId).IsModified = true;
				}

				var hostGroup = cx.HostGroupBillProfile.Where(hg => hg.BillProfileId == entityId);
				// Host group links to the profile are removed in the same save as the profile
				// itself.
				cx.HostGroupBillProfile.RemoveRange(hostGroup);

				cx.BillProfiles.Remove(billProfileEntity);

				cx.SaveChanges();
			}


		}

		#endregion

		#region IPaymentMethodRepository
		public IEnumerable<PaymentMethod> PaymentMethodGet()
		{
			using (var cx = GetDbNonProxyContext())
			{
				return cx.PaymentMethods.AsNoTracking().OrderBy(x => x.DisplayOrder).ToList();
			}
		}

		public void PaymentMethodAdd(PaymentMethod entity)
		{
			ThrowIfEntityNull(entity);

			using (var cx = GetDbNonProxyContext())
			{
				cx.PaymentMethods.Add(entity);

				cx.SaveChanges();
			}
		}

		public void PaymentMethodUpdate(PaymentMethod entity)
		{
			ThrowIfEntityNull(entity);

			using (var cx = GetDbNonProxyContext())
			{
				// Read untracked so the incoming entity can be attached under the same key; yields
				// null when no row has this Id.
				var currentPaymentMethod = cx.PaymentMethods.AsNoTracking().Where(a => a.Id == entity.Id).FirstOrDefault();

				cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

				// PaymentProvider is written only when both values are set. For example, stored
				// null and incoming 3 leaves the column null, so this method can neither set nor
				// clear a provider.
				if (!currentPaymentMethod.PaymentProvider.HasValue || !entity.PaymentProvider.HasValue)
				{
					cx.Entry(entity).Property(x => x.PaymentProvider).IsModified = false;
				}

				cx.SaveChanges();
			}
		}

		public void PaymentMethodUpdate(IEnumerable<PaymentMethod> entitySet)
		{
			ThrowIfEntitySetNull(entitySet);

			using (var cx = GetDbContext())
			{
				var entities = entitySet.ToList();

				// Ids for new methods are assigned here from the current maximum, raised to 0 if
				// it is negative.
				var currentMax = cx.PaymentMethods.Select(method => method.Id).Max();
				currentMax = currentMax < 0 ? 0 : currentMax;

				entities.ForEach(paymentMethod =>
				{
					if (paymentMethod.Id == 0)
					{
						// With a maximum of 7, two new methods receive Ids 8 and 9, in list order.
						currentMax++;
						paymentMethod.Id = currentMax;

						cx.Entry(paymentMethod).State = Microsoft.EntityFrameworkCore.EntityState.Added;
					}
					else
					{
						var currentEntity = cx.PaymentMethods.AsNoTracking().Where(a => a.Id == paymentMethod.Id)
							.FirstOrDefault();

						cx.Entry(paymentMethod).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

						// Same provider rule as the single-entity update, applied to each existing
						// method.
						if (!currentEntity.PaymentProvider.HasValue || !paymentMethod.PaymentProvider.HasValue)
						{
							cx.Entry(paymentMethod).Property(x => x.PaymentProvider).IsModified = false;
						}
					}
				});

				cx.SaveChanges();
			}
		}

		public void PaymentMethodRemove(int entityId)
		{
			using (var cx = GetDbNonProxyContext())
			{
				// Demand Find
				var paymentMethodEntity = cx.DemandFind<PaymentMethod>(entityId);
				// Deletion is made by setting the entry state on the found entity.
				cx.Entry(paymentMethodEntity).State = EntityState.Deleted;

				cx.SaveChanges();
			}
		}

		#endregion

		#region IProductOrderService

		public IEnumerable<ProductOrder> ProductOrderGet()
		{
			return ProductOrderGet(Filter.Default);
		}

		public IEnumerable<ProductOrder> ProductOrderGet(IEnumerable<Filter> filter)
		{
			using (var cx = GetDbNonProxyContext())
			{
				return ProductOrderGet(filter, cx);
			}
		}

		private IEnumerable<ProductOrder> ProductOrderGet(IEnumerable<Filter> filter, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			// Compiling turns the expression into a delegate, so the Where below binds to the
			// in-memory LINQ overload and filters rows after they are loaded with their invoices,
			// voids and payments.
			var expressionDatabase = filter.GetExpression<ProductOrder>().Compile();

			// The total passed to ToResultSet is the count of every order, not of the filtered
			// ones.
			return cx.Orders.AsNoTracking()
				.Include(filter)
					.Include(po => po.Invoices)
					.Include(po => po.Invoices).ThenInclude(iv => iv.Voids)
					.Include(po => po.Invoices).ThenInclude(iv => iv.InvoicePayments)
				.Where(expressionDatabase)
				.OrderByDescending(x => x.CreatedTime).ToResultSet(filter, cx.Orders.Count());
		}

		public ProductOrderResult ProductOrderCreate(int userId, ClientProductOrder productOrder, int? paymentMethodId)
		{
			// A null order is rejected before any context is opened.
			if (productOrder == null)
			{
				throw new ArgumentNullException("productOrder");
			}

			using (var cx = GetDbNonProxyContext())
			{
				// Uses the same context for the whole creation and marks the order as coming from
				// the client.
				return ProductOrderCreate(userId, productOrder, paymentMethodId, cx, OrderSource.Client);
			}
		}

		#endregion
	}
}
