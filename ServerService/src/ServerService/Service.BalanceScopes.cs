/*
 * Nested helper classes of the partial Service that carry state for balance, payment and
 * product-time calculations. ProductTimeScope and ProductTimeExtendedScope turn one invoice line
 * row into a user product time record, working out expiry from period-end, logout, duration and
 * fixed-day-time options against currentTime. BillRateScope loads a bill profile's rates and asks
 * its service for weekly and maximum maps. UserBalanceScope reads lookup tables and bill rate maps
 * filled by its caller: ToUserBillingState resolves one user's billing state, and ToUserBalance
 * takes that same generic type and builds a UserBalance with seconds from
 * service.UserGetTimeLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using SharedLib;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

namespace ServerService
{
    /// <summary>
    /// Gizmo Service
    /// </summary>
    public partial class Service : IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService,
        IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        IDBRepository,
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        private sealed partial class InvoiceFilterScope
        {
            /// <summary>
            /// Predicate for invoice lines: true only when the line's InvoiceId is in
            /// specificInvoices, so a query can keep just the lines of the selected invoices.
            /// </summary>
            internal bool IsSpecificInvoice(global::gc<int, decimal> line)
            {
                return specificInvoices.Contains(line.InvoiceId);
            }
        }

        /// <summary>
        /// Carries the context and the invoice filter scope that a payment step needs, so
        /// CreatePayment can be handed around with that state attached.
        /// </summary>
        private sealed class PaymentScope
        {
            public Gizmo.DAL.Contexts.DefaultDbContext cx;
            public InvoiceFilterScope invoiceScope;
            /// <summary>
            /// Only Amount, AmountReceived and PaymentMethodId are taken from the given payment.
            /// The user comes from invoiceScope.userId and the context from cx. The returned entity
            /// is whatever PaymentTransaction returns, not the payment passed in.
            /// </summary>
            internal Gizmo.DAL.Entities.Payment CreatePayment(Gizmo.DAL.Entities.Payment payment)
            {
                return invoiceScope.mwa.PaymentTransaction(invoiceScope.userId, payment.Amount, payment.AmountReceived, payment.PaymentMethodId, cx, true);
            }
        }

        /// <summary>
        /// Holds one guest user entity for code that receives this object.
        /// </summary>
        private sealed class GuestUserScope
        {
            public Gizmo.DAL.Entities.UserGuest guestUser;
        }

        /// <summary>
        /// Converts product-time invoice line rows for one user, judging expiry against the single
        /// currentTime held here.
        /// </summary>
        private sealed class ProductTimeScope
        {
            /// <summary>
            /// User the converted lines belong to; the conversion itself does not read it.
            /// </summary>
            public int userId;
            /// <summary>
            /// Reference time for every expiry test in ToUserProductTime; set it before converting
            /// so all lines are judged against the same moment.
            /// </summary>
            public DateTime currentTime;
            /// <summary>
            /// Copies the line into a Fixed UserProductTime, then applies each expiry option in
            /// turn. Every option that yields a date replaces pkg1ExpiryDate only when its date is
            /// earlier, so the result is the earliest date. IsExpired is only ever set to true,
            /// never cleared, so any one option that has expired marks the package.
            /// </summary>
            internal UserProductTime ToUserProductTime(global::gd<int, bool, bool, bool, System.DateTime, SharedLib.ProductTimeExpirationOptionType, SharedLib.ExpireFromOptionType, int, SharedLib.ExpireAfterType, int, string, bool, int, double, double, System.DateTime?, bool, System.DateTime?, System.DateTime?, SharedLib.PeriodOptionType> il)
            {
                var pkg1 = new UserProductTime()
                {
                    Type = UserProductTimeType.Fixed,
                    InvoiceLineId = il.Id,
                    InvoiceId = il.InvoiceId,
                    ProductName = il.ProductName,
                    IsPaid = il.IsPaid,
                    IsDeleted = il.IsDeleted,
                    IsDepleted = il.IsDepleted,
                    IsVoided = il.IsVoided,
                    PurchaseDate = il.CreatedTime,
                    TotalSeconds = il.TotalSeconds,
                    UsedSeconds = il.UsedSeconds,
                };
                // Stays null when no option yields a date; the record then carries no ExpiryDate.
                DateTime? pkg1ExpiryDate = null;
                // The period end is the first candidate date; the later options can only move it
                // earlier.
                if (il.UsePeriodOptions.HasFlag(PeriodOptionType.UsePeriodEnd))
                {
                    pkg1ExpiryDate = il.UsePeriodEnd;
                    if (currentTime >= pkg1ExpiryDate)
                    {
                        pkg1.IsExpired = true;
                    }
                }
                // Logout expiry sets ExpiresAtLogout and gives no date. A line already used on
                // more than one session counts as expired at once.
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Logout))
                {
                    pkg1.ExpiresAtLogout = true;
                    if (il.IsUsedOnMultipleSessions)
                    {
                        pkg1.IsExpired = true;
                    }
                }
                // Duration expiry: the span built from ExpireAfterType and ExpiresAfter is added
                // to the creation time or to the first usage time.
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Time))
                {
                    // The span is computed once and reused by both start modes below.
                    var span = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);

                    switch (il.ExpireFromOptions)
                    {
                        // Expire after point of activation
                        case ExpireFromOptionType.FromCreatedTime:
                            var pkgExpiration = il.CreatedTime.Add(span);
                            // Expire date modified by period option
                            if (!pkg1ExpiryDate.HasValue || pkgExpiration < pkg1ExpiryDate)
                            {
                                pkg1ExpiryDate = pkgExpiration;
                            }
                            break;
                        // Before first use there is no start point, so this option adds no date
                        // and cannot mark the line expired here.
                        case ExpireFromOptionType.FromFirstUsage:
                            if (il.FirstUsageDate.HasValue)
                            {
                                var pkg0Expiration = il.FirstUsageDate.Value.Add(span);
                                // Expire date modified by period option
                                if (!pkg1ExpiryDate.HasValue || pkg0Expiration < pkg1ExpiryDate)
                                {
                                    pkg1ExpiryDate = pkg0Expiration;
                                }
                            }
                            break;
                    }

                    // A lifted comparison with null is false, so a line with no date yet (for
                    // example FromFirstUsage with no usage and no period end) stays unexpired.
                    if (currentTime >= pkg1ExpiryDate)
                    {
                        pkg1.IsExpired = true;
                    }
                }
                // Fixed day time: the package ends at the first occurrence of
                // ExpireAtDayTimeMinute (minutes after midnight) after its start, which is the
                // creation time or the first usage depending on ExpireFromOptions.
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.FixedDayTime)) // fixed day  time
                {
                    // Any mode other than FromCreatedTime starts from FirstUsageDate, which may be
                    // null.
                    DateTime? from = il.ExpireFromOptions == ExpireFromOptionType.FromCreatedTime ? il.CreatedTime : il.FirstUsageDate;
                    // An unused package with no first usage date gets no fixed-day-time expiry.
                    if (from != null)
                    {
                        var pkgDiff = currentTime.Subtract(from.Value);
                        var pkgTimeSpan = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);
                        var seconds24 = TimeSpan.FromHours(24);
                        // Twenty-four hours or more since the start always passes the daily
                        // cut-off, whatever the time of day.
                        if (pkgDiff.TotalHours >= 24)
                        {
                            pkg1.IsExpired = true;
                        }
                        else
                        {
                            // Both gaps are measured forward from the start's time of day and wrap
                            // past midnight. Example: start 10:00 with cut-off 08:00 gives 22h to
                            // the cut-off; at 20:00 the same day 10h have passed, so the line is
                            // not expired; at 09:00 the next day 23h have passed, and 22h <= 23h
                            // marks it expired.
                            var currentGTimeSpan = currentTime.TimeOfDay;
                            var fromTimeSpan = from.Value.TimeOfDay;
                            // When the start is at or after the cut-off, the cut-off falls on the
                            // next day: 24h minus the backward gap. Otherwise it is the plain
                            // forward gap.
                            var pkgLeftTimeSpan = fromTimeSpan >= pkgTimeSpan ? seconds24 - (fromTimeSpan - pkgTimeSpan) : pkgTimeSpan - fromTimeSpan;
                            // Same wrap for the current time, which is valid here because under
                            // 24h have passed since the start.
                            var currentGLeftTimeSpan = fromTimeSpan >= currentGTimeSpan ? seconds24 - (fromTimeSpan - currentGTimeSpan) : currentGTimeSpan - fromTimeSpan;
                            if (pkgLeftTimeSpan <= currentGLeftTimeSpan)
                            {
                                pkg1.IsExpired = true;
                            }
                            // One day is added when the cut-off falls after midnight, matching the
                            // wrap above. Example: start 10:00 with cut-off 08:00 gives the next
                            // day at 08:00, while start 06:00 gives the same day at 08:00.
                            var add = fromTimeSpan >= pkgTimeSpan ? 1 : 0;
                            // The expiry date is built from the start date, as in the wrapped
                            // comparison above.
                            DateTime dateTime = new DateTime(from.Value.Year, from.Value.Month, from.Value.Day, 0, 0, 0);
                            // Midnight of the start day plus the cut-off minutes gives the cut-off
                            // moment on that day.
                            dateTime = dateTime.Add(pkgTimeSpan);
                            dateTime = dateTime.AddDays(add);
                            // Keeps the earlier of this cut-off and any date set by the period or
                            // duration options.
                            if (!pkg1ExpiryDate.HasValue || dateTime < pkg1ExpiryDate)
                            {
                                pkg1ExpiryDate = dateTime;
                            }
                        }
                    }
                }
                // Written once at the end so the record holds the earliest date from all the
                // options.
                pkg1.ExpiryDate = pkg1ExpiryDate;
                return pkg1;
            }
        }

        /// <summary>
        /// Same conversion as ProductTimeScope, for the extended record that also carries the
        /// line's Description; its fields mean the same.
        /// </summary>
        private sealed class ProductTimeExtendedScope
        {
            public int userId;
            public DateTime currentTime;
            /// <summary>
            /// Follows the rules of ToUserProductTime step for step, including earliest-date-wins
            /// and flags that are only ever set. A change to the expiry rules has to be made in
            /// both methods to keep the two records in step. Expiry fields are set through the
            /// UserProductTime type.
            /// </summary>
            internal UserProductTimeExtended ToUserProductTimeExtended(global::gf<int, bool, bool, bool, System.DateTime, SharedLib.ProductTimeExpirationOptionType, SharedLib.ExpireFromOptionType, int, SharedLib.ExpireAfterType, int, string, string, bool, int, double, double, System.DateTime?, bool, System.DateTime?, System.DateTime?, SharedLib.PeriodOptionType> il)
            {
                var pkg2 = new UserProductTimeExtended()
                {
                    Type = UserProductTimeType.Fixed,
                    InvoiceLineId = il.Id,
                    InvoiceId = il.InvoiceId,
                    ProductName = il.ProductName,
                    Description = il.Description,
                    IsPaid = il.IsPaid,
                    IsDeleted = il.IsDeleted,
                    IsDepleted = il.IsDepleted,
                    IsVoided = il.IsVoided,
                    PurchaseDate = il.CreatedTime,
                    TotalSeconds = il.TotalSeconds,
                    UsedSeconds = il.UsedSeconds,
                };
                // Null until an option supplies a date; it stays null when none does.
                DateTime? pkg1ExpiryDate = null;
                if (il.UsePeriodOptions.HasFlag(PeriodOptionType.UsePeriodEnd))
                {
                    pkg1ExpiryDate = il.UsePeriodEnd;
                    if (currentTime >= pkg1ExpiryDate)
                    {
                        ((UserProductTime)pkg2).IsExpired = true;
                    }
                }
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Logout))
                {
                    ((UserProductTime)pkg2).ExpiresAtLogout = true;
                    if (il.IsUsedOnMultipleSessions)
                    {
                        ((UserProductTime)pkg2).IsExpired = true;
                    }
                }
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Time))
                {
                    var span = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);

                    switch (il.ExpireFromOptions)
                    {
                        // Expire after point of activation
                        case ExpireFromOptionType.FromCreatedTime:
                            var pkgExpiration = il.CreatedTime.Add(span);
                            // Expire date modified by period option
                            if (!pkg1ExpiryDate.HasValue || pkgExpiration < pkg1ExpiryDate)
                            {
                                pkg1ExpiryDate = pkgExpiration;
                            }
                            break;
                        case ExpireFromOptionType.FromFirstUsage:
                            if (il.FirstUsageDate.HasValue)
                            {
                                var pkg0Expiration = il.FirstUsageDate.Value.Add(span);
                                // Expire date modified by period option
                                if (!pkg1ExpiryDate.HasValue || pkg0Expiration < pkg1ExpiryDate)
                                {
                                    pkg1ExpiryDate = pkg0Expiration;
                                }
                            }
                            break;
                    }

                    // A null date compares false here, so a FromFirstUsage line that has never
                    // been used is not marked expired.
                    if (currentTime >= pkg1ExpiryDate)
                    {
                        ((UserProductTime)pkg2).IsExpired = true;
                    }
                }
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.FixedDayTime)) // fixed day  time
                {
                    // Start point for the daily cut-off: creation time for FromCreatedTime,
                    // otherwise first usage, which may be null.
                    DateTime? from = il.ExpireFromOptions == ExpireFromOptionType.FromCreatedTime ? il.CreatedTime : il.FirstUsageDate;
                    if (from != null)
                    {
                        var pkgDiff = currentTime.Subtract(from.Value);
                        var pkgTimeSpan = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);
                        var seconds24 = TimeSpan.FromHours(24);
                        // A full day since the start always crosses the cut-off; below that, the
                        // wrapped forward gaps are compared as in ToUserProductTime.
                        if (pkgDiff.TotalHours >= 24)
                        {
                            ((UserProductTime)pkg2).IsExpired = true;
                        }
                        else
                        {
                            var currentGTimeSpan = currentTime.TimeOfDay;
                            var fromTimeSpan = from.Value.TimeOfDay;
                            var pkgLeftTimeSpan = fromTimeSpan >= pkgTimeSpan ? seconds24 - (fromTimeSpan - pkgTimeSpan) : pkgTimeSpan - fromTimeSpan;
                            var currentGLeftTimeSpan = fromTimeSpan >= currentGTimeSpan ? seconds24 - (fromTimeSpan - currentGTimeSpan) : currentGTimeSpan - fromTimeSpan;
                            // Expired once the time since the start reaches the forward gap to the
                            // cut-off.
                            if (pkgLeftTimeSpan <= currentGLeftTimeSpan)
                            {
                                ((UserProductTime)pkg2).IsExpired = true;
                            }
                            var add = fromTimeSpan >= pkgTimeSpan ? 1 : 0;
                            DateTime dateTime = new DateTime(from.Value.Year, from.Value.Month, from.Value.Day, 0, 0, 0);
                            dateTime = dateTime.Add(pkgTimeSpan);
                            dateTime = dateTime.AddDays(add);
                            if (!pkg1ExpiryDate.HasValue || dateTime < pkg1ExpiryDate)
                            {
                                pkg1ExpiryDate = dateTime;
                            }
                        }
                    }
                }
                ((UserProductTime)pkg2).ExpiryDate = pkg1ExpiryDate;
                // Returns the record with every expiry flag and date applied.
                return pkg2;
            }
        }

        /// <summary>
        /// State for loading one bill profile's rates and deriving per-profile maps from them.
        /// </summary>
        private sealed class BillRateScope
        {
            /// <summary>
            /// userId, userEntity, hostGroupId, cx and service are filled by the caller.
            /// UserBalanceScope reads hostGroupId and service through its billRateScope field.
            /// </summary>
            public int? userId;
            public Gizmo.DAL.Entities.UserMember userEntity;
            /// <summary>
            /// When set, ToUserBillingState uses this host group in place of the user's active
            /// session host group when choosing a price.
            /// </summary>
            public int? hostGroupId;
            public Gizmo.DAL.Contexts.DefaultDbContext cx;
            public Service service;
            /// <summary>
            /// Loads the rates of y.BillProfileId with their steps and their days' times, without
            /// change tracking, keyed by rate Id. The query runs when this is called; ToDictionary
            /// throws if two rates share an Id.
            /// </summary>
            internal Dictionary<int, BillRate> LoadBillRates(global::gp<int?> y)
            {
                return cx.BillRates.Include(x => x.BillRateSteps).Include(rate => rate.Days).ThenInclude(time => time.Times).AsNoTracking().
                Where(x => x.BillProfileId == y.BillProfileId).
                ToDictionary(
                    rate => rate.Id,
                    rate => rate
                    );
            }
            /// <summary>
            /// Passes all rates of one profile entry to service.BillRateWeeklyMap; the key of the
            /// pair is not used.
            /// </summary>
            internal Dictionary<int, int> GetWeeklyMap(KeyValuePair<int?, Dictionary<int, Gizmo.DAL.Entities.BillRate>> y)
            {
                return service.BillRateWeeklyMap(
                    y.Value.Values
                    );
            }
            /// <summary>
            /// Passes the same profile's rates to service.BillRateMaxMap, giving the int-to-decimal
            /// map that UserBalanceScope stores in billRateMaxMap.
            /// </summary>
            internal Dictionary<int, decimal> GetMaxMap(KeyValuePair<int?, Dictionary<int, Gizmo.DAL.Entities.BillRate>> y)
            {
                return service.BillRateMaxMap(
                    y.Value.Values
                    );
            }
        }

        /// <summary>
        /// Lookup tables, filled by the caller before use, for building users' billing states and
        /// balances. Most tables are keyed by user id. userGroupsTable is keyed by user group id,
        /// hostGroupPricing maps a host group to user group ids and bill profile ids, and the three
        /// bill rate maps are keyed by bill profile id.
        /// </summary>
        private sealed class UserBalanceScope
        {
            /// <summary>
            /// User group settings that supply defaults for negative balance, billing option,
            /// credit limit and bill profile.
            /// </summary>
            public Dictionary<int, global::gl<int, bool, int?, decimal, SharedLib.CreditLimitOptionType, SharedLib.BillingOption>> userGroupsTable;
            public Dictionary<int, global::bq<int, int?>> activeUserSessionsTable;
            /// <summary>
            /// Per-user active usage session, giving its id, current usage and negative seconds.
            /// </summary>
            public Dictionary<int, global::gm<int, int, double, Gizmo.DAL.Entities.Usage>> activeUsageSessionsTable;
            /// <summary>
            /// Usage rows scanned in ToUserBillingState to find the most recent run of the same
            /// bill rate within the active usage session.
            /// </summary>
            public List<global::gi<System.DateTime, int, int, int, double>> userUsageList;
            /// <summary>
            /// Host group id, then user group id, to bill profile id. A match here overrides the
            /// group's own bill profile.
            /// </summary>
            public Dictionary<int, Dictionary<int, int>> hostGroupPricing;
            /// <summary>
            /// Per-user value that, with no host group known, is used as a key into
            /// hostGroupPricing.
            /// </summary>
            public Dictionary<int, int> reservedGuestTable;
            /// <summary>
            /// Money tables keyed by user id. A user missing from any of them counts as zero in
            /// ToUserBalance.
            /// </summary>
            public Dictionary<int, decimal> deposits;
            public Dictionary<int, decimal> unpaidInvoices;
            public Dictionary<int, decimal> unpaidUsageSessions;
            public Dictionary<int, decimal> unpaidActiveUsageSessions;
            public Dictionary<int, int> points;
            /// <summary>
            /// Per-user dictionaries of prepaid time states. ToUserBalance sums their
            /// AvailableSeconds and passes them to UserGetTimeLevel.
            /// </summary>
            public Dictionary<int, Dictionary<int, Gizmo.Server.Models.InvoiceLineTimeFixedState>> productTimeFixedBalance;
            public Dictionary<int, Dictionary<int, Gizmo.Server.Models.InvoiceLineTimeState>> productTimeBalance;
            /// <summary>
            /// These maps must hold an entry for every bill profile id that a billing state can
            /// carry; ToUserBalance indexes them directly, and a missing key throws.
            /// </summary>
            public Dictionary<int?, Dictionary<int, Gizmo.DAL.Entities.BillRate>> billRatesMap;
            public Dictionary<int?, Dictionary<int, int>> billRatesWeeklyMap;
            public Dictionary<int?, Dictionary<int, decimal>> billRateMaxMap;
            /// <summary>
            /// Reference time passed to UserGetTimeLevel for every user.
            /// </summary>
            public System.DateTime currentTime;
            public BillRateScope billRateScope;
            /// <summary>
            /// Builds one user's billing state. User settings win over group settings, which win
            /// over the fixed defaults, and the bill profile may be replaced by host group pricing.
            /// It reads only the tables and leaves them unchanged.
            /// </summary>
            internal global::go<int, int, decimal, System.Nullable<SharedLib.CreditLimitOptionType>, int?, Gizmo.DAL.Entities.Usage, bool, double, int?, int?, int, bool, bool, int?, SharedLib.BillingOption> ToUserBillingState(global::gn<int, int, System.Nullable<bool>, System.Nullable<SharedLib.BillingOption>> user)
            {
                int? lastActiveRateId = null;
                DateTime? activeRateStamp = null;

                // A user whose group, session or usage session is missing gets null here, and the
                // code below falls back to defaults.
                userGroupsTable.TryGetValue(user.UserGroupId, out var userGroup);
                activeUserSessionsTable.TryGetValue(user.Id, out var activeUserSession);
                activeUsageSessionsTable.TryGetValue(user.Id, out var activeUserUsageSession);

                // Logged in means the user has an entry in the active user sessions table.
                bool isLoggedIn = activeUserSession != null;
                int? activeHostGroupId = activeUserSession?.HostGroupId;
                int? activeUsageSessionId = activeUserUsageSession?.Id;
                Gizmo.DAL.Entities.Usage activeUsageSessionUsage = activeUserUsageSession?.CurrentUsage;
                // No active usage session gives zero negative seconds.
                double activeUsageSessionNegativeUsage = activeUserUsageSession?.NegativeSeconds ?? 0;

                // Example: a user with null IsNegativeBalanceAllowed in a group with true gets
                // true; with no group, false. The billing option falls back from user to group to
                // Deposit in the same way.
                bool isNegativeBalanceAllowed = user.IsNegativeBalanceAllowed ?? userGroup?.IsNegativeBalanceAllowed ?? false;
                BillingOption defaultOption = user.BillingOptions ?? userGroup?.BillingOptions ?? BillingOption.Deposit;
                // Credit limit and its options come only from the group, never from the user.
                decimal userCreditLimit = userGroup?.CreditLimit ?? decimal.Zero;
                CreditLimitOptionType? userCreditLimitOptions = userGroup?.CreditLimitOptions;
                int? billProfileId = userGroup?.BillProfileId;
                int lastActiveRateSeconds = 0;
                bool isFirstRateUse = true;

                // The rate history is read only while a usage session is active; otherwise the
                // last rate is null, its seconds are 0 and this is treated as the first rate use.
                if (activeUsageSessionId != null)
                {
                    // Newest usage first, so the leading rows are the current rate run.
                    var list = userUsageList.Where(x => x.UsageSessionId == activeUsageSessionId).OrderByDescending(usage => usage.Id).ToList();
                    var lastActiveRateU = list.FirstOrDefault();
                    if (lastActiveRateU != null)
                    {
                        lastActiveRateId = lastActiveRateU.BillRateId;
                        activeRateStamp = lastActiveRateU.BillProfileStamp;
                        // The newest row always matches itself, so the run has at least one row.
                        // It stops at the first row with a different rate or profile stamp.
                        var lastActiveRateRangeUsage = list.TakeWhile(rateUsage => rateUsage.BillRateId == lastActiveRateId && rateUsage.BillProfileStamp == activeRateStamp).ToList();
                        // First rate use means no older rows exist beyond the run. Example: Ids 7
                        // and 6 on rate 3 with 5 on rate 2 give a run of two rows, and
                        // isFirstRateUse is false.
                        isFirstRateUse = !list.Skip(lastActiveRateRangeUsage.Count()).Any();
                        // Sums the run's Seconds; an empty sum would give 0.
                        lastActiveRateSeconds = lastActiveRateRangeUsage.Select(x => (int?)x.Seconds).DefaultIfEmpty().Sum().GetValueOrDefault();
                    }
                }

                {
                    // A host group set on billRateScope takes priority over the active session's
                    // host group, and the chosen value is also returned as the current host group.
                    var currentRateHostGroupId = billRateScope.hostGroupId ?? activeHostGroupId;
                    activeHostGroupId = currentRateHostGroupId;

                    // user has active session
                    if (currentRateHostGroupId.HasValue)
                    {
                        // check hostgroup size price (based on hostgroup online capacity)
                        if (hostGroupPricing.TryGetValue(currentRateHostGroupId.Value, out var prices) && prices.TryGetValue(user.UserGroupId, out var price))
                        {
                            // The host group and user group pair names a bill profile that
                            // replaces the group's own.
                            billProfileId = price;
                        }
                    }
                    else
                    {
                        // get billrates from guest user pricing
                        if (reservedGuestTable.TryGetValue(user.Id, out var hostId) && hostGroupPricing.TryGetValue(hostId, out var price) && price.TryGetValue(user.UserGroupId, out var billRateId))
                        {
                            // With no host group, a reserved entry can still select a profile
                            // through hostGroupPricing. If either lookup misses, the group's
                            // profile stays.
                            billProfileId = billRateId;
                        }
                    }
                }

                // The argument order must match the generic type's parameter order, since fields
                // of the same type (such as the int? ids) would not be caught by the compiler if
                // swapped.
                return new global::go<int, int, decimal, System.Nullable<SharedLib.CreditLimitOptionType>, int?, Gizmo.DAL.Entities.Usage, bool, double, int?, int?, int, bool, bool, int?, SharedLib.BillingOption>(
                        user.Id,
                        user.UserGroupId,
                        userCreditLimit,
                        userCreditLimitOptions,
                        activeHostGroupId,
                        activeUsageSessionUsage,
                        isLoggedIn,
                        activeUsageSessionNegativeUsage,
                        activeUsageSessionId,
                        lastActiveRateId,
                        lastActiveRateSeconds,
                        isFirstRateUse,
                        isNegativeBalanceAllowed,
                        billProfileId,
                        defaultOption
                    );
            }

            /// <summary>
            /// Builds a UserBalance from a billing state. The money balance is deposit minus unpaid
            /// closed and active usage, and minus unpaid invoices under AllInvoices. Available
            /// seconds come from UserGetTimeLevel, called a second time with the credit limit added
            /// when bill-after applies and negative balance is allowed.
            /// </summary>
            internal UserBalance ToUserBalance(global::go<int, int, decimal, System.Nullable<SharedLib.CreditLimitOptionType>, int?, Gizmo.DAL.Entities.Usage, bool, double, int?, int?, int, bool, bool, int?, SharedLib.BillingOption> user)
            {
                // A user missing from any table gets 0 or 0m from TryGetValue.
                deposits.TryGetValue(user.Id, out var userDeposit);
                unpaidInvoices.TryGetValue(user.Id, out var userUnpaidInvoice);
                unpaidUsageSessions.TryGetValue(user.Id, out var userUnpaidClosedUsageSessions);
                unpaidActiveUsageSessions.TryGetValue(user.Id, out var userUnpaidActiveUsageSessions);

                points.TryGetValue(user.Id, out var userPointsBalance);

                double availablePrepaidSeconds = 0;
                // Prepaid fixed seconds are summed across the user's entries. The dictionary is
                // then passed on so UserGetTimeLevel can use the same states.
                if (productTimeFixedBalance.TryGetValue(user.Id, out var productTimeFixedBalanceByInvoice))
                {
                    availablePrepaidSeconds = productTimeFixedBalanceByInvoice.Values.DefaultIfEmpty().Sum(state => state.AvailableSeconds);
                }
                else
                {
                    // An empty dictionary is used when the user has none, so the calls below never
                    // receive null.
                    productTimeFixedBalanceByInvoice = new Dictionary<int, Gizmo.Server.Models.InvoiceLineTimeFixedState>();
                }

                double availableTimePrepaidSeconds = 0;
                if (productTimeBalance.TryGetValue(user.Id, out var productTimeBalanceByInvoice))
                {
                    availableTimePrepaidSeconds = productTimeBalanceByInvoice.Values.DefaultIfEmpty().Sum(x => x.AvailableSeconds);
                }
                else
                {
                    productTimeBalanceByInvoice = new Dictionary<int, Gizmo.Server.Models.InvoiceLineTimeState>();
                }

                // Example: deposit 10, unpaid closed usage 3 and unpaid active usage 2 give 5;
                // with AllInvoices and 4 in unpaid invoices it becomes 1.
                decimal userBalance = userDeposit - userUnpaidClosedUsageSessions - userUnpaidActiveUsageSessions;

                // Both flags are false when the user has no credit limit options.
                bool billAfterCreditLimit = user.CreditLimitOptions?.HasFlag(CreditLimitOptionType.BillAfter) ?? false;
                bool alwaysAvailableOnBillAfter = user.CreditLimitOptions?.HasFlag(CreditLimitOptionType.BillAfterAlwaysAvailable) ?? false;
                if (user.CreditLimitOptions?.HasFlag(CreditLimitOptionType.AllInvoices) ?? false)
                {
                    userBalance -= userUnpaidInvoice;
                }

                // Without a bill profile, null rate maps are passed; with one, the three maps must
                // contain it.
                var billrates = user.BillProfileId.HasValue ? billRatesMap[user.BillProfileId] : null;
                var billRatesWeeklyMap = user.BillProfileId.HasValue ? this.billRatesWeeklyMap[user.BillProfileId] : null;
                var billRatesMaxTimeMap = user.BillProfileId.HasValue ? billRateMaxMap[user.BillProfileId] : null;
                var lastactiverateid = user.LastActiveRateId;
                var lastactiverateseconds = user.LastActiveRateSeconds;
                var firstrateuse = user.IsFirstRateUse;

                // Seconds available from prepaid time and the current balance, using the last rate
                // run and first-use flag worked out in ToUserBillingState.
                var totalAvailableSeconds = billRateScope.service.UserGetTimeLevel(user.Id, user.CurrentHostGroupId, productTimeBalanceByInvoice, productTimeFixedBalanceByInvoice, user.BillProfileId, billrates, billRatesWeeklyMap, billRatesMaxTimeMap, userBalance, lastactiverateid, lastactiverateseconds, user.BillingOptions, user.IsLoggedIn, user.CurrentUsage, currentTime, firstrateuse);
                // Defaults to the same value when the after-invoice case below does not apply.
                var totalAvailableSecondsAfterInvoice = totalAvailableSeconds;

                // Only users allowed a negative balance get a separate after-invoice figure.
                if ((billAfterCreditLimit || alwaysAvailableOnBillAfter) && user.IsNegativeAllowed)
                {
                    // if option allways available  then pre-paid seconds are no affected by invoice
                    if (!billAfterCreditLimit)
                    {
                        // Only BillAfterAlwaysAvailable is set here, so the after-invoice figure
                        // is 0.
                        totalAvailableSecondsAfterInvoice = default;
                    }
                    else
                    {
                        // Reset  time invoices and fixed seconds so overhead will be applied again
                        foreach (var item in productTimeBalanceByInvoice.Values)
                        {
                            // The same state objects went into the first UserGetTimeLevel call;
                            // Restore is called on each before they are passed again.
                            item.Restore();
                        }
                        foreach (var item in productTimeFixedBalanceByInvoice.Values)
                        {
                            item.Restore();
                        }
                        // Example: balance -5 with a credit limit of 20 gives 15 to spend before
                        // invoicing. Unpaid invoices are then taken off once under AllInvoices.
                        var userBalanceAfterInvoice = userDeposit - userUnpaidClosedUsageSessions - userUnpaidActiveUsageSessions + user.CreditLimit;

                        // Unpaid invoices are taken off the credit-extended balance under the same
                        // flag as the base balance.
                        if (user.CreditLimitOptions?.HasFlag(CreditLimitOptionType.AllInvoices) ?? false)
                        {
                            userBalanceAfterInvoice -= userUnpaidInvoice;
                        }

                        // Same arguments as the first call apart from the credit-extended balance.
                        totalAvailableSecondsAfterInvoice = billRateScope.service.UserGetTimeLevel(user.Id, user.CurrentHostGroupId, productTimeBalanceByInvoice, productTimeFixedBalanceByInvoice, user.BillProfileId, billrates, billRatesWeeklyMap, billRatesMaxTimeMap, userBalanceAfterInvoice, lastactiverateid, lastactiverateseconds, user.BillingOptions, user.IsLoggedIn, user.CurrentUsage, currentTime, firstrateuse);                    }
                }
                // Zero available seconds with negative seconds outstanding forces the
                // after-invoice figure to 0 as well.
                if(totalAvailableSeconds == 0 && user.NegativeSeconds > 0)
                {
                    totalAvailableSeconds = 0;
                    totalAvailableSecondsAfterInvoice = 0;
                }
                // Argument order follows the UserBalance constructor: money fields first, then the
                // two time levels, then the prepaid time and fixed seconds.
                return new UserBalance(user.Id, userDeposit, userPointsBalance, userUnpaidInvoice, userUnpaidClosedUsageSessions, userUnpaidActiveUsageSessions, totalAvailableSeconds, totalAvailableSecondsAfterInvoice, availableTimePrepaidSeconds, availablePrepaidSeconds);
            }
        }

        /// <summary>
        /// Carries one bill profile row for code that receives this object.
        /// </summary>
        private sealed class BillProfileScope
        {
            public global::gp<int?> y;
        }

        private sealed partial class BalanceScope
        {
            /// <summary>
            /// Holds one user id and balance pair.
            /// </summary>
            public KeyValuePair<int, UserBalance> BALANCE;
            /// <summary>
            /// Returns the stored balance whatever index is passed.
            /// </summary>
            internal UserBalance GetBalance(int i)
            {
                return BALANCE.Value;
            }
        }
    }
}
