/*
 * Builds an ordered, simulated timeline of how a user's remaining play time would be consumed,
 * starting at a given moment. It loads the user's balance, credit settings, active session and
 * billing options in one projection, and loads two in-memory lists of prepaid time: time offers
 * and fixed time. A loop then fills one level per cycle, in this order of preference: an active
 * time offer, then fixed time, then a bill rate paid from money or credit. Each level advances a
 * shared clock and consumes seconds on the in-memory lists. Offers and fixed time still unused at
 * the end are appended as levels with no activation time.
 */
using CoreLib;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services
{
    public sealed partial class UserUsageTimeLevelService
    {
        public async Task<IEnumerable<UserUsageTimeLevelModel>> GetAsync(
            int userId,
            int? hostGroupId,
            DateTime? startTime,
            CancellationToken cancellationToken = default)
        {
            // Falls back to the local clock when no start time is given. The value is advanced by
            // each level's usable seconds, so every ActivationTime is the end of the previous
            // level.
            DateTime currentTime = startTime != null ? startTime.Value.WithoutMilliSeconds() : DateTime.Now.WithoutMilliSeconds();

            // One context serves the projection, the host group lookup, both state loaders and the
            // bill rate queries inside the loop, and is disposed when the method returns.
            using var dbContext = _dbContextProvider.GetDbNonProxyContext();

            // SingleAsync throws if the user id matches no row or several. Deposits is the Balance
            // of the deposit transaction with the highest Id, which is 0 when there is none.
            // UnpaidUsage sums non-voided session invoice lines on non-voided, non-closed
            // invoices. UnpaidInvoices sums the outstanding amount of open invoices that have no
            // session lines, so the two amounts don't overlap.
            var userParameters = await dbContext.UsersMember
                .Where(user => user.Id == userId)
                .Select(user => new
                {
                    user.UserGroupId,
                    user.UserGroup.BillProfileId,
                    user.UserGroup.BillingOptions,
                    user.UserGroup.CreditLimitOptions,
                    user.UserGroup.CreditLimit,
                    user.UserGroup.IsNegativeBalanceAllowed,
                    UserIsNegativeBalanceAllowed = user.IsNegativeBalanceAllowed,
                    UserBillingOptions = user.BillingOptions,
                    Deposits = user.Deposits
                        .OrderByDescending(transaction => transaction.Id)
                        .Select(transaction => transaction.Balance)
                        .FirstOrDefault(),
                    UnpaidUsage = user.InvoiceLines
                        .OfType<InvoiceLineSession>()
                        .Where(invoiceLine => !invoiceLine.IsVoided)
                        .Where(invoiceLine => !invoiceLine.Invoice.IsVoided)
                        .Where(invoiceLine => invoiceLine.Invoice.Status != SharedLib.InvoiceStatus.Closed)
                        .Select(invoiceLine => invoiceLine.Total)
                        .Sum(),
                    UnpaidActiveUsage = user.UsageSessions
                        .Where(usageSession => usageSession.IsActive == true)
                        .Select(usageSession => usageSession.RatesTotal)
                        .Sum(),
                    UnpaidInvoices = user.Invoices
                        .Where(a => !a.InvoiceLines.Any(b => b is InvoiceLineSession) && !a.IsVoided && a.Status != SharedLib.InvoiceStatus.Closed)
                        .Select(a => a.Outstanding)
                        .Sum(),
                    ActiveSessionId = user.UserSessions
                        .Where(session => session.State.HasFlag(SharedLib.SessionState.Active))
                        .Select(session => (int?)session.Id)
                        .FirstOrDefault(),
                    ActiveUsageSession = user.UsageSessions
                        .Where(usageSession => usageSession.IsActive)
                        .Select(usageSession => new
                        {
                            ActiveUsageSessionId = (int?)usageSession.Id,
                            usageSession.CurrentUsage,
                            Rates = usageSession.Usage
                                .OfType<UsageRate>()
                                .Select(usage => new { usage.BillRateId, Span = usage.Seconds })
                        })
                        .FirstOrDefault()
                })
                .SingleAsync(cancellationToken);

            decimal money = userParameters.Deposits;
            // A user-level setting, when present, overrides the user group's setting.
            bool isNegativeBalanceAllowed = userParameters.UserIsNegativeBalanceAllowed ?? userParameters.IsNegativeBalanceAllowed;
            // With the BillingProfile flag, credit is the group's CreditLimit. With only
            // InfiniteCredit, it is null, which later code treats as unlimited credit. With
            // neither flag, it is 0.
            decimal? credit = (userParameters.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.BillingProfile) ||
                userParameters.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.InfiniteCredit)) ?
                    (userParameters.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.BillingProfile) ? userParameters.CreditLimit : (decimal?)null) : (decimal)0;
            decimal? actualCredit = credit;
            money -= userParameters.UnpaidActiveUsage + userParameters.UnpaidUsage;
            if (userParameters.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.AllowMultipleCredit))
            {
                money -= userParameters.UnpaidInvoices;
            }
            // A negative balance eats into the credit: continuing the example, credit 20 becomes
            // actualCredit 18. Unlimited (null) credit is left untouched.
            if (actualCredit != null && money < 0)
            {
                actualCredit += money;
            }

            int? billProfileId = userParameters.BillProfileId;
            // An enabled bill profile set for this user group on the given host group replaces the
            // group's default profile. SingleOrDefaultAsync throws if several enabled rows match.
            if (hostGroupId != null)
            {
                int? hostGroupBillProfileId = await dbContext.HostGroupBillProfile
                    .Where(hostGroup => hostGroup.UserGroupId == userParameters.UserGroupId)
                    .Where(billProfile => billProfile.HostGroupId == hostGroupId)
                    .Where(billProfile => billProfile.IsEnabled == true)
                    .Select(hostgroup => hostgroup.BillProfileId)
                    .SingleOrDefaultAsync(cancellationToken);
                if (hostGroupBillProfileId != null)
                {
                    billProfileId = hostGroupBillProfileId;
                }
            }

            // The user's own billing options win over the group's when set.
            SharedLib.BillingOption billingOptions = userParameters.UserBillingOptions ?? userParameters.BillingOptions;

            // Seconds already used per bill rate in the active session. For example, two UsageRate
            // entries of 600 and 300 seconds for rate 3 give {3: 900}. The dictionary is empty
            // when there is no active session.
            Dictionary<int, double> currentRates = userParameters.ActiveUsageSession?.Rates
                .GroupBy(x => x.BillRateId).ToDictionary(x => x.Key, x => x.Sum(usage => usage.Span)) ?? new Dictionary<int, double>();

            // Both lists are mutated in place by the loop through UsedSeconds and FirstUsageDate.
            // They are read again after the loop, so leftovers reflect what the simulation
            // consumed.
            var timeProductState = await GetUserUnusedInvoiceLineTimesAndTotalSecondsAsync(userId, null, currentTime, dbContext, cancellationToken);

            var timeFixedState = await TimeFixedStateGetAsync(userId, dbContext, cancellationToken);

            // index becomes each level's ActivationOrder and caps the loop at MAX_CYCLES.
            // lastZeroAvailable counts consecutive rate levels and is reset whenever an offer or
            // fixed time is used.
            int index = 0, lastZeroAvailable = 0;
            List<UserUsageTimeLevelModel> levels = new();

            while (true)
            {
                index++;
                if (index > MAX_CYCLES)
                {
                    _logger.LogWarning("Maximum cycles reached.");
                    break;
                }

                // This query is deferred and closes over currentTime, so every Any, First or Where
                // on it re-runs InvoiceLineTimeWillValidateAfter against the clock at that moment.
                // Entries for which it returns -1 are dropped.
                var usableItems = timeProductState
                    .Where(x => x.AvailableSeconds > 0)
                    .OrderBy(x => x.UseOrder).ThenBy(x => x.PurchaseDate)
                    .Select(x => new { StartAfter = InvoiceLineTimeWillValidateAfter(x, currentTime, out var rangeExpiresAfter, out var useRangeExpiresAfter, out var productExpireAfter), RangeExpiresAfter = rangeExpiresAfter, UseRangeExpiresAfter = useRangeExpiresAfter, ProductExpireAfter = productExpireAfter, InvoiceLine = x })
                    .Where(x => x.StartAfter != -1);

                // Time offers are considered when the Time billing option is off, or when the
                // active session is currently on a time offer. In the second case, only that
                // session's invoice line is allowed.
                if (!billingOptions.HasFlag(SharedLib.BillingOption.Time) ||
                    userParameters.ActiveUsageSession?.CurrentUsage is UsageTime)
                {
                    if (billingOptions.HasFlag(SharedLib.BillingOption.Time) &&
                        userParameters.ActiveUsageSession?.CurrentUsage is UsageTime usageTime)
                    {
                        usableItems = usableItems.Where(state => state.InvoiceLine.Id == usageTime.InvoiceLineId).ToList();
                    }

                    // A StartAfter of -2 marks an offer that can be used right now. Offers are
                    // taken in UseOrder, then purchase date.
                    var activeItems = usableItems.Where(x => x.StartAfter == -2);
                    if (activeItems.Any())
                    {
                        var currentState = activeItems.First();

                        double usableSeconds = currentState.InvoiceLine.AvailableSeconds;
                        double availableSeconds = usableSeconds;

                        // Min over nullable doubles ignores nulls and is null only when all three
                        // are null. Example: 3600 seconds available and a range ending after 1800
                        // seconds give usableSeconds 1800 and an expiration 1800 seconds from now.
                        var ars = new List<double?>() { currentState.RangeExpiresAfter, currentState.UseRangeExpiresAfter, currentState.ProductExpireAfter };

                        var arsMin = ars.Min();

                        DateTime? usableSecondsUntil = null;

                        if (arsMin != null)
                        {
                            usableSeconds = usableSeconds <= arsMin ? usableSeconds : arsMin.Value;
                            usableSecondsUntil = currentTime.AddSeconds(usableSeconds);
                        }

                        // Another offer with no expiry bounds that becomes usable before the
                        // current one runs out cuts the current level short at that offer's start.
                        // The next cycle then re-evaluates which offer is active.
                        var usableItemsNext = usableItems
                            .Where(state =>
                                state.RangeExpiresAfter == null &&
                                state.UseRangeExpiresAfter == null &&
                                state.ProductExpireAfter == null &&
                                state.InvoiceLine.Id != currentState.InvoiceLine.Id &&
                                state.StartAfter >= 0 &&
                                state.StartAfter < usableSeconds)
                            .OrderBy(x => x.StartAfter);

                        if (usableItemsNext.Any())
                        {
                            var addDay = usableItemsNext.First();
                            usableSeconds = addDay.StartAfter;
                        }

                        // The break also covers the case where a candidate offer has a StartAfter
                        // of zero, which cuts usableSeconds to zero.
                        if (usableSeconds <= 0)
                            break;

                        // For an absolute expiration counted from login, the simulated start marks
                        // first use if the offer has never been used, so later expiry checks see
                        // it.
                        if (currentState.InvoiceLine.ExpirationOptions.HasFlag(SharedLib.ProductTimeExpirationOptionType.Absolute) &&
                            currentState.InvoiceLine.ExpireFromOptions.HasFlag(SharedLib.ExpireFromOptionType.Login))
                        {
                            if (currentState.InvoiceLine.FirstUsageDate == null)
                            {
                                currentState.InvoiceLine.FirstUsageDate = currentTime;
                            }
                        }

                        // Consumes the seconds on the shared state object that the next cycle and
                        // the leftover listing read.
                        currentState.InvoiceLine.UsedSeconds += usableSeconds;

                        levels.Add(new()
                        {
                            TimeOffer = new()
                            {
                                InvoiceLineId = currentState.InvoiceLine.Id,
                                ProductId = currentState.InvoiceLine.ProductTimeId,
                                PurchaseTime = currentState.InvoiceLine.PurchaseDate.ToUniversalTime(),
                                FirstUsageTime = currentState.InvoiceLine.FirstUsageDate?.ToUniversalTime(),
                                ExpirationTime = usableSecondsUntil?.ToUniversalTime(),
                                RemainingMinutes = ToMinutes(availableSeconds)
                            },
                            UsableMinutes = ToMinutes(usableSeconds),
                            ActivationOrder = index,
                            ActivationTime = currentTime.ToUniversalTime(),
                            UsageType = UsageType.TimeOffer
                        });
                        // Activation times are reported in UTC for every level kind.
                        currentTime = currentTime.AddSeconds(usableSeconds);
                        lastZeroAvailable = 0;
                        continue;
                    }
                }
                // Fixed time follows the same rule as offers, keyed on the TimeFixed option and a
                // UsageTimeFixed current usage. Lines with the fewest available seconds are used
                // first.
                if (!billingOptions.HasFlag(SharedLib.BillingOption.TimeFixed) ||
                    userParameters.ActiveUsageSession?.CurrentUsage is UsageTimeFixed)
                {
                    var invoiceLinesActive = timeFixedState
                            .Where(x => x.AvailableSeconds > 0)
                            .OrderBy(x => x.AvailableSeconds).ToList();

                    if (billingOptions.HasFlag(SharedLib.BillingOption.TimeFixed) &&
                        userParameters.ActiveUsageSession?.CurrentUsage is UsageTimeFixed usageTimeFixed)
                    {
                        invoiceLinesActive = invoiceLinesActive.Where(state => state.Id == usageTimeFixed.InvoiceLineId).ToList();
                    }

                    if (invoiceLinesActive.Any())
                    {
                        var currentState = invoiceLinesActive.First();

                        double usableSeconds = currentState.AvailableSeconds;
                        var allAvailableSeconds = usableSeconds;
                        // Without the Time option, fixed time stops where the earliest upcoming
                        // offer starts. This lets that offer be picked up on the next cycle.
                        if (!billingOptions.HasFlag(SharedLib.BillingOption.Time))
                        {
                            var rangesWithSmallerDistance = usableItems
                               .Where(x => x.StartAfter < usableSeconds)
                               .OrderBy(x => x.StartAfter);
                            if (rangesWithSmallerDistance.Any())
                            {
                                var addDay = rangesWithSmallerDistance.First();
                                usableSeconds = addDay.StartAfter;

                            }
                        }

                        // Consumed on the shared object, so this line drops out once its available
                        // seconds reach zero.
                        currentState.UsedSeconds += usableSeconds;

                        levels.Add(new()
                        {
                            TimeFixed = new()
                            {
                                PurchaseTime = currentState.PurchaseDate.ToUniversalTime(),
                                InvoiceLineId = currentState.Id,
                                TotalMinutes = UserUsageTimeLevelService.ToMinutes(currentState.TotalSeconds),
                                RemainingMinutes = UserUsageTimeLevelService.ToMinutes(allAvailableSeconds)
                            },
                            UsableMinutes = UserUsageTimeLevelService.ToMinutes(usableSeconds),
                            ActivationOrder = index,
                            ActivationTime = currentTime.ToUniversalTime(),
                            UsageType = UsageType.TimeFixed
                        });
                        currentTime = currentTime.AddSeconds(usableSeconds);
                        lastZeroAvailable = 0;
                        continue;
                    }
                }
                // Reaching here means no offer or fixed time applied in this cycle. Free billing,
                // a missing bill profile, or a profile with no rates ends the timeline.
                if (billingOptions.HasFlag(SharedLib.BillingOption.Free))
                {
                    break;
                }
                if (!billProfileId.HasValue)
                {
                    break;
                }
                // Rates are reloaded with their steps, days and times on every rate cycle.
                var billrates = dbContext.BillRates
                        .Include(x => x.BillRateSteps)
                        .Include(x => x.Days).ThenInclude(day => day.Times)
                        .Where(x => x.BillProfileId == billProfileId)
                        .ToList();

                if (!billrates.Any())
                {
                    break;
                }
                // Counts rate cycles since the last offer or fixed level. This count ends the
                // unlimited-credit case below once it reaches the number of rates.
                lastZeroAvailable++;
                bool inCredit = default;
                // The week position of the clock selects the bill rate in effect. zmax is an
                // optional bound returned by that lookup. Single throws if the returned id is not
                // among the loaded rates.
                int weeklySecond = (int)currentTime.WeeklySecond();
                var weeklyBillRateMap = UserUsageTimeLevelService.BillRateWeeklyMap(billrates);
                var weeklyBillRateId = UserUsageTimeLevelService.BillRateGetWeeklyGet(weeklyBillRateMap, weeklySecond, out int? zmax);
                var billRate = billrates.Single(billRate => billRate.Id == weeklyBillRateId);

                double? usable = null;
                int? next = default;

                // Without the Time option, the earliest upcoming offer start, truncated to whole
                // seconds, also bounds this rate level.
                if (!billingOptions.HasFlag(SharedLib.BillingOption.Time) && usableItems.Any())
                {
                    var ilp = usableItems.OrderBy(x => x.StartAfter).First();
                    next = (int)ilp.StartAfter;
                }

                // TryAdd is true only when the rate had no entry yet, meaning no seconds were used
                // on it in the active session. The dictionary then keeps a 0 entry for later
                // cycles.
                bool mxp = currentRates.TryAdd(billRate.Id, 0);
                int? max = default;

                // The bound is the smaller of the two when both exist. For example, zmax 7200 and
                // next 1800 give max 1800.
                if (zmax.HasValue || next.HasValue)
                {
                    if (zmax.HasValue && next.HasValue)
                    {
                        max = Math.Min(zmax.Value, next.Value);
                    }
                    else
                    {
                        max = zmax.HasValue ? zmax : next;
                    }

                    if (max.GetValueOrDefault() <= 0)
                    {
                        _logger.LogWarning("Max usable seconds produced unexpected zero value.");
                    }
                }

                // With no bound, all remaining money is turned into time and money drops to zero.
                // If that yields nothing and negative balance is allowed, the level is in credit.
                // Unlimited credit leaves usable null (open-ended); a finite credit is spent in
                // full the same way.
                if (max == null)
                {
                    usable = BillRateGetTimeForMoney(billRate, money, mxp);
                    if (usable > 0)
                    {
                        money = default;
                    }
                    if (usable <= 0 && isNegativeBalanceAllowed)
                    {
                        inCredit = true;

                        if (actualCredit == null)
                        {
                            usable = null;
                        }
                        else
                        {
                            usable = BillRateGetTimeForMoney(billRate, actualCredit.Value, mxp);
                            if (usable > 0)
                            {
                                actualCredit = 0;
                            }
                        }
                    }
                }
                else
                {
                    // With a bound, money is charged for at most max seconds. The amount deducted
                    // is subtracted only when some time was bought, and credit is drawn the same
                    // way when money yields nothing.
                    var deducted = BillRateGetMoneyForTime(billRate, money, max.Value, out usable, mxp);
                    if (usable > 0)
                    {
                        money -= deducted;
                    }
                    if (usable <= 0 && isNegativeBalanceAllowed)
                    {
                        inCredit = true;

                        if (actualCredit == null)
                        {
                            usable = max;
                        }
                        else
                        {
                            deducted = BillRateGetMoneyForTime(billRate, actualCredit.Value, max.Value, out usable, mxp);
                            if (usable > 0)
                            {
                                actualCredit -= deducted;
                            }
                        }
                    }

                    // With no result or unlimited credit, the level runs to the bound. Once the
                    // rate cycles reach the count of rates, usable becomes null: one final
                    // open-ended level is added and the loop ends.
                    if (usable == null || (actualCredit == null && isNegativeBalanceAllowed))
                    {
                        usable = max;
                        if (usable != null && lastZeroAvailable >= billrates.Count)
                            usable = null;
                    }
                }

                // A null usable passes this check, since lifted comparisons with null are false.
                if (usable <= 0)
                    break;

                // Null minutes mark an open-ended rate level.
                int? startMinte = usable != null ? ToMinutes(usable.Value) : null;
                levels.Add(new()
                {
                    Rate = new()
                    {
                        RemainingMinutes = startMinte,
                        HourlyRate = billRate.Rate,
                        BillRateId = weeklyBillRateId,
                        InCredit = inCredit,
                    },
                    UsableMinutes = startMinte,
                    ActivationTime = currentTime.ToUniversalTime(),
                    ActivationOrder = index,
                    UsageType = UsageType.Rate,
                });

                // An open-ended level has no end time to advance to, so it is always the last
                // level from the loop.
                if (usable == null)
                    break;

                currentTime = currentTime.AddSeconds(usable.Value);
            }

            // Offers still holding seconds are re-evaluated at the final clock and listed without
            // an activation time. Their minutes are capped by the product and use-range
            // expirations.
            var leftOverOffers = timeProductState
                .Where(x => x.AvailableSeconds > 0)
                .OrderBy(x => x.UseOrder).ThenBy(x => x.PurchaseDate)
                .Select(x => new { StartAfter = InvoiceLineTimeWillValidateAfter(x, currentTime, out var rangeExpiresAfter, out var useRangeExpiresAfter, out var productExpireAfter), RangeExpiresAfter = rangeExpiresAfter, UseRangeExpiresAfter = useRangeExpiresAfter, ProductExpireAfter = productExpireAfter, InvoiceLine = x })
                .Where(x => x.StartAfter != -1);

            foreach (var state in leftOverOffers)
            {
                double? usableSeconds = new List<double?>() { state.ProductExpireAfter, state.UseRangeExpiresAfter, state.InvoiceLine.AvailableSeconds }.Min();
                int usableMinutes = UserUsageTimeLevelService.ToMinutes(usableSeconds ?? state.InvoiceLine.AvailableSeconds);

                levels.Add(new()
                {
                    TimeOffer = new()
                    {
                        InvoiceLineId = state.InvoiceLine.Id,
                        PurchaseTime = state.InvoiceLine.PurchaseDate.ToUniversalTime(),
                        FirstUsageTime = state.InvoiceLine.FirstUsageDate,
                        ExpirationTime = null,
                        ProductId = state.InvoiceLine.ProductTimeId,
                        RemainingMinutes = usableMinutes
                    },
                    ActivationTime = null,
                    UsableMinutes = usableMinutes,
                    UsageType = UsageType.TimeOffer
                });
            }

            // Remaining fixed time is listed by purchase date, again without an activation time.
            var timeFixedStateOrdered = timeFixedState
                .Where(x => x.AvailableSeconds > 0)
                .OrderBy(x => x.PurchaseDate);

            foreach (var state in timeFixedStateOrdered)
            {
                levels.Add(new()
                {
                    TimeFixed = new()
                    {
                        TotalMinutes = UserUsageTimeLevelService.ToMinutes(state.TotalSeconds),
                        InvoiceLineId = state.Id,
                        PurchaseTime = state.PurchaseDate.ToUniversalTime(),
                        RemainingMinutes = UserUsageTimeLevelService.ToMinutes(state.AvailableSeconds)
                    },
                    ActivationTime = null,
                    UsableMinutes = UserUsageTimeLevelService.ToMinutes(state.AvailableSeconds),
                    UsageType = UsageType.TimeFixed
                });
            }

            return levels;
        }
    }
}
