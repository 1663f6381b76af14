/*
 * Handles fixed-time sales, listing and adding cash register transactions, and creating
 * reservations for the shared Service class. The two FixedTimeSale overloads take either a number
 * of minutes or a sum of money. Each uses the bill profile to find the other value, builds a
 * one-line order with the VAT split out, and can attach one payment for the whole total before
 * passing everything to InvoiceCreateFromNewOrder on the same context. RegisterTransactionInfoGet
 * filters, limits to the current business day for managers without the needed claim, pages and
 * projects. RegisterTransactionAddAsync makes sure the fiscal printer shift, register and shift
 * exist, then saves and prints inside one serializable transaction while buffering events until
 * commit.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerService.Services;
using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using SharedLib;
using SharedLib.Dispatcher;
using IntegrationLib;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Mvc;
using MessagePack;
using Microsoft.Extensions.Localization;
using System.Security.Claims;
using HDMIDevice;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Serilog;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using static Microsoft.AspNetCore.Http.StatusCodes;

#pragma warning disable 219

namespace ServerService
{
	public partial class Service :
		IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService,
		IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService,
		IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource,
		IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
	{
		#region Reservations

		

		#endregion

		#region ProductRequests
		
		
		#endregion

		#region UserRequests


		/// <summary>
		/// Always uses HourPrice
		/// </summary>
		public Invoice FixedTimeSale(int userId, int amount, decimal? price, int? paymentMethod)
		{
			// Here amount is a number of minutes, and zero or negative values are rejected before
			// any database work.
			if (amount <= 0)
				throw new ArgumentException("Invalid amount.", nameof(amount));

			using (var context = GetDbNonProxyContext())
			{
				// The entity this returns is not used; only the lookup by user id matters.
				context.DemandFind<UserMember>(userId);

				decimal total = 0;
				// An explicit price takes precedence, and the bill profile is asked only when no
				// price is given.
				if (price.HasValue)
				{
					total = price.Value;
				}
				else
				{
					// Prices the given minutes at the current time; a null result means no price
					// was found, so the sale returns null instead of an invoice.
					var billProfilePrice = BillProfileGetMoneyForUser(userId, amount, DateTime.Now, context, true);
					if (!billProfilePrice.HasValue)
						return null;
					total = billProfilePrice.Value;
				}
				
				// Falls back to 0 when any link of the configuration chain is null, which skips
				// the tax split below.
				var taxRate = Configuration?.Global?.Financial?.TimeSaleVAT ?? 0;

				var productOLTimeFixed = new ProductOLTimeFixed()
				{
					ProductName = $"{amount} Minutes",
					UserId = userId,
					Quantity = amount,
					TaxRate = taxRate
				};
				productOLTimeFixed.Total = Math.Round(total, 2);
				if (taxRate > 0)
				{
					// The total already includes VAT, so the pre-tax part is taken back out: a
					// total of 12.00 at rate 20 gives 12 / 1.2 = 10.00 pre-tax and 2.00 tax.
					var preTax = total / ((100 + taxRate) / 100);
					var tax = total - preTax;
					productOLTimeFixed.TaxTotal = Math.Round(tax, 2);
					productOLTimeFixed.PreTaxTotal = Math.Round(preTax, 2);
				}

				var order = new ProductOrder
				{
					UserId = userId,
					Total = total
				};
				order.OrderLines.Add(productOLTimeFixed);
				List<Payment> payments = null;
				// With a payment method, a single payment covering the full total is attached;
				// without one, payments stays null.
				if (paymentMethod.HasValue)
				{
					payments = new List<Payment>();
					payments.Add(new Payment()
					{
						UserId = userId,
						PaymentMethodId = paymentMethod.Value,
						AmountReceived = total,
						Amount = total
					});
				}

				// Passes the open context so the invoice is created before this using block
				// disposes it.
				return InvoiceCreateFromNewOrder(order, payments, context, null, true);
			}
		}


		/// <summary>
		/// Always uses HourPrice
		/// </summary>
		public Invoice FixedTimeSale(int userId, decimal amount, int? paymentMethodId)
		{
			// In this overload amount is money, not minutes.
			if (amount <= 0)
				throw new ArgumentException("Invalid amount.", nameof(amount));

			using (var context = GetDbNonProxyContext())
			{
				context.DemandFind<UserMember>(userId);

				// Converts the money into minutes from the user's bill profile; a null or
				// non-positive result returns null with no order made.
				var minutes = BillProfileGetTimeForUser(userId, amount, DateTime.Now, context, true);
				var roundedMinutes = minutes ?? 0;
				if (roundedMinutes <= 0)
					return null;
				// The sale total is exactly the money given, and only the minute count comes from
				// the bill profile.
				var total = amount;
				var taxRate = Configuration?.Global?.Financial?.TimeSaleVAT ?? 0;
				var productOLTimeFixed = new ProductOLTimeFixed()
				{
					ProductName = $"{roundedMinutes} Minutes",
					UserId = userId,
					Quantity = (int)roundedMinutes,
					TaxRate = taxRate
				};
				productOLTimeFixed.Total = Math.Round(total, 2);
				if (taxRate > 0)
				{
					var preTax = total / ((100 + taxRate) / 100);
					var tax = total - preTax;
					productOLTimeFixed.TaxTotal = Math.Round(tax, 2);
					productOLTimeFixed.PreTaxTotal = Math.Round(preTax, 2);
				}

				var order = new ProductOrder
				{
					UserId = userId,
					Total = total
				};
				order.OrderLines.Add(productOLTimeFixed);
				List<Payment> payments = null;
				if (paymentMethodId.HasValue)
				{
					payments = new List<Payment>();
					payments.Add(new Payment()
					{
						UserId = userId,
						PaymentMethodId = paymentMethodId.Value,
						AmountReceived = total,
						Amount = total
					});
				}

				return InvoiceCreateFromNewOrder(order, payments, context, null, true);
			}
		}
		#endregion

		#region RegisterTransactions
		public IEnumerable<RegisterTransactionInfo> RegisterTransactionInfoGet(RegisterTransactionInfoFilter filter)
		{
			using (var context = GetDbNonProxyContext())
			{
				// Sorting newest first before any Skip or Take makes pages run backwards in time.
				var query = context.RegisterTransactions.OrderByDescending(tr => tr.CreatedTime).AsQueryable();

				// A null filter applies no field filters and no paging, so only the business-day
				// limit below can narrow the result.
				if (filter is { })
				{
					if (filter.RegisterId is not null)
						query = query.Where(tr => tr.RegisterId == filter.RegisterId);

					if (filter.CreatedById is not null)
						query = query.Where(tr => tr.CreatedById == filter.CreatedById);

					if (filter.Type.HasValue)
						query = query.Where(tr => tr.Type == (RegisterTransactionType)filter.Type);

					if (filter.Start.HasValue)
						query = query.Where(tr => tr.CreatedTime >= filter.Start);

					if (filter.End.HasValue)
						query = query.Where(tr => tr.CreatedTime <= filter.End);
				}

				if (CurrentManagerPrincipal is not null)
				{
					// Managers lacking this Sale claim see only the current business day; without
					// a manager principal, no date limit is added.
					var viewAllRIP = CurrentManagerPrincipal.Claims.Any(a => a.Type == "Sale" && a.Value == "ViewPastDaysRegisterTransactions");
					if (viewAllRIP is false)
					{
						// referance business day
						var businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
						var businessDayStartSetting = context.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefault();
						if (businessDayStartSetting is not null && string.IsNullOrEmpty(businessDayStartSetting.Value) is false)
						{
							// Example: setting "06:00" checked at 03:00 gives 06:00 today, which
							// is later than now, so the start moves to 06:00 yesterday.
							var timeSpan = TimeSpan.Parse(businessDayStartSetting.Value);
							businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
								timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
							if (businessDayStart > DateTime.Now)
								businessDayStart = businessDayStart.AddDays(-1);
						}

						query = query.Where(a => a.CreatedTime >= businessDayStart);
					}
				}

				if (filter is { })
				{
					// Paging is applied after every filter and the date limit, so Skip and Take
					// count only the rows that remain.
					if (filter.Skip.HasValue)
						query = query.Skip(filter.Skip.Value);

					if (filter.Take.HasValue)
						query = query.Take(filter.Take.Value);
				}

				// CreatedByUsername is null for transactions with no creator instead of following
				// a missing navigation.
				var projection = query.Select(rt => new RegisterTransactionInfo
				{
					Id = rt.Id,
					Amount = rt.Amount,
					Type = (RegisterTransactionType) rt.Type,
					Note = rt.Note,
					CreatedTime = rt.CreatedTime,
					RegisterId = rt.RegisterId,
					RegisterName = rt.Register.Name,
					CreatedById = rt.CreatedById,
					CreatedByUsername = rt.CreatedById != null ? rt.CreatedBy.Username : null,
					ShiftId = rt.ShiftId,
				});

				// Materialized here because the context is disposed when the method returns.
				return projection.ToList();
			}
		}

		public RegisterTransaction RegisterTransactionAdd(RegisterTransactionType type, decimal amount, string notes)
		{
			// Blocks the calling thread on the async version.
			return RegisterTransactionAddAsync(type, amount, notes).GetAwaiter().GetResult();
		}

		public async Task<RegisterTransaction> RegisterTransactionAddAsync(
			RegisterTransactionType type, decimal amount, string notes, 
			CancellationToken ct = default)
		{
			// Amount is always positive; the direction of the cash movement comes from type.
			if (amount <= 0)
				throw new ArgumentOutOfRangeException(nameof(amount));

			// We make sure that the required FP shift is open (auto-open new shift if not)
			// Before executing any DB interactions, because the printer has an internal database
			// that rearranges the information. This is to prevent inconsistencies between the 2 databases
			if (IsPrintingFiscalReceipts)
				await FiscalPrinterEnsureShiftAsync(ct);

			using var cx = GetDbNonProxyContext();
			// Register and shift are resolved before the database transaction begins.
			var (registerId, shiftId) = await EnsureRegisterAndShiftAsync(cx, ct);

			// If anything below throws before Commit, disposing the transaction rolls back the
			// saved row.
			using var trx = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);

			// events are being buffered for each saved entity. saving 1000 register transactions would cause the transactional event registrator
			// to buffer all operations, and store unnecessary events that will be delivered in large numbers to the relevant clients, if needed.
			// This needs to be eliminated to save memory and relieve the workload of the clients.
			cx.IsEventsCached = true;

			var registerTransaction = new RegisterTransaction
			{
				Type = type,
				Amount = amount,
				Note = notes,
				ShiftId = shiftId,
				RegisterId = registerId.Value,
			};


			cx.RegisterTransactions.Add(registerTransaction);

			// Saving first assigns the Id that the fiscal print step is given.
			await cx.SaveChangesAsync(ct);

			// PaidIn prints as a cash-in receipt, and every other type prints as cash-out.
			FiscalReceiptType fiscalReceiptType = type == RegisterTransactionType.PaidIn
				? FiscalReceiptType.CashIn
				: FiscalReceiptType.CashOut;

			// Printing runs inside the open database transaction, so a print failure stops the
			// commit.
			await PrintFiscalReceiptWithinDbTransactionAsync(registerTransaction.Id, 
				fiscalReceiptType, false, true, true, cx, ct);


			trx.Commit();
				
			// Buffered events are raised only after the commit succeeds, so clients are not told
			// about rows that could still be rolled back.
			cx.IsEventsCached = false;
			cx.RaiseEventCache();
			
			return registerTransaction;
		}
		#endregion


		#region Hosts
		
		
		#endregion


		#region Cruds
		public async Task<Reservation> ReservationAddAsync(Reservation entity)
		{
			// After the null check, Date and Duration are read with .Value, so both must be set.
			ThrowIfEntityNull(entity);
			DateTime effectiveStart = entity.Date.Value;
			DateTime effectiveEnd = effectiveStart.AddMinutes(entity.Duration.Value);

			// A duration of zero makes start equal end and is rejected, as is any negative
			// duration.
			if (effectiveStart >= effectiveEnd)
			{
				// The reservation duration is by the minute.
				// The minute the reservation starts at is inclusive and
				// the minute the reservation ends at is exclusive
				throw new HostReservationException(ReservationExceptionErrorCode.StartTimeGreaterThanEndTime);
			}
			
			using var cx = GetDbNonProxyContext();

			// verify all are valid
			foreach (var reservationUser in entity.Users)
			{
				// Each listed user is looked up before any host is checked.
				await cx.DemandFindAsync<UserMember>(reservationUser.UserId);
			}

			// verify all host are available

			foreach (var newHost in entity.Hosts)
			{
				// check from database context
				await cx.DemandFindAsync<Host>(newHost.HostId);

				// check if host already has a reservation
				var isHostReserved = await cx.Reservations
					.Where(reservation => reservation.Status == ReservationStatus.Active)
					.Where(reservation => reservation.Hosts.Any(host => host.HostId == newHost.HostId))
					.Where(reservation => effectiveStart < reservation.Date.Value.AddMinutes(reservation.Duration.Value) &&
					                      effectiveEnd > reservation.Date).AnyAsync();

				// Overlap uses half-open minute ranges against active reservations only: an
				// existing booking from 10:00 to 11:00 does not block a new one starting at 11:00,
				// because 11:00 < 11:00 is false.
				if (isHostReserved)
				{
					throw new HostReservationException(ReservationExceptionErrorCode.HostAlreadyReserved);
				}
			}
			
			// A missing or empty PIN is replaced with a six-character numeric key.
			if (string.IsNullOrEmpty(entity.Pin))
			{
				entity.Pin = Gizmo.Server.KeyGenerator.GetUniqueKey(6, KeyGenerationCharacters.NumbersOnly);
			}

			cx.Reservations.Add(entity);

			// Saving assigns the entity Id that is passed on in the change notification.
			await cx.SaveChangesAsync();

			OnReservationChanged(entity.Id);

			return entity;
		}

		#endregion
	}
}
