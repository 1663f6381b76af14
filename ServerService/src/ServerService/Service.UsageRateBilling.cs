/*
 * Bills one span of seconds to a user's active usage session. It first works out the user's
 * balance from deposits, unpaid invoiced sessions and running session charges. It then keeps or
 * replaces the session's current usage item, which is either a bill-rate charge, a prepaid time
 * invoice line or a fixed-time invoice line. Rate charges are priced and checked against the
 * balance and the credit-limit options. Seconds, money, depletion and shortfall counters are then
 * written through the given context. The context is saved mid-way, so that generated Ids exist
 * before they are linked, and once more at the end.
 */
using CommandLine;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using System;
using System.Threading.Tasks;
using MySqlConnector;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using Gizmo.DAL.Contexts;
using Microsoft.Extensions.Hosting;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using CoreLib;
using SharedLib;
using System.Resources;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.SignalR.Client;
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Protocol;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Http.Connections.Client;
using System.Security.AccessControl;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.Loader;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.FileProviders;
using System.Net.WebSockets;
using wsWebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;
using System.Net.Mail;

namespace ServerService;

#pragma warning disable SYSLIB0050
public partial class Service : IApplicationExecutablesRepository
    , IProductsRepository,
      IHostedService,
      IGizmoService,
      IHostService,
      IGizmoServiceLog,
      ILicenseManagmentService,
      IConfigurableService,
      IUserService
      , IGizmoDbContextProvider
      , IReportsService
      , IBackupService
      , ISettingsService
      , IDBRepository
      , IGizmoDbContextProviderConcrete
      , IEventSource
      , IClientEventMessageProcessorService
      , IDatabaseLogService
      , IDatabaseTransactionsService
{
    /// <summary>
    /// Returns true when the span is not recorded, either because no usage item applies or because
    /// a rate charge exceeds what the limit options permit. Returns false after recording it. A new
    /// usage session may already be saved in either case. spanSeconds is added to the session and
    /// usage counters, and currentTime selects the weekly rate.
    /// </summary>
    public async Task<bool> UsageSessionUsageRateCreateOrUpdateAsync(string userId, int? billProfileId, int? hostGroupId, int spanSeconds, DateTime currentTime,
                                                                     int userSessionId, SharedLib.CreditLimitOptionType creditLimitOptions,
                                                                     BillingOption userBillingOption, decimal creditLimit,
                                                                     bool isNegativeAllowed,
                                                                     DefaultDbContext cx, CancellationToken ct)
    {
        // Every read and write below goes through cx, so it must be supplied.
        ThrowIfContextIsNull(cx);

        BillRate? currentRate = null;
        BillProfile? billProfile = null;

        // This default stays when no profile is given; rate usages are only kept or created when
        // billProfileId is set.
        DateTime billProfileStamp = DateTime.Now;

        if (billProfileId != null)
        {
            // The profile's last modification time, or its creation time, becomes the stamp stored
            // on a rate usage, so editing the profile later makes the existing rate usage mismatch
            // and be replaced.
            billProfile = await cx.DemandFindEntityAsync<BillProfile>(billProfileId.Value, ct);

            if (billProfile.ModifiedTime != null)
                billProfileStamp = billProfile.ModifiedTime.GetValueOrDefault();
            else
                billProfileStamp = billProfile.CreatedTime;

            // The current time is reduced to a second within the week, and that second selects the
            // rate, so different rates can apply at different weekdays and hours.
            var weeklySecond = (int)currentTime.WeeklySecond();

            var billRateId = BillRateIdGetForTime(billProfileId.Value, weeklySecond, cx);

            currentRate = await (cx.DemandFindEntityAsync<BillRate>(billRateId, ct));

            // Loads the steps collection onto currentRate, so it is populated when the rate is
            // priced below.
            await cx.Entry(currentRate).Collection(x => x.BillRateSteps).LoadAsync(ct);
        }

        var usageTimeInvoiceLines = InvoiceLineTimeValidGet(userId, hostGroupId, currentTime, cx);
        var usageTimeFixedInvoiceLines = InvoiceLineTimeFixedValidGet(userId, cx);

        // The newest deposit transaction's Balance is taken as the deposit balance; with no
        // transactions FirstOrDefaultAsync yields 0.
        var remainingDeposits = await cx.DepositTransactions
                               .AsNoTracking()
                               .Where(x => x.UserId == userId)
                               .OrderByDescending(transaction => transaction.Id)
                               .Select(transaction => transaction.Balance)
                               .FirstOrDefaultAsync(ct);

        decimal depositsBalance = remainingDeposits;

        // Sums RatesTotal of this user's sessions that have a line on a non-voided, unpaid
        // invoice; the nullable cast, DefaultIfEmpty and ?? 0m make an empty set give 0.
        var unpaidInvoiceLinesTotal = await cx.UsageSessions
                                .AsNoTracking()
                                .Where(us => us.UserId == userId &&
                                             cx.InvoiceLineSession.Any
                                             (il => il.UsageSessionId == us.Id &&
                                                   !il.Invoice.IsVoided &&
                                                    il.Invoice.Status != InvoiceStatus.Paid
                                             ))
                                .Select(us => (decimal?)us.RatesTotal)
                                .DefaultIfEmpty()
                                .SumAsync(ct) ?? 0m;

        // Running charges of all this user's active sessions, including the one being billed now.
        var activeUsageSessionsTotal = await cx.UsageSessions
                                .AsNoTracking()
                                .Where(
                                    us => us.UserId == userId)
                                .Where(
                                    us => us.IsActive)
                                .Select(
                                    us => (decimal?)us.RatesTotal)
                                .DefaultIfEmpty()
                                .SumAsync(ct) ?? 0m;

        // Example: deposits 20, unpaid invoiced sessions 5 and active sessions 3 give a balance of
        // 12.
        decimal billBalance = depositsBalance - unpaidInvoiceLinesTotal - activeUsageSessionsTotal;

        bool isNewUsage = false;
        bool isSessionRollback = false;

        // Active sessions newest first, with the current usage and the full usage list loaded for
        // the checks below.
        var usageSessionQuery = cx.UsageSessions.Include(x => x.CurrentUsage).Include(x => x.Usage)
                                        .OrderByDescending(x => x.Id).Where(x => x.IsActive);

        var userUsageSessionsList = await usageSessionQuery.Where(x => x.UserId == userId).ToListAsync(ct);

        // Only a warning is logged; the newest active session is the one billed.
        if (userUsageSessionsList.Count > 1)
            LogAddWarning($@"Multiple active usage sessions found for user with id {userId}.", SharedLib.LogCategories.Operation);

        var userUsageSession = userUsageSessionsList.FirstOrDefault();

        Usage? userUsageItem = userUsageSession?.CurrentUsage;

        var result_currentRateUsage = userUsageItem as UsageUserSession;
        var result_UsageSession = userUsageSession;

        // The existing current usage is dropped (set to null) when it belongs to another user
        // session or no longer matches what should bill now. A rate usage survives only when no
        // time line takes precedence, a profile is given, and the rate id, profile stamp and rate
        // value are all unchanged.
        if (result_currentRateUsage is not null)
        {
            if (result_currentRateUsage.UserSessionId != userSessionId)
                result_currentRateUsage = null;
            else if (result_currentRateUsage is UsageRate existingRate)
            {
                if (!userBillingOption.HasFlag(BillingOption.Time) && usageTimeInvoiceLines.Count() > 0)
                    result_currentRateUsage = null;
                else if (!userBillingOption.HasFlag(BillingOption.TimeFixed) && usageTimeFixedInvoiceLines.Count() > 0)
                    result_currentRateUsage = null;
                else if (billProfileId is not null)
                {
                    if (currentRate!.Id != existingRate.BillRateId)
                        result_currentRateUsage = null;
                    else if (existingRate.BillProfileStamp != billProfileStamp)
                        result_currentRateUsage = null;
                    else if (existingRate.Rate != currentRate.Rate)
                        result_currentRateUsage = null;
                }
                else
                    result_currentRateUsage = null;
            }
            else if (result_currentRateUsage is UsageTime existingTime)
            {
                // A time usage is kept only while the first valid time invoice line is still the
                // one it references.
                if (usageTimeInvoiceLines.Any())
                {
                    var invoiceLine = usageTimeInvoiceLines.First();

                    if (invoiceLine.Id != existingTime.InvoiceLineId)
                        result_currentRateUsage = null;
                }
                else
                    result_currentRateUsage = null;
            }
            else if (result_currentRateUsage is UsageTimeFixed existingTimeFixed)
            {
                // A fixed-time usage is kept while its line is still among the valid ones and no
                // time line takes precedence.
                if (!usageTimeFixedInvoiceLines.Any(il => il.Id == existingTimeFixed.InvoiceLineId))
                    result_currentRateUsage = null;

                if (!userBillingOption.HasFlag(BillingOption.Time) && usageTimeInvoiceLines.Any())
                    result_currentRateUsage = null;
            }
        }

        // A replacement is picked in order: time invoice line, then fixed-time invoice line, then
        // the bill rate. If none applies, the method returns true at the next check.
        if (result_currentRateUsage is null)
        {
            isNewUsage = true;

            if (!userBillingOption.HasFlag(BillingOption.Time) && usageTimeInvoiceLines.Count() > 0)
            {
                var invoiceLine = usageTimeInvoiceLines.First();

                result_currentRateUsage = new UsageTime
                {
                    UserId = userId,
                    UserSessionId = userSessionId,
                    InvoiceLineId = invoiceLine.Id,
                };
            }
            else if (!userBillingOption.HasFlag(BillingOption.TimeFixed) && usageTimeFixedInvoiceLines.Count() > 0)
            {
                var invoiceLine = usageTimeFixedInvoiceLines.First();

                result_currentRateUsage = new UsageTimeFixed
                {
                    UserId = userId,
                    UserSessionId = userSessionId,
                    InvoiceLineId = invoiceLine.Id,
                };
            }
            else if (billProfileId is not null)
            {
                result_currentRateUsage = new UsageRate
                {
                    UserSessionId = userSessionId,
                    BillProfileStamp = billProfileStamp,
                    UserId = userId,
                    BillRateId = currentRate!.Id,
                    BillRate = currentRate,
                    Rate = currentRate.Rate,
                };
            }
        }

        if (result_currentRateUsage is null)
            return true;

        // A new session is saved at once so its generated Id can be assigned to the usage item
        // further down.
        if (result_UsageSession is null)
        {
            result_UsageSession = new UsageSession { IsActive = true, UserId = userId };
            cx.UsageSessions.Add(result_UsageSession);
            await cx.SaveChangesAsync(ct);
        }

        var currentRateUsage = result_currentRateUsage as UsageRate;

        decimal rateValue = default;
        bool newRate = true;

        if (currentRateUsage is not null)
        {
            double totalCurrentSeconds = 0;

            List<UsageRate> currentUsageTotalizer = default!;

            if (result_UsageSession is not null)
            {
                // Rate usages newest first; TakeWhile keeps only the unbroken newest run that
                // belongs to this user session.
                currentUsageTotalizer = result_UsageSession.Usage
                    .OfType<UsageRate>()
                    .OrderByDescending(rateUsage => rateUsage.Id)
                    .ToList();

                List<UsageRate> currentActiveUsages = currentUsageTotalizer
                    .TakeWhile(x => x.UserSessionId == userSessionId)
                    .ToList();

                // newRate is true when the session holds no older rate usages beyond that run; it
                // is passed to pricing and decides whether start and minimum fees are set.
                newRate = currentUsageTotalizer.Skip(currentActiveUsages.Count()).Any() == false;

                // Seconds already billed in this user session's rate usages; a just-created usage
                // is not in this list yet.
                totalCurrentSeconds = currentActiveUsages.Select(x => x.Seconds).DefaultIfEmpty().Sum();
            }

            // With the Package option the balance is zero, so any positive charge counts as a
            // shortfall and the check below returns true.
            if (userBillingOption.HasFlag(BillingOption.Package))
                billBalance = default;

            double totalSeconds = totalCurrentSeconds + spanSeconds;

            // The charge is the cumulative price after the span minus the price before it. If
            // pricing gave 1.00 for 3600 seconds and 1.25 for 4500 seconds (3600 plus a 900-second
            // span), rateValue would be 0.25. Seconds are truncated to int.
            decimal totalMoney = BillRateGetMoneyForTime(currentRate!,
                                                (int)totalCurrentSeconds, newRate);

            decimal currentMoney = BillRateGetMoneyForTime(currentRate!,
                                                (int)totalSeconds, newRate);

            rateValue = currentMoney - totalMoney;

            bool rateValueLimitted = creditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.Sales);

            if (rateValueLimitted)
            {
                // With the Sales option, the user's sales credit further reduces the available
                // balance.
                billBalance -= await GetUserSalesCreditAsync(userId, cx, ct);
            }

            // A shortfall means the balance cannot cover this span's charge.
            isSessionRollback = billBalance < rateValue;

            if (isSessionRollback)
            {
                var creditBasedLimit = creditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.BasedOnCreditLimit);
                var deposiBasedtLimit = !creditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.BasedOnCreditLimit) &&
                                        !creditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.BasedOnDepositBalance);

                // Returns without recording when negative balances are not allowed, when the
                // Package option is set, or when neither the credit-limit nor the deposit-balance
                // basis is set.
                if ((!isNegativeAllowed || userBillingOption.HasFlag(BillingOption.Package)) || deposiBasedtLimit)
                    return true;

                // Reached only with the deposit-balance basis, where the credit limit extends the
                // balance. A balance of -2 and a limit of 5 give 3, which covers 0.25. With the
                // credit-limit basis, no further check is made.
                if (!creditBasedLimit)
                {
                    var totalLimit = billBalance + creditLimit;

                    if (totalLimit < rateValue)
                        return true;
                }
            }
        }

        if (isNewUsage)
        {
            // The previous current usage is detached so this context stops tracking or saving it.
            var currentUsageItem = result_UsageSession?.CurrentUsage;

            if (currentUsageItem is not null)
                cx.Entry(currentUsageItem).State = EntityState.Detached;

            result_currentRateUsage.UsageSessionId = result_UsageSession!.Id;
            cx.Usage.Add(result_currentRateUsage);

            // Saved first so the new usage has an Id before the session points to it.
            await cx.SaveChangesAsync(ct);

            result_UsageSession.CurrentUsageId = result_currentRateUsage.Id;
            cx.Entry(result_UsageSession).Property(x => x.CurrentUsageId).IsModified = true;
        }

        if (currentRateUsage is not null)
        {
            // Start and minimum fees are copied to the session only for a session's first rate
            // usage, and only when the rate allows initial values.
            if (!currentRate!.Options.HasFlag(BillRateOptionType.DontAllowInitialValues))
            {
                if (newRate)
                {
                    result_UsageSession!.StartFee = currentRate.StartFee;
                    result_UsageSession!.MinimumFee = currentRate.MinimumFee;

                    cx.Entry(result_UsageSession).Property(x => x.StartFee).IsModified = true;
                    cx.Entry(result_UsageSession).Property(x => x.MinimumFee).IsModified = true;
                }

            }

            // The rate usage accumulates the charge of every span billed through it.
            currentRateUsage!.Total += rateValue;
            cx.Entry(currentRateUsage).Property(x => x.Total).IsModified = true;
        }
        else if (result_currentRateUsage is UsageTime usageTime)
        {
            // The span is taken off the line's available seconds. With 600 available and a
            // 60-second span, 540 remain; with 30 available, -30 remain and the line is flagged
            // depleted.
            double secondsAvaliable = InvoiceLineTimeGetAvaliable(usageTime.InvoiceLineId.Value, cx);

            secondsAvaliable -= spanSeconds;

            if (secondsAvaliable <= 0)
            {
                var invoiceLine = await cx.DemandFindEntityAsync<InvoiceLineTime>(usageTime.InvoiceLineId, ct);

                invoiceLine.IsDepleted = true;

                cx.Entry(invoiceLine).Property(x => x.IsDepleted).IsModified = true;
            }
        }
        else if (result_currentRateUsage is UsageTimeFixed usageTimeFixed)
        {
            // Same depletion rule as above, for a fixed-time invoice line.
            double secondsAvaliable = InvoiceLineTimeFixedGetAvaliable(usageTimeFixed.InvoiceLineId.Value, cx);

            secondsAvaliable -= spanSeconds;

            if (secondsAvaliable <= 0)
            {
                var invoiceLine = await cx.DemandFindEntityAsync<InvoiceLineTimeFixed>(usageTimeFixed.InvoiceLineId, ct);

                invoiceLine.IsDepleted = true;

                cx.Entry(invoiceLine).Property(x => x.IsDepleted).IsModified = true;
            }
        }

        bool bIsDirty = false;

        // NegativeSeconds counts consecutive seconds billed during a shortfall. Two short
        // 60-second spans give 120, and the count resets to 0 at the first covered span.
        if (!isSessionRollback)
        {
            if (result_UsageSession!.NegativeSeconds > 0)
            {
                result_UsageSession!.NegativeSeconds = 0;
                bIsDirty = true;
            }
        }
        else
        {
            result_UsageSession!.NegativeSeconds += spanSeconds;
            bIsDirty = true;
        }
        if (bIsDirty)
            cx.Entry(result_UsageSession!).Property(x => x.NegativeSeconds).IsModified = true;

        // Only positive charges raise RatesTotal, which the next call counts in the active-session
        // total when computing the balance.
        if (rateValue > decimal.Zero)
        {
            result_UsageSession.RatesTotal += rateValue;

            cx.Entry(result_UsageSession).Property(x => x.RatesTotal).IsModified = true;
        }

        // Seconds advance for every usage kind, including shortfall spans that got this far.
        result_UsageSession.CurrentSecond += spanSeconds;

        result_currentRateUsage.Seconds += spanSeconds;

        cx.Entry(result_UsageSession).Property(x => x.CurrentSecond).IsModified = true;
        cx.Entry(result_currentRateUsage).Property(x => x.Seconds).IsModified = true;

        // One save writes all the property changes marked above, along with the depletion flags.
        await cx.SaveChangesAsync(ct);
        return false;
    }
}
#pragma warning restore SYSLIB0050
