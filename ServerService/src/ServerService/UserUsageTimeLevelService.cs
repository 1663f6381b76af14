/*
 * Builds, for one user, an ordered list of usage levels that shows how their remaining prepaid
 * time offers, fixed-minute purchases and balance-funded billing rates would be spent, each with
 * an activation time and usable minutes. GetResult loads a UserUsageRepository snapshot (user,
 * billing options, sessions, current usage and a whole-minute start time) and hands it to the
 * TimeOffer, TimeFixed and Rate calculators, whose Collection getters may query the database and
 * compute their own lists. BuildResult then merges the three lists along a moving time cursor:
 * offers sit in their own windows, gaps before an offer are filled first from fixed time and then
 * from rates, and leftovers are appended after the last offer. The fixed and rate lists are
 * changed in place during the merge, and all times are converted with ToUniversalTime at the end.
 */
using CoreLib;
using Gizmo.DAL.Contexts;

namespace ServerService;

/// <summary>
/// Holds no state besides the injected context. Each GetResult call builds its own repository and
/// calculators, so separate calls share nothing but the DbContext.
/// </summary>
public sealed class UserUsageTimeLevelService
{
    private readonly DefaultDbContext _dbContext;

    public UserUsageTimeLevelService(DefaultDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// All database work runs synchronously before an already completed task is returned. The
    /// cancellation token is not consulted. Throws ArgumentException when the user id is not found,
    /// and InvalidOperationException when an active usage session points at a usage that cannot be
    /// loaded.
    /// </summary>
    public Task<List<Gizmo.Web.Api.Models.UserUsageTimeLevelModel>> GetResult(int userId, int? hostGroupId, DateTime? startTime, CancellationToken cToken = default)
    {
        // The repository must come first: all three calculators read the user, billing options,
        // sessions and start time from this one snapshot, so they share a single start time.
        var repository = UserUsageRepository.Create(_dbContext, userId, startTime);
        var timeOffer = new TimeOffer(repository, hostGroupId);
        var timeFixed = new TimeFixed(repository);
        var rate = new Rate(repository);
        // Each Collection getter computes its list anew when read here. BuildResult then changes
        // the fixed and rate lists, and the objects in them, in place.
        var result = BuildResult(repository.StartTime, timeOffer.Collection, timeFixed.Collection, rate.Collection);

        return Task.FromResult(result);
    }

    #region '   Private   '

    /// <summary>
    /// Walks the offers in list order with a cursor, availableTime, that starts at startTime. When
    /// an offer begins after the cursor, the gap is filled from fixed-time items and then from
    /// rates, consumed in list order; items that run out are removed and the others keep their
    /// reduced minutes. The offer entry follows, and the cursor jumps to the offer's end. Fixed
    /// items left after the last offer are appended back to back, followed by the remaining rates.
    /// </summary>
    private static List<Gizmo.Web.Api.Models.UserUsageTimeLevelModel> BuildResult(DateTime startTime, List<UserUsageTimeOfferModelWrapper> timeOfferWrapperCollection, List<Gizmo.Web.Api.Models.UserUsageTimeFixedModel> timeFixedCollection, List<Gizmo.Web.Api.Models.UserUsageRateModel> billRateCollection)
    {
        // Only an initial capacity. A fixed item or an unlimited rate can fill several gaps and
        // still be appended at the end, so the list can grow past this.
        List<Gizmo.Web.Api.Models.UserUsageTimeLevelModel> result = new((timeOfferWrapperCollection.Count + timeFixedCollection.Count + billRateCollection.Count) * 2);
        // Once set to false it never becomes true again. Offer entries and trailing entries after
        // that point get a null ActivationOrder.
        bool isLevelActive = true;
        int activationOrder = 1;
        // Time cursor: the moment up to which the timeline is already covered.
        DateTime availableTime = startTime;

        for (int i = 0; i < timeOfferWrapperCollection.Count; i++)
        {
            UserUsageTimeOfferModelWrapper offer = timeOfferWrapperCollection[i];
            // The offer starts at the later of its own AvailableTime and the cursor. Example:
            // cursor 10:00 and offer available at 10:30 give a start of 10:30 with a 30-minute
            // gap. An offer available at 09:00 is pushed to 10:00 and has no gap.
            DateTime offerStartTime = offer.AvailableTime > availableTime ? offer.AvailableTime : availableTime;
            int unusedTime = 0;

            // Check unused time and use it for fixed/rate usages
            if (offerStartTime > availableTime)
            {
                TimeSpan unusedTimeTs = (offerStartTime - availableTime);
                // Math.Round with no mode rounds to the nearest minute, and exact halves go to the
                // even number.
                unusedTime = (int)System.Math.Round(unusedTimeTs.TotalMinutes, 0);

                for (int ii = 0; ii < timeFixedCollection.Count; ii++)
                {
                    // Each pass either fills the rest of the gap and stops, or uses up this fixed
                    // item and moves on.
                    Gizmo.Web.Api.Models.UserUsageTimeFixedModel fixedTime = timeFixedCollection[ii];

                    if (unusedTime == 0)
                    {
                        break;
                    }

                    int remainingTime = fixedTime.RemainingMinutes;
                    int availableMinutes;

                    // Example: 50 minutes left and a 30-minute gap. 30 are used, 20 stay, the item
                    // remains in the list, and unusedTime becomes 0, which ends the loop on the
                    // next check or at its end.
                    if (remainingTime >= unusedTime)
                    {
                        availableMinutes = unusedTime;
                        remainingTime -= unusedTime;
                        unusedTime = 0;
                    }
                    else
                    {
                        // Example: 20 minutes left and a 30-minute gap. All 20 are used and 10
                        // remain for the next item. RemoveAt(ii--) keeps the index pointing at the
                        // item that moves into this slot.
                        availableMinutes = remainingTime;
                        unusedTime -= remainingTime;
                        timeFixedCollection.RemoveAt(ii--);
                    }

                    result.Add(new()
                    {
                        TimeFixed = new()
                        {
                            InvoiceLineId = fixedTime.InvoiceLineId,
                            RemainingMinutes = fixedTime.RemainingMinutes,
                            PurchaseTime = fixedTime.PurchaseTime,
                            TotalMinutes = fixedTime.TotalMinutes
                        },
                        UsageType = Gizmo.UsageType.Fixed,
                        UsableMinutes = availableMinutes,
                        ActivationTime = availableTime,
                        ActivationOrder = activationOrder++
                    });

                    // Writing the reduced amount back lets later gaps and the trailing loop see
                    // what is left. For an item removed above, the object is no longer in the
                    // list.
                    fixedTime.RemainingMinutes = remainingTime;
                    // The next fixed or rate entry starts where this one ends.
                    availableTime = availableTime.AddMinutes(availableMinutes);
                }

                // Rates cover whatever part of the gap fixed time could not.
                for (int ii = 0; ii < billRateCollection.Count; ii++)
                {
                    Gizmo.Web.Api.Models.UserUsageRateModel rate = billRateCollection[ii];

                    if (unusedTime == 0)
                    {
                        break;
                    }

                    int? remainingTime = rate.RemainingMinutes;
                    int availableMinutes;

                    // A null RemainingMinutes means no limit. Such a rate absorbs the whole gap,
                    // and because it is not removed it can also fill later gaps and still appear
                    // in the trailing loop.
                    if (!remainingTime.HasValue)
                    {
                        availableMinutes = unusedTime;
                        unusedTime = 0;
                    }
                    else if (remainingTime.Value >= unusedTime)
                    {
                        availableMinutes = unusedTime;
                        remainingTime -= unusedTime;
                        unusedTime = 0;
                    }
                    else
                    {
                        // This rate has fewer minutes than the gap. It is used up and removed, and
                        // RemoveAt(ii--) keeps the loop on the next rate.
                        availableMinutes = remainingTime.Value;
                        unusedTime -= remainingTime.Value;
                        billRateCollection.RemoveAt(ii--);
                    }

                    // An entry is added only when the rate is unlimited or gives minutes to this
                    // gap. If it gives none, no entry is added and the cursor does not move.
                    if (!remainingTime.HasValue || availableMinutes != 0)
                    {
                        result.Add(new()
                        {
                            Rate = new()
                            {
                                BillRateId = rate.BillRateId,
                                RemainingMinutes = rate.RemainingMinutes,
                                HourlyRate = rate.HourlyRate,
                                InCredit = rate.InCredit
                            },
                            UsageType = Gizmo.UsageType.Rate,
                            UsableMinutes = availableMinutes,
                            ActivationTime = availableTime,
                            ActivationOrder = activationOrder++
                        });

                        // The original rate object keeps its reduced minutes for later gaps and
                        // the trailing loop. The copy added above still shows the amount before
                        // this gap.
                        rate.RemainingMinutes = remainingTime;
                        availableTime = availableTime.AddMinutes(availableMinutes);
                    }
                }
            }

            // The chain stays active only while each offer is usable on the host and its gap was
            // fully covered. Example: a 30-minute gap with 20 fixed minutes and no rates leaves
            // unusedTime at 10, so this offer and every later offer or trailing entry get no
            // ActivationOrder. The gap entries above are numbered either way.
            if (isLevelActive)
            {
                isLevelActive = offer.IsAvailable && unusedTime == 0;
            }

            // UsableMinutes comes from the wrapper. ActivationTime is offerStartTime, which can be
            // later than the offer's own AvailableTime when earlier entries overran it.
            result.Add(new()
            {
                TimeOffer = offer.Model,
                UsageType = Gizmo.UsageType.Offer,
                UsableMinutes = offer.AvailableMinutes,
                ActivationTime = offerStartTime,
                ActivationOrder = isLevelActive ? activationOrder++ : null
            });

            // The cursor moves from offerStartTime, not from the offer's AvailableTime, so an
            // offer that was pushed later also ends later.
            availableTime = offerStartTime.AddMinutes(offer.AvailableMinutes);
        }

        // Leftover fixed items are appended back to back from the cursor, which is startTime when
        // there are no offers. These entries hold the list objects themselves, with minutes
        // already reduced by the gaps.
        foreach (Gizmo.Web.Api.Models.UserUsageTimeFixedModel fixedTime in timeFixedCollection)
        {
            result.Add(new()
            {
                TimeFixed = fixedTime,
                UsageType = Gizmo.UsageType.Fixed,
                UsableMinutes = fixedTime.RemainingMinutes,
                ActivationTime = availableTime,
                ActivationOrder = isLevelActive ? activationOrder++ : null
            });

            availableTime = availableTime.AddMinutes(fixedTime.RemainingMinutes);
        }

        // Leftover rates follow the fixed items. An unlimited rate (null minutes) moves the cursor
        // by zero through GetValueOrDefault.
        foreach (Gizmo.Web.Api.Models.UserUsageRateModel rate in billRateCollection)
        {
            result.Add(new()
            {
                Rate = rate,
                UsageType = Gizmo.UsageType.Rate,
                UsableMinutes = rate.RemainingMinutes,
                ActivationTime = availableTime,
                ActivationOrder = isLevelActive ? activationOrder++ : null
            });

            availableTime = availableTime.AddMinutes(rate.RemainingMinutes.GetValueOrDefault());
        }

        // The conversion is the last step, so all cursor arithmetic above works on the unconverted
        // values. ToUniversalTime treats values of Unspecified kind as local time.
        ToUniversalTime(result);

        return result;
    }

    /// <summary>
    /// Converts in place the activation time of every entry and the time fields of offer and fixed
    /// models. Rate entries carry no times of their own, so they fall through to default.
    /// </summary>
    private static void ToUniversalTime(in IEnumerable<Gizmo.Web.Api.Models.UserUsageTimeLevelModel> items)
    {
        foreach (Gizmo.Web.Api.Models.UserUsageTimeLevelModel item in items)
        {
            item.ActivationTime = item.ActivationTime?.ToUniversalTime();
            switch (item.UsageType)
            {
                case Gizmo.UsageType.Offer:
                    // Every Offer entry built in BuildResult sets TimeOffer, and every Fixed entry
                    // sets TimeFixed, so the null-forgiving operators hold for entries from that
                    // method.
                    item.TimeOffer!.ExpirationTime = item.TimeOffer.ExpirationTime?.ToUniversalTime();
                    item.TimeOffer!.PurchaseTime = item.TimeOffer.PurchaseTime.ToUniversalTime();
                    item.TimeOffer!.FirstUsageTime = item.TimeOffer.FirstUsageTime?.ToUniversalTime();

                    break;
                case Gizmo.UsageType.Fixed:
                    item.TimeFixed!.PurchaseTime = item.TimeFixed.PurchaseTime.ToUniversalTime();

                    break;
                default:
                    break;
            }
        }
    }

    #endregion

    #region "   UserUsageRepository "

    /// <summary>
    /// An immutable snapshot of the user data shared by the three calculators. The private
    /// constructor makes Create the only way to build one.
    /// </summary>
    sealed class UserUsageRepository
    {
        public DefaultDbContext DbContext { get; private set; } = null!;
        public DateTime StartTime { get; private set; }
        public Gizmo.DAL.Entities.UserMember User { get; private set; } = null!;
        public SharedLib.BillingOption BillingOptions { get; private set; }
        public bool HasActiveUserSession { get; private set; }
        public Gizmo.DAL.Entities.UsageSession[] UserUsageSessions { get; private set; } = Array.Empty<Gizmo.DAL.Entities.UsageSession>();
        public Gizmo.DAL.Entities.UsageSession? ActiveUsageSession { get; private set; }
        public Gizmo.DAL.Entities.Usage? CurrentUsage { get; private set; }

        private UserUsageRepository() { }

        public static UserUsageRepository Create(DefaultDbContext dbContext, int userId, DateTime? startTime)
        {
            // A missing user stops the whole computation with ArgumentException.
            Gizmo.DAL.Entities.UserMember user = dbContext.UsersMember.FirstOrDefault(x => x.Id == userId) ?? throw new ArgumentException($"User with id {userId} does not exist.");
            Gizmo.DAL.Entities.UserGroup? userGroup = dbContext.UserGroups.FirstOrDefault(x => x.Id == user.UserGroupId);
            // The group is attached to the entity so that Rate can later read
            // User.UserGroup.BillProfileId without a query of its own.
            user.UserGroup = userGroup;

            // The user's own billing options win, then the group's. Without either, the enum's
            // zero value is used, so no flag is set.
            SharedLib.BillingOption userBillingOption = user.BillingOptions ?? userGroup?.BillingOptions ?? default(SharedLib.BillingOption);
            startTime = startTime == null ? SharedLib.InternalDate.Now.WithoutMilliSeconds() : startTime.Value.WithoutMilliSeconds();

            // True when any session of the user has the Open flag in its State.
            bool hasActiveSessions = dbContext.Sessions.FirstOrDefault(x => x.UserId == userId && x.State.HasFlag(SharedLib.SessionState.Open)) != null;
            Gizmo.DAL.Entities.UsageSession[] sessions = dbContext.UsageSessions.Where(x => x.UserId == userId).ToArray();
            // Picks the first usage session marked active. The full array is kept for the
            // offline-expiry check in TimeOffer.
            Gizmo.DAL.Entities.UsageSession? activeUsageSession = sessions.FirstOrDefault(x => x.IsActive);

            // Null when no usage session is active. When one is active but its CurrentUsageId does
            // not match a usage of this user, InvalidOperationException is thrown.
            Gizmo.DAL.Entities.Usage? currentUsage = activeUsageSession == null ? null : dbContext.Usage.Where(x => x.UserId == userId).FirstOrDefault(x => x.Id == activeUsageSession.CurrentUsageId) ?? throw new InvalidOperationException("Current usage session does not exist.");

            return new()
            {
                DbContext = dbContext,
                StartTime = new DateTime(startTime.Value.Year, startTime.Value.Month, startTime.Value.Day, startTime.Value.Hour, startTime.Value.Minute, 0),
                User = user,
                BillingOptions = userBillingOption,
                HasActiveUserSession = hasActiveSessions,
                UserUsageSessions = sessions,
                ActiveUsageSession = activeUsageSession,
                CurrentUsage = currentUsage
            };
        }
    }

    #endregion

    #region "   Time Offer   "

    /// <summary>
    /// Computes the windows in which prepaid time offers can be used. For each invoice line,
    /// CreateTimeOffers checks expiry and allowed periods and yields one or more wrappers.
    /// BuildResultMap then splits them per day, gives each minute of a day to the first offer that
    /// claims it, sorts by start and merges adjacent pieces.
    /// </summary>
    sealed class TimeOffer
    {
        /// <summary>
        /// Size of the per-day minute bitmaps, and the end-of-day minute used when a window ends at
        /// midnight.
        /// </summary>
        const int MinutesInDay = 1440;
        private readonly UserUsageRepository _repository;
        private readonly int? _hostGroupId;

        /// <summary>
        /// Not cached: each read runs GetResult again, including its database queries.
        /// </summary>
        public List<UserUsageTimeOfferModelWrapper> Collection
        {
            get
            {
                return GetResult().ToList();
            }
        }

        public TimeOffer(UserUsageRepository repository, int? hostGroupId)
        {
            _repository = repository;
            _hostGroupId = hostGroupId;
        }

        private IEnumerable<UserUsageTimeOfferModelWrapper> GetResult()
        {
            bool isTimeOfferDisabled = !_repository.BillingOptions.HasFlag(SharedLib.BillingOption.TimeOffers);
            bool isCurrentUsageIsTime = _repository.CurrentUsage is Gizmo.DAL.Entities.UsageTime;

            if (!isTimeOfferDisabled && (!isCurrentUsageIsTime || !_repository.HasActiveUserSession))
            {
                return Enumerable.Empty<UserUsageTimeOfferModelWrapper>();
            }

            IEnumerable<UserUsageTimeOfferModelWrapper> data = BuildResult();

            return BuildResultMap(data);
        }

        /// <summary>
        /// Lines arrive ordered by product UseOrder and then purchase time. That order decides
        /// which offer claims minutes first in BuildResultMap.
        /// </summary>
        private List<UserUsageTimeOfferModelWrapper> BuildResult()
        {
            TimeOfferRepository repository = TimeOfferRepository.Create(_repository.DbContext, _repository.User.Id, _hostGroupId);
            List<UserUsageTimeOfferModelWrapper> result = new(repository.InvoiceLines.Length);

            foreach (Gizmo.DAL.Entities.InvoiceLineTime invoiceLine in repository.InvoiceLines)
            {
                // Sets UsePeriod on the loaded product entity itself, or null when the product has
                // no period row.
                invoiceLine.Product.UsePeriod = repository.ProductPeriodMap.ContainsKey(invoiceLine.Product.Id) ? repository.ProductPeriodMap[invoiceLine.Product.Id] : null;

                Gizmo.DAL.Entities.UsageTime[] usages = repository.InvoiceLineUsagesMap.ContainsKey(invoiceLine.Id) ? repository.InvoiceLineUsagesMap[invoiceLine.Id] : Array.Empty<Gizmo.DAL.Entities.UsageTime>();
                // Null when no host group was given, so the map is null, or when this product has
                // no disallowed row for that group.
                Gizmo.DAL.Entities.ProductTimeHostDisallowed? hostDisallowed = repository.ProductHostDisallowedMap != null && repository.ProductHostDisallowedMap.ContainsKey(invoiceLine.Product.Id) ? repository.ProductHostDisallowedMap[invoiceLine.Product.Id] : null;
                Dictionary<DayOfWeek, Gizmo.DAL.Entities.ProductTimePeriodDayTime[]>? periodDayTimesMap = null;

                if (invoiceLine.Product.UsePeriod != null)
                {
                    Gizmo.DAL.Entities.ProductTimePeriodDay[]? periodDays = repository.ProductPeriodDaysMap.ContainsKey(invoiceLine.Product.Id) ? repository.ProductPeriodDaysMap[invoiceLine.Product.UsePeriod.Id] : null;

                    if (periodDays != null)
                    {
                        // GroupJoin maps each weekday of the period to its time windows; a day
                        // with no window rows gets an empty array. ToDictionary throws if two
                        // period days share the same weekday.
                        periodDayTimesMap = periodDays
                            .GroupJoin(repository.ProductPeriodDayTimes, x => x.Id, y => y.PeriodDayId, (x, y) => new { PeriodDay = x.Day, PeriodDayTimes = y })
                            .ToDictionary(x => x.PeriodDay, x => x.PeriodDayTimes.ToArray());
                    }
                }

                IEnumerable<UserUsageTimeOfferModelWrapper> temp = CreateTimeOffers(_repository.StartTime, invoiceLine, usages, _repository.UserUsageSessions, hostDisallowed, periodDayTimesMap);

                result.AddRange(temp);
            }

            return result;
        }

        /// <summary>
        /// Remaining minutes are product minutes times quantity, less used minutes. Each usage's
        /// seconds are rounded to whole minutes before summing. Example: 60 minutes × 2 = 120,
        /// usages of 1790 s and 610 s count 30 + 10 = 40, so 80 remain. Lines with nothing left
        /// yield nothing.
        /// </summary>
        private static IEnumerable<UserUsageTimeOfferModelWrapper> CreateTimeOffers(DateTime startTime, Gizmo.DAL.Entities.InvoiceLineTime invoiceLine, Gizmo.DAL.Entities.UsageTime[] usages, Gizmo.DAL.Entities.UsageSession[] usageSessions, Gizmo.DAL.Entities.ProductTimeHostDisallowed? hostDisallowed, Dictionary<DayOfWeek, Gizmo.DAL.Entities.ProductTimePeriodDayTime[]>? periodDayTimesMap)
        {
            // Earliest usage creation time. Null when the line was never used, which turns off
            // first-use based expiry.
            DateTime? firstUsage = usages.OrderBy(x => x.CreatedTime).FirstOrDefault()?.CreatedTime.WithoutMilliSeconds();

            int usedMinutes = usages.Any() ? (int)usages.Sum(x => Math.Round(x.Seconds / 60.0, 0)) : 0;
            // The cast to int drops any fractional part of the quantity.
            int purchasedMinutes = invoiceLine.Product.Minutes * (int)invoiceLine.Quantity;
            int unusedMinutes = purchasedMinutes - usedMinutes;

            if (unusedMinutes <= 0)
            {
                return Enumerable.Empty<UserUsageTimeOfferModelWrapper>();
            }

            List<UserUsageTimeOfferModelWrapper> result = new();
            DateTime availableTime = startTime;
            DateTime? expirationTime = null;

            // May move availableTime later and set expirationTime. A false result means the line
            // has expired for the start time, and it yields nothing.
            if (!IsValidExpirations(ref availableTime, ref expirationTime, firstUsage, invoiceLine, usages, usageSessions))
            {
                return result;
            }

            // The host is unusable only when the group's disallowed row belongs to this line's
            // product.
            bool isHostAvailable = hostDisallowed == null || hostDisallowed.ProductTimeId != invoiceLine.ProductTimeId;

            // For day-time periods this adds one wrapper per window straight into result and
            // drives unusedMinutes to zero. On false, windows already added stay, because result
            // is returned either way.
            if (!IsValidPeriods(ref availableTime, ref expirationTime, ref unusedMinutes, ref periodDayTimesMap, firstUsage, invoiceLine, isHostAvailable, result))
            {
                return result;
            }

            // Reached when period limits capped the minutes to nothing, or when the day-time walk
            // already spent them into result.
            if (unusedMinutes <= 0)
            {
                return result;
            }

            // One wrapper covers the whole span from availableTime for the remaining minutes. When
            // no day-time map survived, the empty map makes BuildResultMap treat the offer as
            // unrestricted.
            result.Add(new()
            {
                Model = new()
                {
                    ProductId = invoiceLine.Product.Id,
                    InvoiceLineId = invoiceLine.Id,
                    RemainingMinutes = invoiceLine.Product.Minutes,
                    PurchaseTime = invoiceLine.CreatedTime,
                    FirstUsageTime = firstUsage,
                    ExpirationTime = expirationTime
                },
                Name = invoiceLine.Product.Name,
                IsAvailable = isHostAvailable,
                PeriodDayTimesMap = periodDayTimesMap ?? new(),
                AvailableMinutes = unusedMinutes,
                AvailableTime = availableTime,
                ExpirationTime = availableTime.AddMinutes(unusedMinutes)
            });

            return result;
        }

        /// <summary>
        /// Works out when the offer can start and when it expires. The expiry clock starts at the
        /// purchase time or at first use, depending on ExpireFromOptions. The earliest expiry among
        /// the enabled rules wins. When the clock starts at first use and there is none, the
        /// day-time and after-span rules are skipped.
        /// </summary>
        private static bool IsValidExpirations(ref DateTime availableTime, ref DateTime? expirationTime, DateTime? firstUsageTime, Gizmo.DAL.Entities.InvoiceLineTime invoiceLine, Gizmo.DAL.Entities.UsageTime[] usages, Gizmo.DAL.Entities.UsageSession[] usageSessions)
        {
            DateTime? timeOfferStart = invoiceLine.Product.ExpireFromOptions == SharedLib.ExpireFromOptionType.PurchaseDate ? invoiceLine.CreatedTime.WithoutMilliSeconds() : firstUsageTime;

            if (invoiceLine.Product.ExpirationOptions.HasFlag(SharedLib.ProductTimeExpirationOptionType.ExpireAtDayTime) && timeOfferStart != null)
            {
                TimeSpan availableFromTs = availableTime - timeOfferStart.Value;

                // Example: bought Monday 20:00 and asked about Tuesday 21:00 is 25 hours later, so
                // the offer counts as expired.
                if (availableFromTs.TotalHours >= 24)
                {
                    // Expired
                    return false;
                }

                TimeSpan endDayTime = timeOfferStart.Value.TimeOfDay;
                TimeSpan dayTime = TimeSpan.FromMinutes(invoiceLine.Product.ExpireAtDayTimeMinute);
                // The cutoff is the next time the configured minute of day comes round after the
                // clock starts. Example: start 20:00 with minute 360 (06:00) gives 06:00 the next
                // day, while minute 1320 (22:00) gives 22:00 the same day.
                DateTime dtEnd = dayTime > endDayTime ? timeOfferStart.Value.Date.AddSeconds(dayTime.TotalSeconds) : timeOfferStart.Value.Date.AddDays(1).AddSeconds(dayTime.TotalSeconds);

                // Keeps the earliest of the candidate expiries, so later rules can only tighten
                // it.
                if (expirationTime == null || dtEnd < expirationTime)
                {
                    expirationTime = dtEnd;
                }

                // The offer cannot be used before its clock starts, which matters when the start
                // lies after the requested start time.
                if (timeOfferStart.Value > availableTime)
                {
                    availableTime = timeOfferStart.Value;
                }
            }

            // Using <= means a window of zero length also counts as expired.
            if (expirationTime != null && expirationTime <= availableTime)
            {
                // Expired
                return false;
            }

            if (invoiceLine.Product.ExpirationOptions.HasFlag(SharedLib.ProductTimeExpirationOptionType.ExpireAfter) && timeOfferStart != null)
            {
                // Example: ExpireAfterType Day with ExpiresAfter 3 expires three days after the
                // clock start.
                TimeSpan expirationSpan = GetExpirationSpan(invoiceLine.Product.ExpireAfterType, invoiceLine.Product.ExpiresAfter);
                DateTime dt = timeOfferStart.Value.Add(expirationSpan);

                if (expirationTime == null || dt < expirationTime)
                {
                    expirationTime = dt;
                }

                if (timeOfferStart.Value > availableTime)
                {
                    availableTime = timeOfferStart.Value;
                }
            }

            if (expirationTime != null && expirationTime <= availableTime)
            {
                // Expired
                return false;
            }

            // The Offline option drops any expiry set above. Instead, the line expires once any of
            // its usages belongs to a usage session that is no longer active.
            if (invoiceLine.Product.ExpirationOptions.HasFlag(SharedLib.ProductTimeExpirationOptionType.Offline))
            {
                expirationTime = null;

                int[] inactiveUsageSessionIds = usageSessions.Where(x => !x.IsActive).Select(x => x.Id).ToArray();

                if (inactiveUsageSessionIds.Any() && usages.Any(x => inactiveUsageSessionIds.Contains(x.UsageSessionId ?? 0)))
                {
                    // Expired
                    return false;
                }
            }

            // True when there is no expiry or it still lies after availableTime.
            return expirationTime == null ? true : expirationTime > availableTime;
        }

        /// <summary>
        /// Date periods clamp availableTime, expirationTime and the minutes to the period's start
        /// and end dates. DayTime periods walk day by day from availableTime, spend the minutes
        /// across the allowed windows of each weekday, and add one wrapper per window to result.
        /// Without the DayTime option the map is cleared, so later steps treat the offer as
        /// unrestricted.
        /// </summary>
        private static bool IsValidPeriods(ref DateTime availableTime, ref DateTime? expirationTime, ref int availableMinutes, ref Dictionary<DayOfWeek, Gizmo.DAL.Entities.ProductTimePeriodDayTime[]>? periodDayTimesMap, DateTime? firstUsageTime, Gizmo.DAL.Entities.InvoiceLineTime invoiceLine, bool isHostAvailable, List<UserUsageTimeOfferModelWrapper> result)
        {
            if (invoiceLine.Product.UsePeriod?.Options != null)
            {
                if (invoiceLine.Product.UsePeriod.Options.HasFlag(SharedLib.PeriodOptionType.Date))
                {
                    if (invoiceLine.Product.UsePeriod?.StartDate != null)
                    {
                        // A start date in the future moves availability to that date. When an
                        // expiry is known, the minutes are capped at the span up to the expiry.
                        DateTime start = invoiceLine.Product.UsePeriod.StartDate.Value.WithoutMilliSeconds();

                        if (start > availableTime)
                        {
                            availableTime = start;

                            if (expirationTime != null)
                            {
                                availableMinutes = Math.Min(availableMinutes, GetMinutesDifference(availableTime, expirationTime.Value));
                            }
                        }
                    }

                    if (invoiceLine.Product.UsePeriod?.EndDate != null)
                    {
                        DateTime end = invoiceLine.Product.UsePeriod.EndDate.Value.WithoutMilliSeconds();

                        // An end date only tightens the expiry. The available minutes are capped at
                        // the span from availableTime up to that end.
                        if (expirationTime == null || end < expirationTime)
                        {
                            expirationTime = end;
                            availableMinutes = Math.Min(availableMinutes, GetMinutesDifference(availableTime, expirationTime.Value));
                        }
                    }
                }

                // Rechecked after the date clamps, because an end date can move the expiry to or
                // before the start.
                if (expirationTime != null && expirationTime <= availableTime)
                {
                    // Expired
                    return false;
                }

                if (invoiceLine.Product.UsePeriod.Options.HasFlag(SharedLib.PeriodOptionType.DayTime))
                {
                    // With no window on any weekday, no minute can be placed, so the offer is
                    // rejected.
                    if (periodDayTimesMap == null || !periodDayTimesMap.Values.Any(x => x.Length > 0))
                    {
                        return false;
                    }

                    // Walks forward from availableTime one calendar day at a time until all
                    // minutes are placed.
                    DateTime tempDate = availableTime;

                    while (availableMinutes > 0)
                    {
                        if (periodDayTimesMap.TryGetValue(tempDate.DayOfWeek, out Gizmo.DAL.Entities.ProductTimePeriodDayTime[]? periodDayTimes))
                        {
                            foreach (Gizmo.DAL.Entities.ProductTimePeriodDayTime period in periodDayTimes.OrderBy(x => x.StartSecond))
                            {
                                // Window seconds are added to this day's midnight. An end second
                                // equal to a full day lands on the next midnight.
                                DateTime start = tempDate.Date.Add(TimeSpan.FromSeconds(period.StartSecond));
                                DateTime end = tempDate.Date.Add(TimeSpan.FromSeconds(period.EndSecond));

                                // Windows are cut at the expiry, so no piece runs past it.
                                if (expirationTime != null && expirationTime.Value < end)
                                {
                                    end = expirationTime.Value;
                                }

                                // After the cut, a window ending at or before its start means the
                                // expiry has been reached. Zeroing the minutes ends the day walk
                                // as well as this loop.
                                if (end <= start)
                                {
                                    availableMinutes = 0;
                                    break;
                                }

                                int minutes = 0;

                                // Only on the first day can a window begin before availableTime. A
                                // window already over is skipped, and one in progress is entered
                                // at availableTime.
                                if (start < availableTime)
                                {
                                    if (availableTime > end)
                                    {
                                        continue;
                                    }

                                    start = availableTime;
                                }

                                minutes = GetMinutesDifference(start, end);

                                // Example: 90 minutes to place with windows of 60 and 120. The
                                // first takes 60 and leaves 30, and the second is trimmed to 30 by
                                // the middle branch.
                                if (availableMinutes == minutes)
                                {
                                    availableMinutes = 0;
                                }
                                else if (availableMinutes < minutes)
                                {
                                    minutes = availableMinutes;
                                    availableMinutes = 0;
                                }
                                else
                                {
                                    availableMinutes = availableMinutes - minutes;
                                }

                                // Each window becomes its own wrapper, with its start and end set
                                // by the minutes placed in it.
                                result.Add(new()
                                {
                                    Model = new()
                                    {
                                        ProductId = invoiceLine.Product.Id,
                                        InvoiceLineId = invoiceLine.Id,
                                        RemainingMinutes = invoiceLine.Product.Minutes,
                                        ExpirationTime = expirationTime,
                                        PurchaseTime = invoiceLine.CreatedTime,
                                        FirstUsageTime = firstUsageTime
                                    },
                                    Name = invoiceLine.Product.Name,
                                    IsAvailable = isHostAvailable,
                                    PeriodDayTimesMap = periodDayTimesMap,
                                    AvailableMinutes = minutes,
                                    AvailableTime = start,
                                    ExpirationTime = start.AddMinutes(minutes)
                                });
                            }
                        }
                        else
                        {
                            // A weekday without an entry in the map stops the walk with false.
                            // Wrappers added on earlier days remain in result.
                            return false;
                        }

                        // Later days begin at midnight, so their windows never start before
                        // availableTime.
                        tempDate = tempDate.Date.AddDays(1);
                    }
                }
                else
                {
                    // Without the DayTime option the map is dropped, and the wrapper later gets an
                    // empty map.
                    periodDayTimesMap = null;
                }
            }

            return expirationTime == null ? true : expirationTime > availableTime;
        }

        /// <summary>
        /// Turns the configured count into a span: days, hours or minutes. Any other type gives a
        /// zero span, which puts the expiry at the clock start itself.
        /// </summary>
        private static TimeSpan GetExpirationSpan(SharedLib.ExpireAfterType expireAfterType, int value)
        {
            switch (expireAfterType)
            {
                case SharedLib.ExpireAfterType.Day:
                    return new(value, 0, 0, 0, 0);

                case SharedLib.ExpireAfterType.Hour:
                    return new(value, 0, 0);

                case SharedLib.ExpireAfterType.Minut:
                    return new(0, value, 0);

                default:
                    return default;
            }
        }

        /// <summary>
        /// Rounds to the nearest whole minute; the result is negative when end comes before start.
        /// </summary>
        private static int GetMinutesDifference(DateTime start, DateTime end)
        {
            return (int)Math.Round((end - start).TotalMinutes, 0);
        }

        /// <summary>
        /// First splits any wrapper that crosses midnight into one piece per day. Then, per day, it
        /// hands out minutes through FillUnusedMinutes, so offers earlier in the list take minutes
        /// first and later overlapping offers get only the free ones. Finally it sorts by start
        /// time and merges pieces.
        /// </summary>
        private static IEnumerable<UserUsageTimeOfferModelWrapper> BuildResultMap(in IEnumerable<UserUsageTimeOfferModelWrapper> data)
        {
            List<UserUsageTimeOfferModelWrapper> timeOffers = data.ToList();
            List<UserUsageTimeOfferModelWrapper> result = new(timeOffers.Count * 2);
            // Keyed by the day of year of a piece's start. Each bool[1440] marks the minutes of
            // that day already taken by some offer.
            Dictionary<int, bool[]> dayWithMinutesMap = new();

            for (int i = 0; i < timeOffers.Count; i++)
            {
                UserUsageTimeOfferModelWrapper timeOffer = timeOffers[i];

                // Subtracting a minute lets a piece that ends exactly at midnight count as one
                // day. Example: 22:00 to 00:00 stays whole, while 22:00 to 02:00 becomes
                // 22:00–00:00 (120) and 00:00–02:00 (120).
                if (timeOffer.ExpirationTime.AddMinutes(-1).DayOfYear != timeOffer.AvailableTime.DayOfYear)
                {
                    DateTime tempDate = timeOffer.AvailableTime.Date.AddDays(1);

                    // The remainder shares the same Model object and is checked next, so it is
                    // split again if it still crosses midnight.
                    timeOffers.Insert(i + 1, new()
                    {
                        Model = timeOffer.Model,
                        Name = timeOffer.Name,
                        IsAvailable = timeOffer.IsAvailable,
                        PeriodDayTimesMap = timeOffer.PeriodDayTimesMap,
                        AvailableTime = tempDate,
                        ExpirationTime = timeOffer.ExpirationTime,
                        AvailableMinutes = GetMinutesDifference(tempDate, timeOffer.ExpirationTime)
                    });

                    timeOffer.ExpirationTime = tempDate;
                    timeOffer.AvailableMinutes = GetMinutesDifference(timeOffer.AvailableTime, timeOffer.ExpirationTime);

                    // Steps back so the shortened piece, which now ends at midnight, is checked
                    // again and passes to the fill stage.
                    i--;
                    continue;
                }

                // FillUnusedMinutes lowers AvailableMinutes. After each pass the piece's
                // AvailableTime moves to the next midnight.
                while (timeOffer.AvailableMinutes > 0)
                {
                    Gizmo.DAL.Entities.ProductTimePeriodDayTime[]? periodDayTimes;
                    DateTime startTime;
                    DateTime endTime;
                    int start;
                    int end;

                    // Offers with at least one day-time window use their windows for this weekday,
                    // each entered no earlier than the piece's AvailableTime. A weekday without an
                    // entry places nothing on this pass.
                    if (timeOffer.PeriodDayTimesMap is { Count: > 0, Values.Count: > 0 } && timeOffer.PeriodDayTimesMap.Values.Any(x => x.Length > 0))
                    {
                        if (timeOffer.PeriodDayTimesMap.TryGetValue(timeOffer.AvailableTime.DayOfWeek, out periodDayTimes))
                        {
                            foreach (Gizmo.DAL.Entities.ProductTimePeriodDayTime periodDayTime in periodDayTimes.OrderBy(x => x.StartSecond))
                            {
                                startTime = timeOffer.AvailableTime.Date.Add(TimeSpan.FromSeconds(periodDayTime.StartSecond));
                                endTime = timeOffer.AvailableTime.Date.Add(TimeSpan.FromSeconds(periodDayTime.EndSecond));

                                if (timeOffer.AvailableTime > startTime)
                                {
                                    startTime = timeOffer.AvailableTime;
                                }

                                start = (int)startTime.TimeOfDay.TotalMinutes;
                                // An end at midnight has zero minutes of day, so it is read as
                                // 1440, the end of the day.
                                end = endTime.TimeOfDay.TotalMinutes == 0 ? MinutesInDay : (int)endTime.TimeOfDay.TotalMinutes;

                                FillUnusedMinutes(timeOffer, start, end, dayWithMinutesMap, result);
                            }
                        }
                    }
                    else
                    {
                        start = (int)timeOffer.AvailableTime.TimeOfDay.TotalMinutes;
                        // Unrestricted pieces run from AvailableTime to their own end. When the
                        // model has no expiry, or the piece ends at midnight, they run to the end
                        // of the day.
                        end = timeOffer.Model.ExpirationTime == null || timeOffer.ExpirationTime.TimeOfDay.TotalMinutes == 0 ? MinutesInDay : (int)timeOffer.ExpirationTime.TimeOfDay.TotalMinutes;

                        FillUnusedMinutes(timeOffer, start, end, dayWithMinutesMap, result);
                    }

                    timeOffer.AvailableTime = timeOffer.AvailableTime.Date.AddDays(1);
                }
            }

            // OrderBy is a stable sort, so pieces with the same start keep the order in which they
            // were produced.
            result = result.OrderBy(x => x.AvailableTime).ToList();

            CompressResult(result);

            return result;
        }

        /// <summary>
        /// On the first visit to a day, marks the window's minutes (up to the offer's remaining
        /// count) in a new bitmap, stores it, and emits one piece from startMinute for all
        /// remaining minutes. On later visits it claims only free minutes in the window, records
        /// them in a local bitmap as well, and emits one piece per contiguous run. Example: minutes
        /// 600–659 already taken and a window 540–720 for 120 minutes give pieces at 09:00 (60) and
        /// 11:00 (60).
        /// </summary>
        private static void FillUnusedMinutes(UserUsageTimeOfferModelWrapper timeOffer, int startMinute, int endMinute, Dictionary<int, bool[]> dayWithMinutesMap, List<UserUsageTimeOfferModelWrapper> result)
        {
            if (dayWithMinutesMap.ContainsKey(timeOffer.AvailableTime.DayOfYear))
            {
                int availableMinutes = timeOffer.AvailableMinutes;
                bool[] dayMinutes = new bool[MinutesInDay];

                // Claims stop at the window end or once the offer's remaining minutes are covered,
                // whichever comes first.
                for (int i = startMinute; i < endMinute; i++)
                {
                    if (availableMinutes == 0)
                    {
                        break;
                    }

                    if (!dayWithMinutesMap[timeOffer.AvailableTime.DayOfYear][i])
                    {
                        dayMinutes[i] = true;
                        dayWithMinutesMap[timeOffer.AvailableTime.DayOfYear][i] = true;
                        availableMinutes--;
                    }
                }

                // Nothing is emitted when every minute of the window was already taken.
                if (availableMinutes != timeOffer.AvailableMinutes)
                {
                    startMinute = -1;
                    endMinute = -1;

                    for (int i = 0; i < dayMinutes.Length; i++)
                    {
                        // Stops as soon as the runs emitted so far cover all of the offer's
                        // minutes.
                        if (timeOffer.AvailableMinutes == 0)
                        {
                            return;
                        }

                        if (i == dayMinutes.Length - 1 && dayMinutes[i]) // is last element
                        {
                            DateTime newTime = timeOffer.AvailableTime.Date.AddMinutes(startMinute);
                            availableMinutes = endMinute - startMinute + 2;

                            result.Add(new()
                            {
                                Model = timeOffer.Model,
                                Name = timeOffer.Name,
                                IsAvailable = timeOffer.IsAvailable,
                                PeriodDayTimesMap = timeOffer.PeriodDayTimesMap,
                                AvailableTime = newTime,
                                ExpirationTime = newTime.AddMinutes(availableMinutes),
                                AvailableMinutes = availableMinutes
                            });

                            timeOffer.AvailableMinutes -= availableMinutes;

                            return;
                        }

                        // Extends the current run; startMinute marks its first minute and
                        // endMinute its last so far.
                        if (dayMinutes[i])
                        {
                            if (startMinute == -1)
                            {
                                startMinute = i;
                            }

                            endMinute = i;
                        }
                        else if (startMinute > -1)
                        {
                            DateTime newTime = timeOffer.AvailableTime.Date.AddMinutes(startMinute);
                            // The run ended at the previous minute and is emitted inclusively.
                            // Example: run 540..599 gives 60 minutes starting at 09:00.
                            availableMinutes = endMinute - startMinute + 1;

                            result.Add(new()
                            {
                                Model = timeOffer.Model,
                                Name = timeOffer.Name,
                                IsAvailable = timeOffer.IsAvailable,
                                PeriodDayTimesMap = timeOffer.PeriodDayTimesMap,
                                AvailableTime = newTime,
                                ExpirationTime = newTime.AddMinutes(availableMinutes),
                                AvailableMinutes = availableMinutes
                            });

                            timeOffer.AvailableMinutes -= availableMinutes;
                            startMinute = -1;
                            endMinute = -1;
                        }
                    }
                }
            }
            else
            {
                bool[] dayMinutes = new bool[MinutesInDay];
                int availableMinutes = timeOffer.AvailableMinutes;

                for (int i = startMinute; i < endMinute; i++)
                {
                    if (availableMinutes == 0)
                    {
                        break;
                    }

                    dayMinutes[i] = true;
                    availableMinutes--;
                }

                // Safe to Add, because the day is new here: the ContainsKey check above failed.
                dayWithMinutesMap.Add(timeOffer.AvailableTime.DayOfYear, dayMinutes);

                DateTime newTime = timeOffer.AvailableTime.Date.AddMinutes(startMinute);

                result.Add(new()
                {
                    Model = timeOffer.Model,
                    Name = timeOffer.Name,
                    IsAvailable = timeOffer.IsAvailable,
                    PeriodDayTimesMap = timeOffer.PeriodDayTimesMap,
                    AvailableTime = newTime,
                    ExpirationTime = newTime.AddMinutes(timeOffer.AvailableMinutes),
                    AvailableMinutes = timeOffer.AvailableMinutes
                });

                // Zero ends the caller's loop for this piece.
                timeOffer.AvailableMinutes = 0;
            }
        }

        /// <summary>
        /// Walks the sorted pieces. It cuts any piece that runs past its model's expiry, drops
        /// pieces left with no minutes, and merges a piece with the one after it when CanCompress
        /// allows, adding the minutes and recomputing the end from the piece's start. After a merge
        /// the loop moves on, so the merged piece is not compared again with the piece that now
        /// follows it.
        /// </summary>
        private static void CompressResult(List<UserUsageTimeOfferModelWrapper> timeOffers)
        {
            for (int i = 0; i < timeOffers.Count; i++)
            {
                UserUsageTimeOfferModelWrapper item = timeOffers[i];
                // Example: a piece from 22:00 for 120 minutes whose model expires at 23:30 is cut
                // to 90 minutes, ending at 23:30.
                if (item.Model.ExpirationTime != null && item.Model.ExpirationTime.Value < item.ExpirationTime)
                {
                    item.AvailableMinutes = GetMinutesDifference(item.AvailableTime, item.Model.ExpirationTime.Value);
                    item.ExpirationTime = item.AvailableTime.AddMinutes(item.AvailableMinutes);
                }

                if (item.AvailableMinutes <= 0)
                {
                    // The list shifts left after RemoveAt, so i-- makes the loop look at the same
                    // index again.
                    timeOffers.RemoveAt(i);
                    i--;
                    continue;
                }

                UserUsageTimeOfferModelWrapper? next = i + 1 < timeOffers.Count ? timeOffers[i + 1] : null;

                // The last piece has no successor, so it tries to fold into the piece before it,
                // and the walk ends.
                if (next == null)
                {
                    UserUsageTimeOfferModelWrapper? previous = i - 1 >= 0 ? timeOffers[i - 1] : null;

                    if (previous != null && CanCompress(previous, item))
                    {
                        previous.AvailableMinutes += item.AvailableMinutes;
                        previous.ExpirationTime = previous.AvailableTime.AddMinutes(previous.AvailableMinutes);
                        timeOffers.Remove(item);
                    }

                    break;
                }
                else if (next.Model.ExpirationTime != null && next.Model.ExpirationTime.Value <= next.AvailableTime)
                {
                    continue;
                }

                if (CanCompress(item, next))
                {
                    item.AvailableMinutes += next.AvailableMinutes;
                    item.ExpirationTime = item.AvailableTime.AddMinutes(item.AvailableMinutes);
                    timeOffers.Remove(next);
                }
            }
        }

        /// <summary>
        /// Merging needs the same product and invoice line. It then takes one of three cases: the
        /// pieces touch exactly, they start on the same day of the year, or the next one starts at
        /// midnight of the following day. Example: Monday 22:00 for 120 minutes and Tuesday 00:00
        /// qualify under the first and third cases.
        /// </summary>
        private static bool CanCompress(UserUsageTimeOfferModelWrapper current, UserUsageTimeOfferModelWrapper next)
        {
            if (current.Model.ProductId != next.Model.ProductId || current.Model.InvoiceLineId != next.Model.InvoiceLineId)
            {
                return false;
            }

            if (current.ExpirationTime == next.AvailableTime)
            {
                return true;
            }

            if (current.AvailableTime.DayOfYear == next.AvailableTime.DayOfYear)
            {
                return true;
            }

            // Going through AddDays(-1) keeps the year boundary working: 1 January minus a day is
            // 31 December, whose day of year matches.
            if (current.AvailableTime.DayOfYear == (next.AvailableTime.AddDays(-1)).DayOfYear && next.AvailableTime.TimeOfDay.TotalMinutes == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads all offer data for one user in a fixed set of queries and exposes it as arrays and
        /// id-keyed maps, so the per-line work needs no further database access.
        /// </summary>
        sealed class TimeOfferRepository
        {
            public Gizmo.DAL.Entities.InvoiceLineTime[] InvoiceLines { get; private set; } = Array.Empty<Gizmo.DAL.Entities.InvoiceLineTime>();
            public Dictionary<int, Gizmo.DAL.Entities.UsageTime[]> InvoiceLineUsagesMap { get; private set; } = null!;
            public Dictionary<int, Gizmo.DAL.Entities.ProductTimePeriod> ProductPeriodMap { get; private set; } = null!;
            public Dictionary<int, Gizmo.DAL.Entities.ProductTimePeriodDay[]> ProductPeriodDaysMap { get; private set; } = null!;
            public Gizmo.DAL.Entities.ProductTimePeriodDayTime[] ProductPeriodDayTimes { get; private set; } = Array.Empty<Gizmo.DAL.Entities.ProductTimePeriodDayTime>();
            public Dictionary<int, Gizmo.DAL.Entities.ProductTimeHostDisallowed>? ProductHostDisallowedMap { get; private set; }

            private TimeOfferRepository() { }

            public static TimeOfferRepository Create(DefaultDbContext dbContext, int userId, int? hostGroupId)
            {
                // Only the user's lines that are not voided, deleted or depleted are considered.
                Gizmo.DAL.Entities.InvoiceLineTime[] invoiceLines = dbContext.InvoiceLineTime.Where(x => x.UserId == userId && !x.IsVoided && !x.IsDeleted && !x.IsDepleted).ToArray();
                IEnumerable<int> invoiceLineIds = invoiceLines.Select(x => x.Id);
                // These sequences are lazy; each query that uses them in Contains enumerates them
                // again.
                IEnumerable<int> productIds = invoiceLines.Select(x => x.ProductTimeId).Distinct();
                Gizmo.DAL.Entities.ProductTime[] products = dbContext.ProductTimes.Where(x => productIds.Contains(x.Id)).ToArray();
                // Periods are matched by comparing their own Id with the product ids, so a period
                // is keyed by the same id as its product.
                Dictionary<int, Gizmo.DAL.Entities.ProductTimePeriod> productPeriodMap = dbContext.ProductTimePeriods.Where(x => productIds.Contains(x.Id)).ToDictionary(x => x.Id);
                Dictionary<int, Gizmo.DAL.Entities.ProductTimePeriodDay[]> productPeriodDaysMap = dbContext.ProductTimePeriodDays.Where(x => productIds.Contains(x.ProductTimePeriodId)).GroupBy(x => x.ProductTimePeriodId).ToDictionary(x => x.Key, x => x.ToArray());
                IEnumerable<int> productPeriodDayIds = productPeriodDaysMap.Values.SelectMany(x => x).Select(x => x.Id);
                Gizmo.DAL.Entities.ProductTimePeriodDayTime[] productPeriodDayTimes = dbContext.ProductTimePeriodsTimes.Where(x => productPeriodDayIds.Contains(x.PeriodDayId)).ToArray();
                Dictionary<int, Gizmo.DAL.Entities.UsageTime[]> invoiceLineUsagesMap = dbContext.UsageTime.Where(x => invoiceLineIds.Contains((int)x.InvoiceLineId)).GroupBy(x => (int)x.InvoiceLineId).ToDictionary(x => x.Key, x => x.ToArray());
                // Null when no host group was given, which makes every host count as available.
                Dictionary<int, Gizmo.DAL.Entities.ProductTimeHostDisallowed>? productHostDisallowedMap = hostGroupId == null ? null : dbContext.ProductTimeHostDisallowed.Where(x => x.IsDisallowed && x.HostGroupId == hostGroupId.Value).ToDictionary(x => x.ProductTimeId);

                return new()
                {
                    InvoiceLines = invoiceLines.Join(products, x => x.ProductTimeId, y => y.Id, (x, y) => { x.Product = y; return x; }).OrderBy(x => x.Product.UseOrder).ThenBy(x => x.CreatedTime).ToArray(),
                    InvoiceLineUsagesMap = invoiceLineUsagesMap,
                    ProductPeriodMap = productPeriodMap,
                    ProductPeriodDaysMap = productPeriodDaysMap,
                    ProductPeriodDayTimes = productPeriodDayTimes,
                    ProductHostDisallowedMap = productHostDisallowedMap
                };
            }
        }
    }

    #endregion

    #region "   Fixed Time"

    /// <summary>
    /// Lists fixed-minute purchases with minutes left, oldest first. This is the order in which
    /// BuildResult spends them to fill gaps.
    /// </summary>
    sealed class TimeFixed
    {
        private readonly UserUsageRepository _repository;

        /// <summary>
        /// Not cached: each read reruns GetResult and its queries.
        /// </summary>
        public List<Gizmo.Web.Api.Models.UserUsageTimeFixedModel> Collection
        {
            get
            {
                return GetResult().ToList();
            }
        }

        public TimeFixed(UserUsageRepository repository)
        {
            _repository = repository;
        }

        private IEnumerable<Gizmo.Web.Api.Models.UserUsageTimeFixedModel> GetResult()
        {
            bool isTimeFixedDisabled = !_repository.BillingOptions.HasFlag(SharedLib.BillingOption.TimeOffers);
            bool isCurrentUsageIsTime = _repository.CurrentUsage is Gizmo.DAL.Entities.UsageTimeFixed;

            if (!isTimeFixedDisabled && (!isCurrentUsageIsTime || !_repository.HasActiveUserSession))
            {
                return Enumerable.Empty<Gizmo.Web.Api.Models.UserUsageTimeFixedModel>();
            }

            // The as cast yields null unless the current usage is fixed time, and null makes the
            // repository load all of the user's usable lines.
            IEnumerable<Gizmo.Web.Api.Models.UserUsageTimeFixedModel> result = BuildResult(_repository.CurrentUsage as Gizmo.DAL.Entities.UsageTimeFixed);

            return result;
        }

        private List<Gizmo.Web.Api.Models.UserUsageTimeFixedModel> BuildResult(Gizmo.DAL.Entities.UsageTimeFixed? currentUsage)
        {
            TimeFixedRepository repository = TimeFixedRepository.Create(_repository.DbContext, _repository.User.Id, currentUsage);
            List<Gizmo.Web.Api.Models.UserUsageTimeFixedModel> result = new(repository.InvoiceLines.Length);

            foreach (Gizmo.DAL.Entities.InvoiceLineTimeFixed invoiceLine in repository.InvoiceLines)
            {
                Gizmo.DAL.Entities.UsageTimeFixed[] usages = repository.InvoiceLineUsagesMap.ContainsKey(invoiceLine.Id) ? repository.InvoiceLineUsagesMap[invoiceLine.Id] : Array.Empty<Gizmo.DAL.Entities.UsageTimeFixed>();
                // Lines whose minutes are used up come back as null and are left out.
                Gizmo.Web.Api.Models.UserUsageTimeFixedModel? temp = CreateTimeFixed(invoiceLine, usages);

                if (temp != null)
                {
                    result.Add(temp);
                }
            }

            return result;
        }

        private static Gizmo.Web.Api.Models.UserUsageTimeFixedModel? CreateTimeFixed(Gizmo.DAL.Entities.InvoiceLineTimeFixed invoiceLine, Gizmo.DAL.Entities.UsageTimeFixed[] usages)
        {
            // Here the quantity itself is the purchased minute count. Example: quantity 120 with
            // usages of 3600 s counts 60 used minutes, so 60 remain.
            int purchasedMinutes = (int)invoiceLine.Quantity;
            int usedMinutes = usages.Any() ? (int)usages.Sum(x => Math.Round(x.Seconds / 60.0, 0)) : 0;
            int unusedMinutes = purchasedMinutes - usedMinutes;

            if (unusedMinutes <= 0)
            {
                return null;
            }

            return new()
            {
                InvoiceLineId = invoiceLine.Id,
                RemainingMinutes = unusedMinutes,
                TotalMinutes = purchasedMinutes,
                PurchaseTime = invoiceLine.CreatedTime
            };
        }

        sealed class TimeFixedRepository
        {
            public Gizmo.DAL.Entities.InvoiceLineTimeFixed[] InvoiceLines { get; private set; } = Array.Empty<Gizmo.DAL.Entities.InvoiceLineTimeFixed>();
            public Dictionary<int, Gizmo.DAL.Entities.UsageTimeFixed[]> InvoiceLineUsagesMap { get; private set; } = null!;

            private TimeFixedRepository() { }

            public static TimeFixedRepository Create(DefaultDbContext dbContext, int userId, Gizmo.DAL.Entities.UsageTimeFixed? currentUsage)
            {
                // When a fixed-time usage is current, only its own invoice line is loaded, with no
                // status filter. Otherwise all of the user's lines that are not voided, deleted or
                // depleted are loaded.
                Gizmo.DAL.Entities.InvoiceLineTimeFixed[] invoiceLines = currentUsage == null ? dbContext.InvoiceLineTimeFixed.Where(x => x.UserId == userId && !x.IsVoided && !x.IsDeleted && !x.IsDepleted).ToArray() : dbContext.InvoiceLineTimeFixed.Where(x => x.Id == currentUsage.InvoiceLineId).ToArray();
                IEnumerable<int> invoiceLineIds = invoiceLines.Select(x => x.Id);
                // Usage rows are grouped by invoice line. Lines without usage have no key, and
                // BuildResult falls back to an empty array for them.
                Dictionary<int, Gizmo.DAL.Entities.UsageTimeFixed[]> invoiceLineUsagesMap = dbContext.UsageFixed.Where(x => invoiceLineIds.Contains((int)x.InvoiceLineId)).GroupBy(x => (int)x.InvoiceLineId).ToDictionary(x => x.Key, x => x.ToArray());

                return new()
                {
                    InvoiceLines = invoiceLines.OrderBy(x => x.CreatedTime).ToArray(),
                    InvoiceLineUsagesMap = invoiceLineUsagesMap
                };
            }
        }
    }

    #endregion

    #region "   Rate    "

    /// <summary>
    /// Projects, day by day from the start time, how the user's balance and credit limit would be
    /// spent at the bill profile's rates. The money per rate is turned into minutes, giving entries
    /// that are paid from balance, paid on credit, or unlimited.
    /// </summary>
    sealed class Rate
    {
        private readonly UserUsageRepository _repository;

        public List<Gizmo.Web.Api.Models.UserUsageRateModel> Collection
        {
            get
            {
                return GetResult().ToList();
            }
        }

        public Rate(UserUsageRepository repository)
        {
            _repository = repository;
        }

        private IEnumerable<Gizmo.Web.Api.Models.UserUsageRateModel> GetResult()
        {
            if (_repository.BillingOptions.HasFlag(SharedLib.BillingOption.BillRate) || _repository.User.UserGroup?.BillProfileId == null)
            {
                return Enumerable.Empty<Gizmo.Web.Api.Models.UserUsageRateModel>();
            }

            // The bill profile id cannot be null here, because the null case returned above.
            IEnumerable<Gizmo.Web.Api.Models.UserUsageRateModel> data = BuildResult(_repository.User.UserGroup.BillProfileId.Value);

            return data;
        }

        private List<Gizmo.Web.Api.Models.UserUsageRateModel> BuildResult(int billProfileId)
        {
            RateRepository repository = RateRepository.Create(_repository.DbContext, _repository.User, billProfileId, _repository.ActiveUsageSession);
            decimal balance = repository.Balance;
            decimal? creditLimit = repository.CreditLimit;
            // Funds available: the balance alone without a credit limit; otherwise limit plus
            // balance, floored at zero. Example: limit 20 and balance −5 give 15, while limit 5
            // and balance −10 give 0.
            decimal totalBalance = creditLimit == null ? balance : creditLimit + balance > 0 ? creditLimit.Value + balance : 0;

            if (creditLimit == null && totalBalance == 0)
            {
                // With no credit limit and a balance of exactly zero, MinValue makes the loop
                // below run, because it only stops when totalBalance is exactly 0.
                totalBalance = decimal.MinValue;
            }

            DateTime start = _repository.StartTime;
            // The first day runs from the start time to the next midnight, and every later day is
            // a full calendar day.
            DateTime end = start.Date.AddDays(1);
            double billableSeconds = 0;
            bool isFirstDay = true;
            List<Gizmo.Web.Api.Models.UserUsageRateModel> result = new();

            // totalBalance is recomputed after each day from the balance and credit limit that
            // ComputeResult lowered, and the loop ends once it reaches exactly zero.
            while (totalBalance != 0)
            {
                // Seconds not charged on earlier days carry over and are added to this day's
                // length. Example: a start at 18:00 gives 21600 seconds on the first day.
                billableSeconds += (end - start).TotalSeconds;

                foreach (Gizmo.DAL.Entities.BillRate rate in repository.Rates)
                {
                    // Once all of the day's seconds have been placed, the remaining rates are
                    // skipped for that day.
                    if (billableSeconds == 0)
                    {
                        break;
                    }

                    // On the first day, usages stamped before the start count; later days count
                    // usages inside that day. They only decide whether CreateRatesByDay charges
                    // the start fee.
                    Gizmo.DAL.Entities.UsageRate[] usages = repository.UsagesMap.ContainsKey(rate.Id) ? repository.UsagesMap[rate.Id].Where(x => isFirstDay ? x.BillProfileStamp < start : x.BillProfileStamp >= start && x.BillProfileStamp < end).ToArray() : Array.Empty<Gizmo.DAL.Entities.UsageRate>();
                    Gizmo.DAL.Entities.BillRateStep[] steps = repository.RateStepsMap.ContainsKey(rate.Id) ? repository.RateStepsMap[rate.Id] : Array.Empty<Gizmo.DAL.Entities.BillRateStep>();
                    Gizmo.DAL.Entities.BillRatePeriodDay[] periodDays = repository.PeriodDaysMap.ContainsKey(rate.Id) ? repository.PeriodDaysMap[rate.Id] : Array.Empty<Gizmo.DAL.Entities.BillRatePeriodDay>();

                    // Maps each weekday to this rate's windows sorted by start second. It is
                    // rebuilt for every rate on every day.
                    Dictionary<DayOfWeek, Gizmo.DAL.Entities.BillRatePeriodDayTime[]> periodDayTimesMap = periodDays
                    .GroupJoin(repository.PeriodDayTimes, x => x.Id, y => y.PeriodDayId, (x, y) => new { PeriodDay = x.Day, PeriodDayTimes = y })
                    .ToDictionary(x => x.PeriodDay, x => x.PeriodDayTimes.OrderBy(x => x.StartSecond).ToArray());

                    // Only the windows of the current day's weekday matter; a weekday without
                    // windows gives an empty array.
                    Gizmo.DAL.Entities.BillRatePeriodDayTime[] periodDayTimes = periodDayTimesMap.ContainsKey(start.DayOfWeek) ? periodDayTimesMap[start.DayOfWeek] : Array.Empty<Gizmo.DAL.Entities.BillRatePeriodDayTime>();
                    IEnumerable<Gizmo.Web.Api.Models.UserUsageRateModel> rates = CreateRatesByDay(ref balance, ref creditLimit, ref billableSeconds, start, rate, steps, repository.DefaultRate, usages, periodDayTimes);

                    result.AddRange(rates);
                }

                start = end;
                end = start.AddDays(1);
                isFirstDay = false;
                totalBalance = creditLimit != null ? creditLimit + balance > 0 ? creditLimit.Value + balance : 0 : balance;
            }

            CompressResult(result);

            return result;
        }

        /// <summary>
        /// A free rate that is neither default nor step-based yields one unlimited entry and leaves
        /// balance and seconds untouched. Step-based rates go to BuildSteps. Other rates deduct the
        /// start fee when they have no usages. With windows, time before or between windows is
        /// charged at the default rate and time inside a window at this rate. A default rate
        /// without windows charges all seconds at its own price.
        /// </summary>
        private static IEnumerable<Gizmo.Web.Api.Models.UserUsageRateModel> CreateRatesByDay(ref decimal balance, ref decimal? creditLimit, ref double billableSeconds, DateTime startTime, Gizmo.DAL.Entities.BillRate rate, Gizmo.DAL.Entities.BillRateStep[] steps, Gizmo.DAL.Entities.BillRate defaultRate, Gizmo.DAL.Entities.UsageRate[] usages, Gizmo.DAL.Entities.BillRatePeriodDayTime[] periodDayTimes)
        {
            List<Gizmo.Web.Api.Models.UserUsageRateModel> result = new();

            if (rate.Rate == 0 && !rate.IsDefault && rate.Options != SharedLib.BillRateOptionType.Steps)
            {
                result.Add(new()
                {
                    BillRateId = rate.Id,
                    RemainingMinutes = null,
                    HourlyRate = rate.Rate,
                    InCredit = false
                });

                return result;
            }

            if (rate.Options == SharedLib.BillRateOptionType.Steps)
            {
                BuildSteps(ref balance, ref billableSeconds, result, steps);

                return result;
            }

            if (!usages.Any())
            {
                // The larger of the start fee and the minimum fee is deducted. Example: StartFee 1
                // and MinimumFee 2 deduct 2.
                balance -= rate.StartFee < rate.MinimumFee ? rate.MinimumFee : rate.StartFee;
            }

            if (periodDayTimes.Any())
            {
                for (int ii = 0; ii < periodDayTimes.Length; ii++)
                {
                    if (billableSeconds == 0)
                    {
                        break;
                    }

                    Gizmo.DAL.Entities.BillRatePeriodDayTime periodDayTime = periodDayTimes[ii];
                    Gizmo.DAL.Entities.BillRatePeriodDayTime? nextPeriodDayTime = ii + 1 < periodDayTimes.Length ? periodDayTimes[ii + 1] : null;
                    DateTime periodStart = startTime.Date.Add(TimeSpan.FromSeconds(periodDayTime.StartSecond));
                    DateTime periodEnd = startTime.Date.Add(TimeSpan.FromSeconds(periodDayTime.EndSecond));

                    // && binds tighter than ||. Before a window, the stretch up to its start is
                    // charged at the default rate; inside a window, the stretch up to its end is
                    // charged at this rate. A false result means no billable seconds remain, which
                    // ends the walk.
                    if (startTime < periodStart && !ComputeResultForDayTimesPeriod(ref balance, ref creditLimit, ref billableSeconds, ref startTime, periodStart, defaultRate, result) || startTime >= periodStart && startTime < periodEnd && !ComputeResultForDayTimesPeriod(ref balance, ref creditLimit, ref billableSeconds, ref startTime, periodEnd, rate, result))
                    {
                        break;
                    }

                    // Reached when the start time was already past this window on entry. The
                    // stretch up to the next window's start, or up to midnight after the last
                    // window, is charged at the default rate.
                    if (startTime > periodEnd)
                    {
                        if (nextPeriodDayTime is not null)
                        {
                            DateTime nextStart = startTime.Date.Add(TimeSpan.FromSeconds(nextPeriodDayTime.StartSecond));

                            if (nextStart > startTime && !ComputeResultForDayTimesPeriod(ref balance, ref creditLimit, ref billableSeconds, ref startTime, nextStart, defaultRate, result))
                            {
                                break;
                            }
                        }
                        else if (!ComputeResultForDayTimesPeriod(ref balance, ref creditLimit, ref billableSeconds, ref startTime, startTime.Date.AddDays(1), defaultRate, result))
                        {
                            break;
                        }
                    }
                }
            }
            else if (rate.IsDefault)
            {
                result.AddRange(ComputeResult(ref balance, ref creditLimit, ref billableSeconds, defaultRate));
            }

            return result;
        }

        /// <summary>
        /// Charges the smaller of the span and the remaining billable seconds. ComputeResult hands
        /// back the uncharged part in seconds, and it is added back. Example: 7200 billable and a
        /// 3600-second span charged in full leave 3600, so start moves to end and the result is
        /// true. When nothing remains it returns false and leaves start unchanged.
        /// </summary>
        private static bool ComputeResultForDayTimesPeriod(ref decimal balance, ref decimal? creditLimit, ref double billableSeconds, ref DateTime start, DateTime end, Gizmo.DAL.Entities.BillRate rate, List<Gizmo.Web.Api.Models.UserUsageRateModel> result)
        {
            double seconds = (end - start).TotalSeconds;

            if (seconds > billableSeconds)
            {
                seconds = billableSeconds;
            }

            billableSeconds -= seconds;

            IEnumerable<Gizmo.Web.Api.Models.UserUsageRateModel> currentResult = ComputeResult(ref balance, ref creditLimit, ref seconds, rate);
            result.AddRange(currentResult);

            billableSeconds += seconds;

            if (billableSeconds == 0)
            {
                return false;
            }

            start = end;

            return true;
        }

        /// <summary>
        /// Takes the ChargeAfter grace off the seconds, counts whole ChargeEvery blocks and prices
        /// them at the rate, then pays first from a positive balance and then from credit. Example:
        /// rate 6 per hour, ChargeEvery 10, no grace, 3600 s: the block is 600 s costing 1, there
        /// are 6 blocks, and the amount is 6. A balance of 10 gives one entry of 60 minutes and
        /// leaves 4.
        /// </summary>
        private static IEnumerable<Gizmo.Web.Api.Models.UserUsageRateModel> ComputeResult(ref decimal balance, ref decimal? creditLimit, ref double billableSeconds, Gizmo.DAL.Entities.BillRate rate)
        {
            int chargeEvery = rate.ChargeEvery * 60; // Minute
            int chargeAfter = rate.ChargeAfter * 60; // Minute
            decimal rateInSecond = rate.Rate / 3600;

            // Seconds within the grace period are never charged. Example: ChargeAfter 5 takes 300
            // seconds off, and 200 seconds become 0.
            billableSeconds = billableSeconds > chargeAfter ? billableSeconds - chargeAfter : 0;

            if (billableSeconds <= 0)
            {
                return Enumerable.Empty<Gizmo.Web.Api.Models.UserUsageRateModel>();
            }

            if (chargeEvery <= 0)
            {
                // A ChargeEvery of zero or less throws, but only once there are seconds left to
                // charge.
                throw new DivideByZeroException("The BillRate.ChargeEvery should be more than zero.");
            }

            decimal hourlyBalance = chargeEvery * rateInSecond;
            // Rounding can add a block. Example: 3500 s in 600 s blocks is 5.83, so 6 blocks are
            // charged, and Math.Max below keeps the leftover at 0 instead of −100.
            int times = (int)Math.Round(billableSeconds / chargeEvery, 0);

            // Less than half a block charges nothing and returns, leaving the seconds in
            // billableSeconds for the caller.
            if (times <= 0)
            {
                return Enumerable.Empty<Gizmo.Web.Api.Models.UserUsageRateModel>();
            }

            // The part of the time that was not charged stays in billableSeconds and is carried
            // over by the caller.
            billableSeconds = Math.Max(0.0, billableSeconds - times * chargeEvery);

            // A free rate spends nothing, so its time has no end. It is shown as unlimited and the
            // funds are marked used up, which ends the listing.
            if (rate.Rate == 0)
            {
                balance = 0;
                creditLimit = 0;
                return new[] { CreateRateModel(rate.Id, rate.Rate, null, inCredit: false) };
            }

            decimal amount = times * hourlyBalance;
            List<Gizmo.Web.Api.Models.UserUsageRateModel> result = new(2);

            // The amount reaches or exceeds the balance: a positive balance is spent first as a
            // non-credit entry, and the rest falls on credit.
            if (amount >= balance)
            {
                if (balance > 0)
                {
                    result.Add(CreateRateModel(rate.Id, rate.Rate, balance, inCredit: false));

                    amount -= balance;
                    balance = 0;
                }

                // No credit limit means unlimited credit, shown as one unlimited credit entry.
                if (creditLimit == null)
                {
                    result.Add(CreateRateModel(rate.Id, rate.Rate, null, inCredit: true));

                    balance = 0;
                }
                else if (creditLimit.Value > 0)
                {
                    // A negative balance is first absorbed by the credit limit. When the limit is
                    // smaller than the debt, NotSupportedException is thrown.
                    if (balance < 0)
                    {
                        if (creditLimit.Value >= System.Math.Abs(balance))
                        {
                            creditLimit += balance;
                            balance = 0;

                            // Credit fully used by the debt: only the balance entry, if any, is
                            // returned.
                            if (creditLimit.Value == 0)
                            {
                                creditLimit = 0;
                                return result;
                            }
                        }
                        else
                        {
                            throw new System.NotSupportedException("The credit limit is not enough to cover the negative balance.");
                        }
                    }

                    // Example: amount 6, balance 4, credit 5. The balance entry is 4, which at
                    // rate 6 is 40 minutes, leaving 2 on credit (20 minutes) and credit 3.
                    decimal exceededAmount = amount - balance;

                    if (exceededAmount > creditLimit)
                    {
                        result.Add(CreateRateModel(rate.Id, rate.Rate, creditLimit, inCredit: true));

                        creditLimit = 0;
                    }
                    else
                    {
                        result.Add(CreateRateModel(rate.Id, rate.Rate, exceededAmount, inCredit: true));

                        creditLimit -= exceededAmount;
                    }
                }
            }
            else
            {
                // Fully covered by the balance, so one non-credit entry and the balance drops by
                // the amount.
                result.Add(CreateRateModel(rate.Id, rate.Rate, amount, inCredit: false));

                balance -= amount;
            }

            return result;
        }

        /// <summary>
        /// Turns money into minutes at the hourly rate, rounded: 2.5 at 6 per hour is 25 minutes. A
        /// null amount means unlimited and skips the division, which the zero-rate call relies on.
        /// </summary>
        private static Gizmo.Web.Api.Models.UserUsageRateModel CreateRateModel(int billRateId, decimal hourlyRate, decimal? amount, bool inCredit)
        {
            return new()
            {
                BillRateId = billRateId,
                HourlyRate = hourlyRate,
                RemainingMinutes = amount == null ? null : (int)Math.Round(amount.Value / hourlyRate * 60, 0),
                InCredit = inCredit
            };
        }

        /// <summary>
        /// After the first unlimited entry, every later unlimited entry is removed, since
        /// isPreviousUnlimited is never reset. Neighbours with the same rate and credit flag are
        /// merged by adding the current minutes into the next entry and removing the current one.
        /// Example: 30 and 20 minutes from balance at one rate become 50. Adding a null makes the
        /// sum null.
        /// </summary>
        private static void CompressResult(List<Gizmo.Web.Api.Models.UserUsageRateModel> result)
        {
            bool isPreviousUnlimited = false;

            for (int i = 0; i < result.Count; i++)
            {
                Gizmo.Web.Api.Models.UserUsageRateModel current = result[i];

                if (current.RemainingMinutes == null)
                {
                    if (isPreviousUnlimited)
                    {
                        result.Remove(current);
                        i--;

                        continue;
                    }

                    isPreviousUnlimited = true;
                }

                Gizmo.Web.Api.Models.UserUsageRateModel? next = i + 1 < result.Count ? result[i + 1] : null;

                if (next != null && current.BillRateId == next.BillRateId && current.InCredit == next.InCredit)
                {
                    next.RemainingMinutes = next.RemainingMinutes + current.RemainingMinutes;
                    // Remove plus i-- keeps the loop on the entry that now holds the merged
                    // minutes, so it can merge again with what follows.
                    result.Remove(current);

                    i--;
                }
            }
        }

        private static void BuildSteps(ref decimal balance, ref double billableSeconds, List<Gizmo.Web.Api.Models.UserUsageRateModel> result, Gizmo.DAL.Entities.BillRateStep[] steps)
        {
            int? totalMinute = 0;

            if (steps.Length == 0)
            {
                return;
            }

            steps = steps.OrderBy(x => x.Minute).ToArray();
            Gizmo.DAL.Entities.BillRateStep firstStep = steps.First();

            totalMinute += firstStep.Minute - 1; // minutes step that we want to add computed cost for it

            foreach (Gizmo.DAL.Entities.BillRateStep step in steps)
            {
                if (step.Action != SharedLib.BillRateStepAction.Repeat)
                {
                    balance -= step.Charge;
                }

                // balance could be a negative value
                if (balance < 0)
                {
                    balance = 0;
                    break;
                }

                Gizmo.DAL.Entities.BillRateStep? nextStep = steps.Where(x => x.Minute > step.Minute).FirstOrDefault();

                if (step.Action != SharedLib.BillRateStepAction.Repeat && step.Rate <= 0)
                {
                    // doesn't have cost for this step 
                    if (nextStep != null)
                    {
                        totalMinute = nextStep.Minute - 1;
                        continue;
                    }

                    totalMinute = null;
                    break;
                }

                if (nextStep != null)
                {
                    int minute = nextStep.Minute - step.Minute;
                    decimal hourlyPrice = step.Rate * minute / 60;

                    if (balance - hourlyPrice >= 0)
                    {
                        balance -= hourlyPrice;
                        totalMinute += minute;
                        continue;
                    }

                    int exceededMinute = (int)((60 * balance) / step.Rate);
                    totalMinute += exceededMinute;
                    break;
                }

                if (step.Action == SharedLib.BillRateStepAction.Repeat)
                {
                    int stepMinute = step.Minute;
                    int targetMinute = step.TargetMinute;
                    Gizmo.DAL.Entities.BillRateStep? stepInTarget = steps.Where(x => x.Minute == targetMinute).FirstOrDefault();
                    List<Gizmo.DAL.Entities.BillRateStep> orderdStepsFromTarget = steps.OrderBy(x => x.Minute).Where(x => x.Minute >= targetMinute).ToList();

                    if (stepInTarget == null)
                    {
                        Gizmo.DAL.Entities.BillRateStep? latestStepBeforeTarget = steps.Where(x => x.Minute <= targetMinute).LastOrDefault();

                        Gizmo.DAL.Entities.BillRateStep newStep = new() { Minute = targetMinute }; // equal start minute with target step if it isn't exist
                        if (latestStepBeforeTarget != null)
                        {
                            newStep.Rate = latestStepBeforeTarget.Rate;
                        }

                        orderdStepsFromTarget.Insert(0, newStep);
                    }

                    decimal loopSumCharge = 0;
                    foreach (Gizmo.DAL.Entities.BillRateStep stepInLoop in orderdStepsFromTarget)
                    {
                        if (stepInLoop.Action != SharedLib.BillRateStepAction.Repeat)
                        {
                            loopSumCharge += stepInLoop.Charge;

                            // calculate cost for from current evaluated step to next step that equal minute of next step
                            Gizmo.DAL.Entities.BillRateStep? nextStepInLoop = orderdStepsFromTarget.Where(x => x.Minute > stepInLoop.Minute).FirstOrDefault();

                            if (nextStepInLoop != null)
                            {
                                int minute = nextStepInLoop.Minute - stepInLoop.Minute;
                                decimal hourlyPrice = stepInLoop.Rate * minute / 60;
                                loopSumCharge += hourlyPrice;
                            }
                        }
                    }

                    decimal repeat = balance / loopSumCharge;
                    int fullRepeat = (int)Math.Truncate(repeat);

                    decimal balanceUsedForRepeat = fullRepeat * loopSumCharge;

                    balance -= balanceUsedForRepeat;

                    int minuteForRepeat = fullRepeat * (stepMinute - targetMinute);
                    totalMinute += minuteForRepeat;

                    foreach (Gizmo.DAL.Entities.BillRateStep stepInLoop in orderdStepsFromTarget)
                    {
                        balance -= stepInLoop.Charge;

                        if (balance < 0)
                        {
                            break;
                        }

                        Gizmo.DAL.Entities.BillRateStep? nextStepInLoop = orderdStepsFromTarget.Where(x => x.Minute > stepInLoop.Minute).FirstOrDefault();

                        if (nextStepInLoop != null)
                        {
                            int minute = nextStepInLoop.Minute - stepInLoop.Minute;
                            decimal hourlyPrice = stepInLoop.Rate * minute / 60;

                            if (balance - hourlyPrice >= 0)
                            {
                                balance -= hourlyPrice;
                                totalMinute += minute;
                                continue;
                            }

                            int exceededMinute = (int)((60 * balance) / stepInLoop.Rate);
                            totalMinute += exceededMinute;
                            break;
                        }
                    }
                    continue;
                }

                int __minuteHostExceeded = (int)((60 * balance) / step.Rate);
                totalMinute += __minuteHostExceeded;
                break;
            }

            billableSeconds -= totalMinute != null ? (totalMinute * 60) ?? 0 : 0;
            result.Add(new()
            {
                BillRateId = firstStep.BillRateId,
                InCredit = false,
                RemainingMinutes = totalMinute,
                HourlyRate = firstStep.Rate
            });

            throw new NotSupportedException("Step based is not supported yet");
        }

        /// <summary>
        /// Loads the rate data and funds for one bill profile and user in a fixed set of queries.
        /// Balance holds net funds and CreditLimit the extra spendable amount, where null means no
        /// limit.
        /// </summary>
        sealed class RateRepository
        {
            public Gizmo.DAL.Entities.BillRate[] Rates { get; private set; } = Array.Empty<Gizmo.DAL.Entities.BillRate>();
            public Gizmo.DAL.Entities.BillRate DefaultRate { get; private set; } = null!;
            public Dictionary<int, Gizmo.DAL.Entities.UsageRate[]> UsagesMap { get; private set; } = null!;
            public Dictionary<int, Gizmo.DAL.Entities.BillRateStep[]> RateStepsMap { get; private set; } = null!;
            public Dictionary<int, Gizmo.DAL.Entities.BillRatePeriodDay[]> PeriodDaysMap { get; private set; } = null!;
            public Gizmo.DAL.Entities.BillRatePeriodDayTime[] PeriodDayTimes { get; private set; } = Array.Empty<Gizmo.DAL.Entities.BillRatePeriodDayTime>();
            public decimal Balance { get; private set; }
            public decimal? CreditLimit { get; private set; }

            private RateRepository() { }

            public static RateRepository Create(DefaultDbContext dbContext, Gizmo.DAL.Entities.UserMember user, int billProfileId, Gizmo.DAL.Entities.UsageSession? activeUsageSession)
            {
                // A user without a group row fails with InvalidOperationException.
                Gizmo.DAL.Entities.UserGroup userGroup = dbContext.UserGroups.FirstOrDefault(x => x.Id == user.UserGroupId) ?? throw new InvalidOperationException($"UserGroup for the '{user}' was not found.");
                // The most recent non-voided deposit transaction, by highest id, supplies the
                // balance; with none the balance is 0.
                Gizmo.DAL.Entities.DepositTransaction? topUp = dbContext.DepositTransactions.Where(x => x.UserId == user.Id && !x.IsVoided).OrderByDescending(x => x.Id).FirstOrDefault();
                IQueryable<Gizmo.DAL.Entities.Invoice> invoicesDb = dbContext.Invoices.Where(x => x.UserId == user.Id && !x.IsVoided && x.Status != SharedLib.InvoiceStatus.Paid);
                KeyValuePair<int /*Id*/, decimal /*Outstanding*/>[] invoices = invoicesDb.Select(x => new KeyValuePair<int, decimal>(x.Id, x.Outstanding)).ToArray();
                IEnumerable<int> invoiceIds = invoices.Select(x => x.Key);
                // Ids of unpaid invoices that contain at least one non-voided session line.
                int[] invoiceLineSessions = dbContext.InvoiceLineSession.Where(x => x.UserId == user.Id && !x.IsVoided && invoiceIds.Contains(x.InvoiceId)).Select(x => x.InvoiceId).ToArray();
                Gizmo.DAL.Entities.BillRate[] rates = dbContext.BillRates.Where(x => x.BillProfileId == billProfileId).ToArray();
                IEnumerable<int> billRateIds = rates.Select(x => x.Id);
                Dictionary<int, Gizmo.DAL.Entities.UsageRate[]> usagesMap = dbContext.UsageRate.Where(x => billRateIds.Contains(x.BillRateId)).GroupBy(x => x.BillRateId).ToDictionary(x => x.Key, x => x.ToArray());
                Dictionary<int, Gizmo.DAL.Entities.BillRateStep[]> rateStepsMap = dbContext.BillRateSteps.Where(x => billRateIds.Contains(x.BillRateId)).GroupBy(x => x.BillRateId).ToDictionary(x => x.Key, x => x.ToArray());
                Dictionary<int, Gizmo.DAL.Entities.BillRatePeriodDay[]> periodDaysMap = dbContext.BillRatePeriodDays.Where(x => billRateIds.Contains(x.BillRateId)).GroupBy(x => x.BillRateId).ToDictionary(x => x.Key, x => x.ToArray());
                IEnumerable<int> periodDayIds = periodDaysMap.Values.SelectMany(x => x).Select(x => x.Id);
                Gizmo.DAL.Entities.BillRatePeriodDayTime[] periodDayTimes = dbContext.BillRatePeriodTimes.Where(x => periodDayIds.Contains(x.PeriodDayId)).ToArray();

                // usage is the outstanding total of unpaid invoices with session lines. Distinct
                // keeps an invoice with several session lines from being counted twice, and
                // remaining covers the other unpaid invoices.
                decimal usage = invoices.Join(invoiceLineSessions.Distinct(), x => x.Key, y => y, (x,y) => x.Value).Sum();
                decimal remaining = invoices.Sum(x => x.Value) - usage;
                decimal balance = topUp != null ? topUp.Balance : 0;
                decimal currentUsage = activeUsageSession != null ? activeUsageSession.RatesTotal : 0;
                // Net funds: deposit balance, less session invoices still owed, less the active
                // session's rates. Example: 50 − 10 − 5 = 35.
                decimal monthlyUsage = balance - usage - currentUsage;
                // The credit limit starts at 0. EnableFixedAmount sets it to the group limit less
                // session usage. When the group and the user allow a negative balance (a null user
                // flag counts as allowed), NoLimit makes it null, or ByBillingCycle also subtracts
                // the other unpaid invoices. Example: 100 − 10 − 20 = 70.
                decimal? limit = 0;

                if (userGroup.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.EnableFixedAmount))
                {
                    limit = userGroup.CreditLimit;
                    limit -= usage;
                }

                if (userGroup.IsNegativeBalanceAllowed && user.IsNegativeBalanceAllowed.GetValueOrDefault(true))
                {
                    if (userGroup.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.NoLimit))
                    {
                        limit = null;
                    }
                    else if (userGroup.CreditLimitOptions.HasFlag(SharedLib.CreditLimitOptionType.ByBillingCycle))
                    {
                        limit -= remaining;
                    }
                }

                return new()
                {
                    Rates = rates.OrderBy(x => x.IsDefault).ThenByDescending(x => x.Rate).ToArray(),
                    DefaultRate = rates.First(x => x.IsDefault),
                    RateStepsMap = rateStepsMap,
                    UsagesMap = usagesMap,
                    PeriodDaysMap = periodDaysMap,
                    PeriodDayTimes = periodDayTimes,
                    Balance = monthlyUsage,
                    CreditLimit = limit
                };
            }
        }
    }

    #endregion

    /// <summary>
    /// One usable piece of a time offer. Model is shared by all pieces cut from the same invoice
    /// line, while AvailableTime, ExpirationTime and AvailableMinutes belong to the piece and
    /// change as it is split, filled and merged.
    /// </summary>
    sealed class UserUsageTimeOfferModelWrapper
    {
        public Gizmo.Web.Api.Models.UserUsageTimeOfferModel Model { get; init; } = null!;
        public string Name { get; init; } = null!;

        public int AvailableMinutes
        {
            get;
            set;
        }

        public DateTime AvailableTime
        {
            get;
            set;
        }

        public DateTime ExpirationTime
        {
            get;
            set;
        }

        /// <summary>
        /// False when the host group disallows the product. BuildResult then stops numbering from
        /// this offer on.
        /// </summary>
        public bool IsAvailable { get; init; }

        /// <summary>
        /// An empty map means the offer has no day-time limit, and BuildResultMap fills whole days
        /// for it.
        /// </summary>
        public Dictionary<DayOfWeek, Gizmo.DAL.Entities.ProductTimePeriodDayTime[]> PeriodDayTimesMap
        {
            get;
            set;
        } = null!;
    }
}
