/*
 * Bills one span of a user's session time against the database, in a synchronous and an
 * asynchronous form that follow the same path but compute credit differently. Each call loads the
 * bill rate for the current time, the valid time and fixed-time invoice lines and a credit figure.
 * It then takes the newest active UsageSession and decides whether its current usage can be kept
 * or whether a new UsageTime, UsageTimeFixed or UsageRate must be built. Rate usages are priced as
 * the money difference between the seconds billed before and after the span, then checked against
 * credit and credit limit. Session and usage counters are then updated on the passed context and
 * saved; true comes back when nothing was billed.
 */
using CoreLib;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using SharedLib;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Data;
using Microsoft.EntityFrameworkCore;

#pragma warning disable IDE0130, AvoidNotUsedParams
namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository
    {
        /// <summary>
        /// Returns true without charging when no usage source applies or the credit rules refuse
        /// the span, and false after spanSeconds has been added to the session and usage and saved.
        /// Every change goes through the caller's context cx, and SaveChanges is called on it more
        /// than once, first to give newly added rows their Ids.
        /// </summary>
        bool BillSession(int userId, double spanSeconds, bool isNegativeAllowed, decimal creditLimit,
            int userSessionId, int? hostGroupId, int? userGroupId, int? billProfileId, BillingOption userBillingOption, DateTime currentTime, CreditLimitOptionType creditLimitOptions, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            BillRate? dbBillRate = null;
            BillProfile? dbbillProfile = null;

            // Without a bill profile the stamp falls back to the current local time; it is only
            // stored on rate usages, which are built only when a profile is given.
            var billProfileStamp = DateTime.Now;
            if (billProfileId != null)
            {
                dbbillProfile = cx.DemandFind<BillProfile>(billProfileId.Value);
                // The profile's last modification time, or its creation time if it was never
                // modified, is stored on each rate usage so that a later edit to the profile
                // forces a new usage.
                billProfileStamp = dbbillProfile.ModifiedTime ?? dbbillProfile.CreatedTime;

                // The rate is picked from the value WeeklySecond gives for currentTime, truncated
                // to an int and passed with the profile id to BillRateIdGetForTime.
                int seconds = (int)currentTime.WeeklySecond();
                int billRateId = BillRateIdGetForTime(billProfileId.Value, seconds, cx);
                dbBillRate = cx.DemandFind<BillRate>(billRateId);
                // Loads the rate's steps into the tracked entity before the rate is handed to
                // BillRateGetMoneyForTime.
                cx.Entry(dbBillRate).Collection(x => x.BillRateSteps).Load();
            }
            // These two lists decide which kind of usage is kept or created below; only the first
            // entry of each serves as a usage source.
            var invoiceLineTimes = InvoiceLineTimeValidGet(userId, hostGroupId, currentTime, cx);
            var invoiceLineTimeFixeds = InvoiceLineTimeFixedValidGet(userId, cx);
            // Balance of the user's newest deposit transaction by Id, or the type's default when
            // the user has no transactions.
            var lastDepositTransactionBalance = cx.DepositTransactions.AsNoTracking()
                .Where(x => x.UserId == userId)
                .OrderByDescending(transaction => transaction.Id)
                .Select(transaction => transaction.Balance)
                .FirstOrDefault();

            var cmd = cx.UsageSessions
                .AsNoTracking()
                .Where(us => us.UserId == userId);

            // Sums RatesTotal of the user's usage sessions that an invoice line ties to an invoice
            // that is neither voided nor paid; the nullable projection with DefaultIfEmpty turns
            // an empty set into 0.
            var invoiceTotal = cmd
                .Where(us => cx.InvoiceLineSession.Any(il => il.UsageSessionId == us.Id && !il.Invoice.IsVoided && il.Invoice.Status != InvoiceStatus.Paid))
                .Select(us => (decimal?)us.RatesTotal)
                .DefaultIfEmpty()
                .Sum() ?? 0;

            // Sums RatesTotal of the user's still active usage sessions.
            var invoiceExcludingInvoiceLinesSum = cx.UsageSessions
                .AsNoTracking()
                .Where(us => us.UserId == userId)
                .Where(us => us.IsActive)
                .Select(us => (decimal?)us.RatesTotal)
                .DefaultIfEmpty()
                .Sum() ?? 0;

            // Credit left for this span. Example: balance 50, unpaid invoiced sessions 10 and
            // active sessions 15 give 50 - 10 - 15 = 25.
            var creditTotalInvoice = lastDepositTransactionBalance - invoiceTotal - invoiceExcludingInvoiceLinesSum;

            // Set only when a new usage is built, which sends it through insertion and linking
            // further down.
            bool skipFeesToMinimumCheck = false;
            // Records that this span costs more than the available credit; it decides whether
            // NegativeSeconds grows or is reset.
            bool isNegativeOnLastSessionSession = false;

            var fromDbSessionsQuery = cx.UsageSessions
                .Include(x => x.CurrentUsage)
                .Include(x => x.Usage);

            // Unlike the sums above this query is not AsNoTracking and includes CurrentUsage and
            // Usage, since both are read and the session is changed and saved below.
            var theDbUserSessions = fromDbSessionsQuery.Where(x => x.IsActive && x.UserId == userId).OrderByDescending(x => x.Id).ToList();

            if (theDbUserSessions.Count() > 1)
            {
                LogAddWarning($"Multiple active usage sessions found for user with id {userId}.");
            }

            // When several active sessions exist, the newest by Id is the one billed.
            var theDbUserSession = theDbUserSessions.FirstOrDefault();
            // A current usage that is not a UsageUserSession is treated as absent.
            var currentUserUsage = theDbUserSession?.CurrentUsage as UsageUserSession;

            // A kept usage must belong to the same user session and still match the valid billing
            // source; any mismatch clears it so a new usage is built below.
            if (currentUserUsage != null)
            {
                if (currentUserUsage.UserSessionId != userSessionId)
                {
                    currentUserUsage = null;
                }
                else
                {
                    var existingRateUsage = currentUserUsage as UsageRate;
                    // A rate usage gives way to a valid time or fixed-time invoice line when the
                    // matching option flag is not set, and is also dropped when the rate id, the
                    // profile stamp or the rate amount has changed, or when no profile is given.
                    if (existingRateUsage != null)//rate
                    {
                        if (!userBillingOption.HasFlag(BillingOption.Time) && invoiceLineTimes.Count() > 0)
                        {
                            currentUserUsage = null;
                        }
                        else if (!userBillingOption.HasFlag(BillingOption.FixedTime) && invoiceLineTimeFixeds.Count() > 0)
                        {
                            currentUserUsage = null;
                        }
                        else if (billProfileId != null)
                        {
                            if (existingRateUsage.BillRateId != dbBillRate.Id)
                            {
                                currentUserUsage = null;
                            }
                            else if (existingRateUsage.BillProfileStamp != billProfileStamp)
                            {
                                currentUserUsage = null;
                            }
                            else if (existingRateUsage.Rate != dbBillRate.Rate)
                            {
                                currentUserUsage = null;
                            }
                        }
                        else
                        {
                            currentUserUsage = null;
                        }
                    }
                    else
                    {
                        var currentTimeUsage = currentUserUsage as UsageTime;
                        if (currentTimeUsage != null)//time
                        {
                            // A time usage survives only while the first valid time invoice line
                            // is the very line it was made for.
                            if (invoiceLineTimes.Count() > 0)
                            {
                                var invoiceLineTime = invoiceLineTimes.First();
                                if (invoiceLineTime.Id != currentTimeUsage.InvoiceLineId)
                                {
                                    currentUserUsage = null;
                                }
                            }
                            else
                            {
                                currentUserUsage = null;
                            }
                        }
                        else
                        {
                            var currentFixedTimeUsage = currentUserUsage as UsageTimeFixed;
                            // A fixed-time usage ends once no valid fixed-time line remains, or
                            // when time lines exist and the Time flag is not set; its line id is
                            // not compared.
                            if (currentFixedTimeUsage != null)//fixedTime
                            {
                                if (invoiceLineTimeFixeds.Count() == 0)
                                {
                                    currentUserUsage = null;
                                }
                                if (!userBillingOption.HasFlag(BillingOption.Time))
                                {
                                    if (invoiceLineTimes.Any())
                                    {
                                        currentUserUsage = null;
                                    }
                                }
                            }
                        }
                    }
                }

            }

            // Priority for a new usage: a valid time line when the Time flag is not set, then a
            // valid fixed-time line when FixedTime is not set, then the bill rate when a profile
            // was given.
            if (currentUserUsage == null)//new usage
            {
                skipFeesToMinimumCheck = true;

                if (!userBillingOption.HasFlag(BillingOption.Time) && invoiceLineTimes.Count() > 0)//time billing option
                {
                    var invoiceLineTime = invoiceLineTimes.First();

                    currentUserUsage = new UsageTime()
                    {
                        UserId = userId,
                        UserSessionId = userSessionId,
                        InvoiceLineId = invoiceLineTime.Id
                    };
                }
                else if (!userBillingOption.HasFlag(BillingOption.FixedTime) && invoiceLineTimeFixeds.Count() > 0)//fixed time billing option
                {
                    var invoiceLineTimeFixed = invoiceLineTimeFixeds.First();

                    currentUserUsage = new UsageTimeFixed()
                    {
                        UserId = userId,
                        UserSessionId = userSessionId,
                        InvoiceLineId = invoiceLineTimeFixed.Id
                    };
                }
                else if (billProfileId != null)//rate
                {
                    currentUserUsage = new UsageRate()
                    {
                        BillProfileStamp = billProfileStamp,
                        UserId = userId,
                        UserSessionId = userSessionId,
                        BillRateId = dbBillRate.Id,
                        BillRate = dbBillRate,
                        Rate = dbBillRate.Rate,
                    };
                }

            }

            // No time line, fixed-time line or bill profile applies, so nothing is billed.
            if (currentUserUsage == null)
            {
                return true;
            }

            //next usage
            if (theDbUserSession == null)//new session
            {
                // Saved at once so the session has an Id before a new usage points to it through
                // UsageSessionId.
                theDbUserSession = new UsageSession()
                {
                    IsActive = true,
                    UserId = userId,
                };
                cx.UsageSessions.Add(theDbUserSession);
                cx.SaveChanges();
            }

            decimal difference = decimal.Zero;
            bool newSession = true;
            // Only rate usages are priced in money; time and fixed-time usages keep difference at
            // zero and skip the credit check.
            var currentRateUsage = currentUserUsage as UsageRate;
            if (currentRateUsage != null)
            {
                double startSeconds = 0;
                if (theDbUserSession != null)
                {
                    // Rate usages already on this session, newest first; a newly built usage is
                    // not in this collection yet, since it is added to the context only further
                    // down.
                    var rateUsages = theDbUserSession.Usage
                        .OfType<UsageRate>()
                        .OrderByDescending(rateUsage => rateUsage.Id)
                        .ToList();

                    // The newest run of rate usages belonging to this user session; newSession is
                    // true only when no older rate usage from another user session lies behind
                    // that run. Example: usage ids 5 and 4 for user session 9 and id 3 for user
                    // session 7, with userSessionId 9, give a run of two and one left over, so
                    // newSession is false and startSeconds sums the seconds of 5 and 4.
                    var lastSessionRateUsageGroup = rateUsages.TakeWhile(x => x.UserSessionId == userSessionId).ToList();
                    newSession = !rateUsages.Skip(lastSessionRateUsageGroup.Count()).Any();
                    startSeconds = lastSessionRateUsageGroup
                        .Select(x => (double?)x.Seconds)
                        .DefaultIfEmpty()
                        .Sum() ?? 0;
                }

                // With the Free option credit becomes zero, so any positive difference counts as
                // negative and the Free check below refuses the span; a zero difference is still
                // billed.
                if (userBillingOption.HasFlag(BillingOption.Free))
                {
                    creditTotalInvoice = decimal.Zero;
                }

                // Seconds are truncated to int for pricing. Example: 120 seconds already billed in
                // this run and a 60 second span price the span as money at 180 minus money at 120.
                var endSeconds = startSeconds + spanSeconds;

                decimal startMoney = BillRateGetMoneyForTime(dbBillRate, (int)startSeconds, newSession);
                decimal endMoney = BillRateGetMoneyForTime(dbBillRate, (int)endSeconds, newSession);

                difference = endMoney - startMoney;

                // When SubtractUserSalesCredit is set, the amount from GetUserSalesCredit is taken
                // off the available credit before the comparison.
                var subtractUserSalesCredit = creditLimitOptions.HasFlag(CreditLimitOptionType.SubtractUserSalesCredit);
                if (subtractUserSalesCredit)
                {
                    var userSalesCredit = GetUserSalesCredit(userId, cx);
                    creditTotalInvoice -= userSalesCredit;
                }

                // When the span costs more than the credit left, it is refused without negative
                // allowance, with Free, or when neither IgnoreWhenNoNegativeSeconds nor
                // IgnoreWhenNoCreditUse is set. With IgnoreWhenNoNegativeSeconds set it is billed
                // without a limit check; with only IgnoreWhenNoCreditUse set the credit limit
                // applies.
                isNegativeOnLastSessionSession = creditTotalInvoice < difference;
                if (isNegativeOnLastSessionSession)
                {
                    var noNegativeSeconds = creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreWhenNoNegativeSeconds);
                    var noCreditUse = !creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreWhenNoNegativeSeconds) && !creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreWhenNoCreditUse);
                    if (!isNegativeAllowed || userBillingOption.HasFlag(BillingOption.Free) || noCreditUse)
                    {
                        return true;
                    }
                    if (!noNegativeSeconds)
                    {
                        // Credit plus limit must cover the span. Example: credit 1, limit 5 and
                        // difference 3 give 6, which covers 3, so billing goes on and
                        // NegativeSeconds grows.
                        decimal potentialDifference = creditTotalInvoice + creditLimit;
                        if (potentialDifference < difference)
                        {
                            return true;
                        }
                    }

                }
            }



            // A new usage is inserted and saved first so it has an Id, then the session's
            // CurrentUsageId is pointed at it.
            if (skipFeesToMinimumCheck)
            {
                currentUserUsage.UsageSessionId = theDbUserSession.Id;
                cx.Usage.Add(currentUserUsage);
                cx.SaveChanges();

                var current = theDbUserSession.CurrentUsage;

                if (current != null)
                {
                    // The previous current usage is detached so the context stops tracking it
                    // before the session's foreign key is switched.
                    cx.Entry(current).State = EntityState.Detached;
                }

                theDbUserSession.CurrentUsageId = currentUserUsage.Id;
                // Flags only the CurrentUsageId column of the session for the final SaveChanges.
                cx.Entry(theDbUserSession).Property(x => x.CurrentUsageId).IsModified = true;

            }

            var rateUsageToModify = currentUserUsage as UsageRate;
            if (rateUsageToModify != null)
            {
                // Start and minimum fees are copied from the rate onto the session only for a new
                // session and only when the rate does not suppress them.
                if (!dbBillRate.Options.HasFlag(BillRateOptionType.SuppressStartAndMinimumFees))
                {
                    if (newSession)
                    {
                        theDbUserSession.StartFee = dbBillRate.StartFee;
                        theDbUserSession.MinimumFee = dbBillRate.MinimumFee;
                        cx.Entry(theDbUserSession).Property(x => x.StartFee).IsModified = true;
                        cx.Entry(theDbUserSession).Property(x => x.MinimumFee).IsModified = true;
                    }
                }
                // The span's cost accumulates on the rate usage itself, alongside the session's
                // RatesTotal below.
                rateUsageToModify.Total += difference;
                cx.Entry(rateUsageToModify).Property(x => x.Total).IsModified = true;
            }
            else
            {
                var currentTimeUsage = currentUserUsage as UsageTime;
                if (currentTimeUsage != null)
                {
                    // The line's remaining seconds minus this span decide depletion. Example: 30
                    // left and a 60 second span give -30, so the line is marked depleted and the
                    // session loses its current usage, making the next call choose a new source;
                    // the full span is still counted below.
                    var avaliableTime = InvoiceLineTimeGetAvaliable(currentTimeUsage.InvoiceLineId.Value, cx);
                    avaliableTime -= spanSeconds;

                    if (avaliableTime <= 0)
                    {
                        var dbInvoiceLineTime = cx.DemandFind<InvoiceLineTime>(currentTimeUsage.InvoiceLineId);
                        dbInvoiceLineTime.IsDepleted = true;
                        cx.Entry(dbInvoiceLineTime).Property(x => x.IsDepleted).IsModified = true;
                        theDbUserSession.CurrentUsage = null;
                    }
                }
                else
                {
                    var currentFixedTimeUsage = currentUserUsage as UsageTimeFixed;
                    if (currentFixedTimeUsage != null)
                    {
                        // Fixed-time lines follow the same depletion rule through
                        // InvoiceLineTimeFixedGetAvaliable.
                        var avaliableTime = InvoiceLineTimeFixedGetAvaliable(currentFixedTimeUsage.InvoiceLineId.Value, cx);
                        avaliableTime -= spanSeconds;

                        if (avaliableTime <= 0)
                        {
                            var dbInvoiceLineTimeFixed = cx.DemandFind<InvoiceLineTimeFixed>(currentFixedTimeUsage.InvoiceLineId);
                            dbInvoiceLineTimeFixed.IsDepleted = true;
                            cx.Entry(dbInvoiceLineTimeFixed).Property(x => x.IsDepleted).IsModified = true;
                            theDbUserSession.CurrentUsage = null;
                        }
                    }
                }
            }

            bool modifiedUsageSession = false;

            // NegativeSeconds counts consecutive seconds billed beyond credit; any span within
            // credit, including every time or fixed-time span, resets it to 0.
            if (!isNegativeOnLastSessionSession)
            {
                if (theDbUserSession.NegativeSeconds > 0)
                {
                    theDbUserSession.NegativeSeconds = 0;
                    modifiedUsageSession = true;
                }
            }
            else
            {
                theDbUserSession.NegativeSeconds += spanSeconds;
                modifiedUsageSession = true;
            }
            if (modifiedUsageSession)
            {
                cx.Entry(theDbUserSession).Property(x => x.NegativeSeconds).IsModified = true;
            }
            // Only positive differences are added, so RatesTotal never decreases here.
            if (difference > 0)
            {
                theDbUserSession.RatesTotal += difference;
                cx.Entry(theDbUserSession).Property(x => x.RatesTotal).IsModified = true;
            }
            // Both counters grow by the raw span, fractions included, even though pricing used
            // truncated seconds.
            theDbUserSession.CurrentSecond += spanSeconds;
            currentUserUsage.Seconds += spanSeconds;
            cx.Entry(theDbUserSession).Property(x => x.CurrentSecond).IsModified = true;
            cx.Entry(currentUserUsage).Property(x => x.Seconds).IsModified = true;
           
            // Persists every flagged change; reaching this point means the span was billed.
            cx.SaveChanges();
            return false;
        }
        /// <summary>
        /// Takes the same path as BillSession, but the credit it checks is invoiceTotal built from
        /// InvoiceOptions rather than deposits, the refusal rules and the linking of a new usage
        /// differ as noted below, and only the sales credit lookup is awaited with ct while other
        /// database calls stay synchronous.
        /// </summary>
        async Task<bool> BillSessionAsync(int userId, double spanSeconds, bool isNegativeAllowed, decimal creditLimit,
           int userSessionId, int? hostGroupId, int? userGroupId, int? billProfileId, BillingOption userBillingOption, DateTime currentTime,
           CreditLimitOptionType creditLimitOptions, DefaultDbContext cx, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            BillRate? dbBillRate = null;
            BillProfile? dbbillProfile = null;

            var billProfileStamp = DateTime.Now;
            if (billProfileId != null)
            {
                dbbillProfile = cx.DemandFind<BillProfile>(billProfileId.Value);
                billProfileStamp = dbbillProfile.ModifiedTime ?? dbbillProfile.CreatedTime;

                int seconds = (int)currentTime.WeeklySecond();
                int billRateId = BillRateIdGetForTime(billProfileId.Value, seconds, cx);
                dbBillRate = cx.DemandFind<BillRate>(billRateId);
                cx.Entry(dbBillRate).Collection(x => x.BillRateSteps).Load();
            }
            var invoiceLineTimes = InvoiceLineTimeValidGet(userId, hostGroupId, currentTime, cx);
            var invoiceLineTimeFixeds = InvoiceLineTimeFixedValidGet(userId, cx);

            var cmd = cx.UsageSessions
                .AsNoTracking()
                .Where(us => us.UserId == userId);

            // Sums RatesTotal of the user's usage sessions whose invoice passes a filter picked
            // from InvoiceOptions: the Active flag wins and keeps active invoices, else NotVoided
            // keeps non-voided ones, else Closed keeps closed ones; with none of these flags
            // nothing matches and the fallback gives 0.
            var invoiceTotal = cmd.Include(us => us.Invoice).Where(us =>
            ((InvoiceOptions & InvoiceOptionType.Active) == InvoiceOptionType.Active ? us.Invoice.IsActive :
             (InvoiceOptions & InvoiceOptionType.NotVoided) == InvoiceOptionType.NotVoided ? !us.Invoice.IsVoided :
             (InvoiceOptions & InvoiceOptionType.Closed) == InvoiceOptionType.Closed ? us.Invoice.IsClosed : false))

                .Select(us => (decimal?)us.RatesTotal)
                .Sum() ?? 0;

            bool skipFeesToMinimumCheck = false;
            bool isNegativeOnLastSessionSession = false;

            var fromDbQuery = cx.UsageSessions
                .Include(x => x.CurrentUsage)
                .Include(x => x.Usage);

            var theDbUserSessions = fromDbQuery.Where(x => x.IsActive && x.UserId == userId).OrderByDescending(x => x.Id).ToList();

            if (theDbUserSessions.Count() > 1)
            {
                LogAddWarning($"Multiple active usage sessions found for user with id {userId}.");
            }

            var theDbUserSession = theDbUserSessions.FirstOrDefault();
            var currentUserUsage = theDbUserSession?.CurrentUsage as UsageUserSession;

            // Keeping or clearing the current usage follows the same rules as in BillSession.
            if (currentUserUsage != null)
            {
                if (currentUserUsage.UserSessionId != userSessionId)
                {
                    currentUserUsage = null;
                }
                else
                {
                    var existingRateUsage = currentUserUsage as UsageRate;
                    if (existingRateUsage != null)//rate
                    {
                        if (!userBillingOption.HasFlag(BillingOption.Time) && invoiceLineTimes.Count() > 0)
                        {
                            currentUserUsage = null;
                        }
                        else if (!userBillingOption.HasFlag(BillingOption.FixedTime) && invoiceLineTimeFixeds.Count() > 0)
                        {
                            currentUserUsage = null;
                        }
                        else if (billProfileId != null)
                        {
                            if (existingRateUsage.BillRateId != dbBillRate.Id)
                            {
                                currentUserUsage = null;
                            }
                            else if (existingRateUsage.BillProfileStamp != billProfileStamp)
                            {
                                currentUserUsage = null;
                            }
                            else if (existingRateUsage.Rate != dbBillRate.Rate)
                            {
                                currentUserUsage = null;
                            }
                        }
                        else
                        {
                            currentUserUsage = null;
                        }
                    }
                    else
                    {
                        var currentTimeUsage = currentUserUsage as UsageTime;
                        if (currentTimeUsage != null)//time
                        {
                            if (invoiceLineTimes.Count() > 0)
                            {
                                var invoiceLineTime = invoiceLineTimes.First();
                                if (invoiceLineTime.Id != currentTimeUsage.InvoiceLineId)
                                {
                                    currentUserUsage = null;
                                }
                            }
                            else
                            {
                                currentUserUsage = null;
                            }
                        }
                        else
                        {
                            var currentFixedTimeUsage = currentUserUsage as UsageTimeFixed;
                            if (currentFixedTimeUsage != null)//fixedTime
                            {
                                if (invoiceLineTimeFixeds.Count() == 0)
                                {
                                    currentUserUsage = null;
                                }
                                if (!userBillingOption.HasFlag(BillingOption.Time))
                                {
                                    if (invoiceLineTimes.Any())
                                    {
                                        currentUserUsage = null;
                                    }
                                }
                            }
                        }
                    }
                }

            }

            // New usages are chosen with the same priority as in BillSession: time line,
            // fixed-time line, then bill rate.
            if (currentUserUsage == null)//new usage
            {
                skipFeesToMinimumCheck = true;

                if (!userBillingOption.HasFlag(BillingOption.Time) && invoiceLineTimes.Count() > 0)//time billing option
                {
                    var invoiceLineTime = invoiceLineTimes.First();

                    currentUserUsage = new UsageTime()
                    {
                        UserId = userId,
                        UserSessionId = userSessionId,
                        InvoiceLineId = invoiceLineTime.Id
                    };
                }
                else if (!userBillingOption.HasFlag(BillingOption.FixedTime) && invoiceLineTimeFixeds.Count() > 0)//fixed time billing option
                {
                    var invoiceLineTimeFixed = invoiceLineTimeFixeds.First();

                    currentUserUsage = new UsageTimeFixed()
                    {
                        UserId = userId,
                        UserSessionId = userSessionId,
                        InvoiceLineId = invoiceLineTimeFixed.Id
                    };
                }
                else if (billProfileId != null)//rate
                {
                    currentUserUsage = new UsageRate()
                    {
                        BillProfileStamp = billProfileStamp,
                        UserId = userId,
                        UserSessionId = userSessionId,
                        BillRateId = dbBillRate.Id,
                        BillRate = dbBillRate,
                        Rate = dbBillRate.Rate,
                    };
                }

            }

            if (currentUserUsage == null)
            {
                return true;
            }

            //next usage
            if (theDbUserSession == null)//new db session
            {
                theDbUserSession = new UsageSession()
                {
                    IsActive = true,
                    UserId = userId,
                };
                cx.UsageSessions.Add(theDbUserSession);
                cx.SaveChanges();
            }

            decimal difference = decimal.Zero;
            bool newSession = true;
            var currentRateUsage = currentUserUsage as UsageRate;
            if (currentRateUsage != null)
            {
                double startSeconds = 0;
                if (theDbUserSession != null)
                {
                    var rateUsages = theDbUserSession.Usage
                        .OfType<UsageRate>()
                        .OrderByDescending(rateUsage => rateUsage.Id)
                        .ToList();

                    var lastSessionRateUsageGroup = rateUsages.TakeWhile(x => x.UserSessionId == userSessionId).ToList();
                    newSession = !rateUsages.Skip(lastSessionRateUsageGroup.Count()).Any();
                    startSeconds = lastSessionRateUsageGroup.Select(x => (double?)x.Seconds).DefaultIfEmpty().Sum() ?? 0;
                }

                if (userBillingOption.HasFlag(BillingOption.Free))
                {
                    // Here the Free option zeroes invoiceTotal, the figure that stands for credit
                    // in the comparison below.
                    invoiceTotal = decimal.Zero;
                }

                var endSeconds = startSeconds + spanSeconds;

                decimal startMoney = BillRateGetMoneyForTime(dbBillRate, (int)startSeconds, newSession);
                decimal endMoney = BillRateGetMoneyForTime(dbBillRate, (int)endSeconds, newSession);

                difference = endMoney - startMoney;

                var subtractUserSalesCredit = creditLimitOptions.HasFlag(CreditLimitOptionType.SubtractUserSalesCredit);
                if (subtractUserSalesCredit)
                {
                    // The awaited sales credit is subtracted from invoiceTotal before the
                    // comparison.
                    var userSalesCredit = await GetUserSalesCreditAsync(userId, cx, ct);
                    invoiceTotal -= userSalesCredit;
                }

                // A span costing more than invoiceTotal is refused without negative allowance,
                // with Free, or when either IgnoreWhenNoNegativeSeconds or IgnoreWhenNoCreditUse
                // is set; otherwise the credit limit applies unless IgnoreCreditLimit is set.
                isNegativeOnLastSessionSession = invoiceTotal < difference;
                if (isNegativeOnLastSessionSession)
                {
                    bool noNegativeSeconds = creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreWhenNoNegativeSeconds);
                    bool noCreditUse = creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreWhenNoNegativeSeconds) || creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreWhenNoCreditUse);
                    if (!isNegativeAllowed || userBillingOption.HasFlag(BillingOption.Free) || noNegativeSeconds || noCreditUse)
                    {
                        return true;
                    }
                    else if (!creditLimitOptions.HasFlag(CreditLimitOptionType.IgnoreCreditLimit))
                    {
                        if (isNegativeAllowed)
                        {
                            // Example: invoiceTotal 2, creditLimit 4 and difference 5 give 6,
                            // which covers 5, so the span is billed; with a limit of 2 the sum is
                            // 4 and the span is refused.
                            decimal potentialDifference = invoiceTotal + creditLimit;
                            if (potentialDifference < difference)
                            {
                                return true;
                            }

                        }
                    }
                }
            }

            if (skipFeesToMinimumCheck)
            {
                currentUserUsage.UsageSessionId = theDbUserSession.Id;
                cx.Usage.Add(currentUserUsage);
                cx.SaveChanges();

                var current = theDbUserSession.CurrentUsage;

                if (current != null)
                {
                    // Unlike BillSession, the previous current usage is marked Modified rather
                    // than detached, and the session is linked through the CurrentUsage navigation
                    // instead of the foreign key.
                    cx.Entry(current).State = EntityState.Modified;
                }

                theDbUserSession.CurrentUsage = currentUserUsage;

            }

            var rateUsageToModify = currentUserUsage as UsageRate;
            if (rateUsageToModify != null)
            {
                if (!dbBillRate.Options.HasFlag(BillRateOptionType.SuppressStartAndMinimumFees))
                {
                    if (newSession)
                    {
                        theDbUserSession.StartFee = dbBillRate.StartFee;
                        theDbUserSession.MinimumFee = dbBillRate.MinimumFee;
                        cx.Entry(theDbUserSession).Property(x => x.StartFee).IsModified = true;
                        cx.Entry(theDbUserSession).Property(x => x.MinimumFee).IsModified = true;
                    }
                }
                rateUsageToModify.Total += difference;
                cx.Entry(rateUsageToModify).Property(x => x.Total).IsModified = true;
            }
            else
            {
                var currentTimeUsage = currentUserUsage as UsageTime;
                if (currentTimeUsage != null)
                {
                    var avaliableTime = InvoiceLineTimeGetAvaliable(currentTimeUsage.InvoiceLineId.Value, cx);
                    avaliableTime -= spanSeconds;

                    // A time line is marked depleted once this span uses up its remaining seconds,
                    // and the session then loses its current usage.
                    if (avaliableTime <= 0)
                    {
                        var dbInvoiceLineTime = cx.DemandFind<InvoiceLineTime>(currentTimeUsage.InvoiceLineId);
                        dbInvoiceLineTime.IsDepleted = true;
                        cx.Entry(dbInvoiceLineTime).Property(x => x.IsDepleted).IsModified = true;
                        theDbUserSession.CurrentUsage = null;
                    }
                }
                else
                {
                    var currentFixedTimeUsage = currentUserUsage as UsageTimeFixed;
                    if (currentFixedTimeUsage != null)
                    {
                        var avaliableTime = InvoiceLineTimeFixedGetAvaliable(currentFixedTimeUsage.InvoiceLineId.Value, cx);
                        avaliableTime -= spanSeconds;

                        if (avaliableTime <= 0)
                        {
                            var dbInvoiceLineTimeFixed = cx.DemandFind<InvoiceLineTimeFixed>(currentFixedTimeUsage.InvoiceLineId);
                            dbInvoiceLineTimeFixed.IsDepleted = true;
                            cx.Entry(dbInvoiceLineTimeFixed).Property(x => x.IsDepleted).IsModified = true;
                            theDbUserSession.CurrentUsage = null;
                        }
                    }
                }
            }

            bool modifiedUsageSession = false;

            if (!isNegativeOnLastSessionSession)
            {
                if (theDbUserSession.NegativeSeconds > 0)
                {
                    theDbUserSession.NegativeSeconds = 0;
                    modifiedUsageSession = true;
                }
            }
            else
            {
                // Spans beyond credit add to NegativeSeconds; spans within credit reset it above.
                theDbUserSession.NegativeSeconds += spanSeconds;
                modifiedUsageSession = true;
            }
            if (modifiedUsageSession)
            {
                cx.Entry(theDbUserSession).Property(x => x.NegativeSeconds).IsModified = true;
            }
            if (difference > 0)
            {
                theDbUserSession.RatesTotal += difference;
                cx.Entry(theDbUserSession).Property(x => x.RatesTotal).IsModified = true;
            }
            theDbUserSession.CurrentSecond += spanSeconds;
            currentUserUsage.Seconds += spanSeconds;
            cx.Entry(theDbUserSession).Property(x => x.CurrentSecond).IsModified = true;
            cx.Entry(currentUserUsage).Property(x => x.Seconds).IsModified = true;

            // Saved synchronously on the context; false tells the caller the span was billed.
            cx.SaveChanges();
            return false;
        }

    }
}
