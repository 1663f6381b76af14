/*
 * Prices a session's time against billing rates by turning each rate's day and time ranges into a
 * weekly map from second-of-week to rate id, then summing money across the rate segments a span of
 * seconds crosses. BillRateWeeklyMap builds the map. BillRateGetWeeklyGet finds the rate at a
 * position and the seconds until it changes. BillRateGetMoneyForTime prices time on one rate in
 * either stepped or flat mode, and BillRateGetMoneyForTime2 chains these over rotations and whole
 * weeks. Two more helpers judge rates on their own: whether any of them charges for time, and the
 * most money each can ever charge.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using SharedLib;

namespace ServerService
{
    public partial class Service :
        IApplicationExecutablesRepository,
        IProductsRepository,
        Microsoft.Extensions.Hosting.IHostedService,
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
        /// <summary>
        /// Rotate rate calculation.
        /// </summary>
        /// <param name="weeklyDaySecond">X-Axis of weekly map.</param>
        private decimal? BillRateGetMoneyForTime2(
            Dictionary<int, BillRate> billRates,
            Dictionary<int, int> billRateWeeklyMap,
            int seconds,
            int weeklyDaySecond,
            int? activeRateId,
            int secondsOnActiveRate,
            out int lastUsedRateId,
            out int lastUsedRateTime,
            bool isFirstUse = false)
        {
            // Outputs are set before the early return, so a zero or negative request reports rate
            // id 0 and time 0 and charges nothing.
            lastUsedRateId = 0;
            lastUsedRateTime = 0;
            if (seconds <= 0)
                return decimal.Zero;

            try
            {
                decimal result = decimal.Zero; // Last result
                // Gets the rate at the current week position and the seconds until the map
                // switches to a different rate; the duration is null when the map has a single
                // entry.
                int newRateId = BillRateGetWeeklyGet(billRateWeeklyMap, weeklyDaySecond, out var newRateDuration); // Get rate id that will be used after time
                BillRate newRate = billRates[newRateId];
                decimal activeRateMoney = decimal.Zero;
                // When the session is already on this rate, the amount already charged for
                // secondsOnActiveRate is computed so it can be subtracted from a charge covering
                // the whole elapsed time; this keeps step and block rounding continuous instead of
                // restarting at zero.
                if (newRateId == activeRateId)
                {
                    activeRateMoney = BillRateGetMoneyForTime(newRate, secondsOnActiveRate, isFirstUse); // Get charge on active rate for period passed before rotation
                }
                else
                {
                    // Time spent on a different rate does not count toward this one, so pricing
                    // starts fresh.
                    secondsOnActiveRate = 0;
                }

                lastUsedRateId = newRateId;
                lastUsedRateTime = seconds;

                // A null duration makes this comparison false, so a one-entry map always takes the
                // single-rate path at the end. Example: map {0: rate 1, 36000: rate 2},
                // weeklyDaySecond 30000, 10000 seconds, active rate 1 with 600 seconds: duration
                // is 6000, so the result starts as charge(rate 1, 6600) minus charge(rate 1, 600),
                // and the remaining 4000 seconds go to rate 2 in the walk below.
                if (seconds > newRateDuration)
                {
                    decimal costOnNewRateForSecondsLeftOnActiveRate = BillRateGetMoneyForTime(newRate, newRateDuration.Value + secondsOnActiveRate, isFirstUse); // Get charge if entire period was used on new rate rather than active rate
                    result += costOnNewRateForSecondsLeftOnActiveRate - activeRateMoney; // Charge on active rate for period used on new active rate
                    seconds -= newRateDuration.Value;
                    isFirstUse = false;

                    // week cycle cost.
                    if (seconds >= 604800)
                    {
                        // A whole week of 604800 seconds crosses every segment once, so its cost
                        // is summed per segment and multiplied by the number of full weeks,
                        // leaving only the remainder for the walks below.
                        decimal weekCost = 0;
                        for (int i = 0; i < billRateWeeklyMap.Count; i++)
                        {
                            // When the first and last entries share a rate, the last entry's
                            // duration wraps past the week's end and already covers the first
                            // segment, so index 0 is skipped to avoid charging it twice.
                            if (i == 0 && billRateWeeklyMap.First().Value == billRateWeeklyMap.Last().Value)
                                continue;

                            // These index-based lookups rely on the dictionary enumerating in the
                            // ascending key order in which BillRateWeeklyMap inserts.
                            BillRateGetWeeklyGet(billRateWeeklyMap, billRateWeeklyMap.Select(x => x.Key).ToList()[i], out var nrDuration);
                            BillRate r = billRates[billRateWeeklyMap.Select(x => x.Value).ToList()[i]];
                            decimal c = BillRateGetMoneyForTime(r, nrDuration.Value, isFirstUse);
                            weekCost += c;
                        }

                        // Integer division keeps only full weeks; for example, 1300000 seconds
                        // gives 2 weeks (1209600 seconds) with 90400 left.
                        int newRateWeeklyDuration = (int)(seconds / 604800);
                        decimal onActiveRateForSecondsLeftOnNewRate = newRateWeeklyDuration * weekCost; // Charge on old (active) rate for time period left that will be charged on new rate
                        int newRateWeeklyDurationTotalSeconds = newRateWeeklyDuration * 604800;

                        result += onActiveRateForSecondsLeftOnNewRate;
                        seconds -= newRateWeeklyDurationTotalSeconds;
                    }

                    // Walks the segments after the current position to the end of the week,
                    // charging each for its full duration or for whatever remains, and records the
                    // last rate touched and its seconds for the caller. Each segment is priced
                    // from zero on its own rate.
                    foreach (var v in billRateWeeklyMap.Where(x => x.Key > weeklyDaySecond))
                    {
                        if (seconds <= 0)
                            break;

                        BillRate r = billRates[v.Value];
                        BillRateGetWeeklyGet(billRateWeeklyMap, v.Key, out var nextRateDuration);
                        int sDur = seconds > nextRateDuration ? nextRateDuration.Value : seconds;
                        decimal c = BillRateGetMoneyForTime(r, sDur, isFirstUse); // Charge on old (active) rate for time period left that will be charged on new rate
                        lastUsedRateId = v.Value;
                        lastUsedRateTime = sDur;

                        seconds -= sDur;
                        result += c;
                    }

                    // checking first and last rotation points in weekly map
                    var weeklyMapFirst = billRateWeeklyMap.First();
                    var weeklyMapLast = billRateWeeklyMap.Last();
                    var weeklyMapWithoutFirst = billRateWeeklyMap.ToList();

                    // Mirrors the index-0 skip in the week-cost loop: a first entry sharing the
                    // last entry's rate was already covered by the wrapped duration.
                    if (weeklyMapFirst.Value == weeklyMapLast.Value)
                        weeklyMapWithoutFirst = weeklyMapWithoutFirst.Skip(1).ToList();

                    // Continues from the start of the next week with the time still left after the
                    // tail of the current week.
                    foreach (var v in weeklyMapWithoutFirst)
                    {
                        if (seconds <= 0)
                            break;

                        BillRate r = billRates[v.Value];
                        BillRateGetWeeklyGet(billRateWeeklyMap, v.Key, out var currRateDuration);
                        int sDur = seconds > currRateDuration ? currRateDuration.Value : seconds;
                        decimal c = BillRateGetMoneyForTime(r, sDur, isFirstUse); // Charge on old (active) rate for time period left that will be charged on new rate
                        lastUsedRateId = v.Value;
                        lastUsedRateTime = sDur;

                        seconds -= sDur;
                        result += c;
                    }

                    return result;
                }

                // The whole request fits in the current segment, so the total time is priced on
                // the rate and what was already charged is subtracted, returning only the
                // increment.
                decimal nonFirstUseCharge = BillRateGetMoneyForTime(newRate, seconds + secondsOnActiveRate, isFirstUse);
                result = nonFirstUseCharge - activeRateMoney;
                return result;
            }
            catch (OverflowException)
            {
                // An overflowing sum is reported as the largest decimal instead of propagating the
                // exception.
                return decimal.MaxValue;
            }
        }

        /// <summary>
        /// Get money for bill rate time.
        /// </summary>
        private decimal BillRateGetMoneyForTime(BillRate billRate, int seconds, bool isFirst = false)
        {
            if (billRate is null)
            {
                throw new ArgumentException(nameof(billRate));
            }

            // Non-positive time returns zero even on first use, so no start or minimum fee is
            // applied.
            if (seconds <= 0)
                return decimal.Zero;

            if (billRate.Options.HasFlag(BillRateOptionType.Steps))
            {
                // Stepped mode works in whole minutes with seconds truncated. Minutes count from
                // the first step's minute inclusive, so 119 seconds with a first step at minute 0
                // gives inputTime 1 - 0 + 1 = 2.
                int inputTime = seconds / 60;
                var orderedSteps = billRate.BillRateSteps.OrderBy(x => x.Minute);
                var firstStep = orderedSteps.First();
                inputTime = inputTime - firstStep.Minute + 1;

                // Time shorter than the first step's minute costs nothing.
                if (inputTime <= 0)
                    return decimal.Zero;

                decimal result = 0M;
                foreach (var step in orderedSteps)
                {
                    if (inputTime <= 0)
                        break;

                    // Each step adds its fixed Charge when reached, while Loop steps add none of
                    // their own. Step rates are per hour, so minutes are divided by 60.
                    if (step.Action != BillRateStepAction.Loop)
                    {
                        result += step.Charge;
                    }

                    // A step is billed up to the next step's minute, or only for the remaining
                    // minutes if fewer are left.
                    var nextStep = orderedSteps.Where(x => x.Minute > step.Minute).FirstOrDefault();
                    if (nextStep is not null)
                    {
                        int duration = nextStep.Minute - step.Minute;
                        decimal calculated = 0M;
                        if (inputTime >= duration)
                        {
                            calculated = step.Rate * (decimal)duration / 60M;

                            inputTime -= duration;
                        }
                        else
                        {
                            calculated = step.Rate * (decimal)inputTime / 60M;

                            inputTime -= inputTime;
                        }

                        result += calculated;
                    }
                    else
                    {
                        // A Loop as the last step repeats the span from TargetMinute up to the
                        // loop step's minute for as long as time remains. Example: steps at minute
                        // 0 (charge 1, rate 60) and minute 30 (rate 120), plus a Loop at 60
                        // targeting 30, for 130 minutes: inputTime is 131, the steps before the
                        // loop add 1 + 30 + 60 and leave 71, two 30-minute cycles at 60 each add
                        // 120 and leave 11, and the partial pass adds 120 × 11 / 60 = 22, for a
                        // total of 233.
                        if (step.Action == BillRateStepAction.Loop)
                        {
                            int start = step.Minute;
                            int loopToMinute = step.TargetMinute;

                            var loopStep = orderedSteps.Where(x => x.Minute == loopToMinute).FirstOrDefault();

                            var orderedStepsForLoop = orderedSteps.OrderBy(x => x.Minute).Where(x => x.Minute >= loopToMinute).ToList();
                            // When no step sits exactly at the target, a step is placed there with
                            // no charge and the rate of the nearest earlier step, or with its
                            // default rate if there is none, so the cycle is priced from the
                            // target minute.
                            if (loopStep == null)
                            {
                                var alternativeTargetMinuteStep = orderedSteps.Where(x => x.Minute <= loopToMinute).LastOrDefault();
                                var newBillRateStep = new BillRateStep { Minute = loopToMinute };
                                if (alternativeTargetMinuteStep is not null)
                                {
                                    newBillRateStep.Rate = alternativeTargetMinuteStep.Rate;
                                }
                                orderedStepsForLoop.Insert(0, newBillRateStep);
                            }

                            // Cycle length in minutes, from the target minute up to the loop
                            // step's minute.
                            int currentMinute = start - loopToMinute;
                            decimal stepsChargeWithDiff = 0M;
                            // Full cycles are priced together. One cycle costs every non-loop
                            // step's charge plus its rate over the minutes to the next step in the
                            // loop list, which for the last such step is the loop step itself.
                            if (inputTime >= currentMinute)
                            {
                                for (int i = 0; i < orderedStepsForLoop.Count; i++)
                                {
                                    var stepInLoop = orderedStepsForLoop[i];
                                    if (stepInLoop.Action != BillRateStepAction.Loop)
                                    {
                                        stepsChargeWithDiff += stepInLoop.Charge;

                                        var nextStepInLoop = orderedStepsForLoop.Where(x => x.Minute > stepInLoop.Minute).FirstOrDefault();
                                        if (nextStepInLoop is not null)
                                        {
                                            var diff = nextStepInLoop.Minute - stepInLoop.Minute;
                                            decimal chargeForMinute = (decimal)diff * stepInLoop.Rate / 60M;
                                            stepsChargeWithDiff += chargeForMinute;
                                        }
                                    }
                                }

                                // Only whole cycles are charged here; the leftover minutes fall
                                // through to the partial pass below.
                                int needCycles = inputTime / currentMinute;

                                int cycleTime = needCycles * currentMinute;
                                decimal calculatedCycleChargeForLoop = (decimal)needCycles * stepsChargeWithDiff;

                                inputTime -= cycleTime;
                                result += calculatedCycleChargeForLoop;
                            }


                            // Prices the leftover minutes by walking the cycle once more from its
                            // start until time runs out.
                            for (int i = 0; i < orderedStepsForLoop.Count; i++)
                            {
                                if (inputTime <= 0)
                                    break;

                                var stepInLoop = orderedStepsForLoop[i];
                                if (stepInLoop.Action != BillRateStepAction.Loop)
                                {
                                    result += stepInLoop.Charge;
                                }

                                // The next step is searched in the full step list, so a step
                                // placed at the target is followed by the first real step after
                                // the target minute.
                                var nextStepInLoop = orderedSteps.Where(x => x.Minute > stepInLoop.Minute).FirstOrDefault();
                                if (nextStepInLoop is not null)
                                {
                                    var diff = nextStepInLoop.Minute - stepInLoop.Minute;
                                    decimal calculatedInLoop = 0M;
                                    if (inputTime >= diff)
                                    {
                                        calculatedInLoop = stepInLoop.Rate * (decimal)diff / 60M;

                                        inputTime -= diff;
                                    }
                                    else
                                    {
                                        calculatedInLoop = stepInLoop.Rate * (decimal)inputTime / 60M;

                                        inputTime -= inputTime;
                                    }

                                    result += calculatedInLoop;
                                }
                            }

                            // The loop step is the last step, so continuing ends the step walk.
                            continue;
                        }

                        // A last non-loop step bills all remaining minutes at its rate with no
                        // upper bound.
                        decimal calculatedFinal = step.Rate * (decimal)inputTime / 60M;
                        result += calculatedFinal;
                        inputTime -= inputTime;
                    }
                }

                return result;
            }

            // Flat mode converts ChargeEvery and ChargeAfter from minutes to seconds and bills the
            // time past ChargeAfter, counted only up to the last ChargeEvery boundary reached; the
            // rate is per hour.
            double onEvery = billRate.ChargeEvery * 60;
            double afterFirst = billRate.ChargeAfter * 60;
            decimal rate = billRate.Rate;

            double realSeconds = 0;

            // Example: ChargeEvery 5 and ChargeAfter 12 give 300 and 720 seconds and a ratio of
            // 2.4. The first charge comes at 900 seconds; at 1000 seconds the block count is 0, so
            // only the 180 seconds from 720 to 900 are billed, and at 1200 seconds 480 are billed.
            double chargeAfterFirst = afterFirst / onEvery;
            double truePart = Math.Truncate(chargeAfterFirst);

            // Below the first block boundary after ChargeAfter nothing is billed, so realSeconds
            // stays 0 and only first-use fees can apply.
            if (seconds >= ((truePart + 1) * onEvery))
            {
                double required0TimeToAdd = 0;

                //// Проверяем есть ли дробная часть
                if (truePart != chargeAfterFirst)
                {
                    // Если есть дробная часть, получаем "полное" значение
                    truePart++;
                    required0TimeToAdd = (truePart * onEvery) - afterFirst;
                }

                // Counts whole blocks past that boundary; the cast truncates, so a partly used
                // block is not billed.
                int allseconds = (int)((seconds - truePart * onEvery) / onEvery);

                // Время за вычетом уже оплаченного
                realSeconds = allseconds * onEvery + required0TimeToAdd;
            }

            // The rate is per hour, so 180 seconds at a rate of 10 cost 0.5.
            decimal charge = ((decimal)realSeconds * rate / 3600);

            // The start fee is added only on first use, and the minimum fee then acts as a floor
            // for that first charge.
            if (isFirst)
            {
                charge = charge + billRate.StartFee;

                if (charge < billRate.MinimumFee)
                    charge = billRate.MinimumFee;
            }

            return charge;
        }

        /// <summary>
        /// Check for ability to gess time by given money without changin bill rates.
        /// </summary>
        private bool BillRateCheckCanGetTimeByMoney(IEnumerable<BillRate> billRates)
        {
            if (billRates == null)
                throw new ArgumentNullException(nameof(billRates));

            // Returns true as soon as one rate is found that charges for time, so money can be
            // turned into time; it returns false only when none does.
            int totalRates = billRates.Count();
            foreach (var br in billRates)
            {
                // A flat rate qualifies as soon as its hourly rate is positive.
                if (!br.Options.HasFlag(BillRateOptionType.Steps))
                {
                    if (br.Rate > 0)
                        return true;

                    continue;
                }

                // Loop steps are left out because they carry no charge or rate of their own in
                // pricing.
                var steps = br.BillRateSteps.OrderBy(x => x.Minute).Where(x => x.Action != BillRateStepAction.Loop);
                // With several rates in play, any charging step is enough; with a single rate,
                // only a cost that keeps growing past the steps counts, which is checked below.
                if (totalRates > 1)
                {
                    var hasRates = steps.Any(step => step.Rate > 0 || step.Charge > 0);

                    if (hasRates)
                        return true;
                }

                // A positive rate on the last step bills every minute beyond it.
                var lastStep = steps.Last();
                if (lastStep.Rate > 0)
                    return true;

                // With a loop, any charge or rate from the target minute on repeats in each cycle.
                var loopStep = br.BillRateSteps.SingleOrDefault(x => x.Action == BillRateStepAction.Loop);
                if (loopStep is not null)
                {
                    int start = loopStep.Minute;
                    int targetStart = loopStep.TargetMinute;

                    var afterLoop = steps.Where(x => x.Minute >= targetStart);
                    var hasRateAfterLoop = afterLoop.Any(x => x.Rate > 0 || x.Charge > 0);

                    if (hasRateAfterLoop)
                        return true;

                    // When no step sits at the target, the cycle is priced with an earlier step's
                    // rate, so that rate is checked too.
                    var loopTargetStep = steps.SingleOrDefault(x => x.Minute == targetStart);
                    if (loopTargetStep is null)
                    {
                        var preloopTargetStep = steps.SingleOrDefault(x => x.Minute < targetStart);
                        if (preloopTargetStep != null && preloopTargetStep.Rate > 0)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Get id of current rate for given weekday's secod.
        /// </summary>
        private int BillRateGetWeeklyGet(Dictionary<int, int> weeklyMap, int weekDaySecond, out int? secondsDuration)
        {
            if (weeklyMap == null)
                throw new ArgumentNullException(nameof(weeklyMap));

            secondsDuration = null;

            // The rate in force is the one at the last key not after weekDaySecond; maps built by
            // BillRateWeeklyMap always contain key 0, so a match exists for any second in the
            // week.
            var map = weeklyMap.OrderBy(x => x.Key).Where(x => x.Key <= weekDaySecond).Last();
            // With one entry the rate never changes, so the duration stays null.
            if (weeklyMap.Count > 1)
            {
                // The first key after the position ends the current segment; this search relies on
                // the dictionary enumerating keys in ascending order.
                var nextPivotPoint = weeklyMap.Select(m => new { m.Key, m.Value }).Where(x => x.Key > weekDaySecond).FirstOrDefault();
                if (nextPivotPoint is not null)
                {
                    // In weekly bill rate rotation does not occur. Have start and end time. Get next point time.
                    // I.e: Monday 12:00:00 - rate x, Monday 13:00:00 - rate y.
                    // If current time -> 12:30:00 -> duration = 13:00:00 - 12:30:00, 00:30:00.

                    secondsDuration = nextPivotPoint.Key - weekDaySecond;
                }
                else
                {
                    // Find first point with a different rate.
                    var firstPivotPoint = weeklyMap.Select(m => new { m.Key, m.Value }).First(x => x.Value != map.Value);

                    // Example: keys {0: A, 100000: B, 500000: A} at second 600000 give rate A for
                    // 604800 + 100000 - 600000 = 104800 seconds.
                    secondsDuration = 604800 + firstPivotPoint.Key - weekDaySecond;
                }
            }

            return map.Value;
        }

        /// <summary>
        /// Get weekly map of bill rates as SORTED -> (start second, rate id).
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private Dictionary<int, int> BillRateWeeklyMap(IEnumerable<BillRate> billRates)
        {
            if (billRates == null)
                throw new ArgumentNullException(nameof(billRates));

            var map = new Dictionary<int, int>();

            // Each non-default rate's time ranges become absolute seconds of the week by adding
            // the day's integer value times 86400, and are then sorted by start.
            var list = billRates
                .Where(rate => !rate.IsDefault)
                .SelectMany(rate => rate.Days.SelectMany(day => day.Times))
                .Select(dayTime => new
                {
                    StartSecond = dayTime.StartSecond + (int)dayTime.Day.Day * 86400,
                    EndSecond = dayTime.EndSecond + (int)dayTime.Day.Day * 86400,
                    dayTime.Day.BillRateId
                })
                .OrderBy(a => a.StartSecond).ToList();

            // Exactly one default rate is required, since Single throws otherwise; the default
            // fills every second not covered by a range.
            var defaultRateId = billRates.Where(x => x.IsDefault).Select(x => x.Id).Single();

            int curr = 0;
            int? id = null;
            foreach (var days in list)
            {
                int start = days.StartSecond;
                int end = days.EndSecond;

                // A gap between the previous range's end and this start goes to the default rate.
                // Example: a range from 3600 to 7200 on day 1 becomes 90000 to 93600, producing
                // {0: default, 90000: rate, 93600: default}.
                bool hasGap = start > curr;
                if (hasGap)
                    map.Add(curr, defaultRateId);

                // A new key is added unless this range directly continues the previous one with
                // the same rate, in which case they merge into one segment; after a gap a key is
                // always added.
                if (!(!hasGap && id == days.BillRateId))
                {
                    id = days.BillRateId;
                    map.Add(start, days.BillRateId);
                }

                curr = end;
            }

            // The rest of the week after the last range falls back to the default rate.
            if (curr < 604800)
            {
                map.Add(curr, defaultRateId);
            }

            return map;
        }

        /// <summary>
        /// Get enumeration of maximum bill rate money by rateId.
        /// </summary>
        /// <returns>decimal.MaxValue if bill rate has no limits; in other cases, money amount.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public Dictionary<int, decimal> BillRateMaxMap(IEnumerable<BillRate> rates)
        {
            if (rates == null)
                throw new ArgumentNullException(nameof(rates));

            // Maps each rate id to the most money that rate can ever charge, or to
            // decimal.MaxValue when charges keep growing with time; duplicate ids make
            // ToDictionary throw.
            return rates.ToDictionary(x => x.Id, rate =>
            {
                if (rate.Options.HasFlag(BillRateOptionType.Steps))
                {
                    var steps = rate.BillRateSteps;

                    // A stepped rate without steps charges nothing.
                    if (steps.Count == 0)
                        return 0M;

                    var loopStep = steps.Where(x => x.Action == BillRateStepAction.Loop).SingleOrDefault();
                    var lastStep = steps.Last();

                    // Without a loop, a zero rate on the last step means nothing accrues past it,
                    // so the charge up to that step's minute, without first-use fees, is the
                    // maximum.
                    if (loopStep == null)
                    {
                        if (lastStep.Rate == 0)
                            return BillRateGetMoneyForTime(rate, lastStep.Minute * 60, false);
                    }
                    else
                    {
                        // With a loop, the charges and rates from the target minute on are summed;
                        // a zero sum means cycles are free, so the charge up to the last step is
                        // the cap.
                        var loopSteps = steps.Where(x => x.Action != BillRateStepAction.Loop && x.Minute >= loopStep.TargetMinute).Sum(x => x.Charge + x.Rate);
                        if (loopSteps == 0)
                            return BillRateGetMoneyForTime(rate, lastStep.Minute * 60, false);
                    }

                    return decimal.MaxValue;
                }

                // A flat rate with a positive hourly rate has no ceiling.
                if (rate.Rate > 0)
                    return decimal.MaxValue;

                // With a zero rate only first-use fees remain, and BillRateGetMoneyForTime raises
                // the start fee to the minimum fee, so the larger of the two is the most ever
                // charged.
                return rate.StartFee > rate.MinimumFee ? rate.StartFee : rate.MinimumFee;
            }
            );
        }
    }
}
