//this file holds the logic and functions of  the  users  time service
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Microsoft.EntityFrameworkCore;
using SharedLib;

namespace Gizmo.Server.Services;

public sealed partial class UserUsageTimeLevelService
{

    /// <summary>
    /// Converts an amount of money into the number of seconds it buys under a bill rate. Step rates
    /// are walked minute by minute. Flat rates are divided by the hourly rate and rounded down to
    /// whole billing periods. Null is returned when the time has no bound set by a positive rate.
    /// </summary>
    private static double? BillRateGetTimeForMoney(BillRate billRate, decimal money, bool isFirst = false)
    {
        if (billRate == null)
        {
            throw new ArgumentNullException(nameof(billRate));
        }
        try
        {
            if (billRate.Options.HasFlag(BillRateOptionType.Steps))
            {
                // Counts whole minutes. It is converted to seconds only at the end.
                int? retval = 0;

                var steps = billRate.BillRateSteps.OrderBy(x => x.Minute);
                if (steps.Count() <= 0)
                {
                    return 0;
                }
                var first = steps.First();
                // Minutes before the first step cost nothing. A first step at minute 1 adds 0
                // here.
                retval += (first.Minute - 1);
                foreach (var step in steps)
                {
                    if (step.Action != BillRateStepAction.Repeat)
                    {
                        // A step's one-off charge is taken once, when the walk reaches it.
                        money -= step.Charge;
                    }

                    // Running out stops the walk, keeping only the minutes already paid for.
                    if (money < 0)
                    {
                        break;
                    }

                    var next = steps.Where(x => x.Minute > step.Minute).FirstOrDefault();

                    // A free non-repeat step jumps straight to the minute before the next step. If
                    // it is the last step, the time is unbounded and null is returned.
                    if (step.Action != BillRateStepAction.Repeat && step.Rate <= 0)
                    {
                        if (next != null)
                        {
                            retval = next.Minute - 1;
                            continue;
                        }
                        else
                        {
                            retval = null;
                            break;
                        }
                    }

                    if (next != null)
                    {
                        var minutesdif = next.Minute - step.Minute;
                        // Rate is per hour. With rate 6 and steps at minutes 1 and 11, the 10
                        // minutes cost 6*10/60 = 1.
                        var hourlyCharge = step.Rate * minutesdif / 60;
                        if (money - hourlyCharge >= 0)
                        {
                            money -= hourlyCharge;
                            retval += minutesdif;
                            continue;
                        }

                        // Money left buys a partial span, truncated to whole minutes. With 0.5
                        // left at rate 6, that is 5 minutes.
                        var possibleMinutes = (int)(60 * money / step.Rate);

                        retval += possibleMinutes;
                        break;
                    }

                    // This branch is reached only when the repeat step is the last step. It cycles
                    // the steps from TargetMinute up to this step's minute.
                    if (step.Action == BillRateStepAction.Repeat)
                    {
                        var min = step.Minute;
                        var loopMinute = step.TargetMinute;
                        var stepInLoop = steps.Where(x => x.Minute == loopMinute).FirstOrDefault();

                        var loopsteps = steps.Where(x => x.Minute >= loopMinute).OrderBy(x => x.Minute).ToList();

                        // When no step sits exactly on the loop target, a step with no charge is
                        // made there. It takes the rate of the nearest earlier step.
                        if (stepInLoop == null)
                        {
                            var beforeStep = steps.Where(x => x.Minute <= loopMinute).LastOrDefault();
                            var loopStartStep = new BillRateStep() { Minute = loopMinute };
                            if (beforeStep != null)
                            {
                                loopStartStep.Rate = beforeStep.Rate;
                            }
                            loopsteps.Insert(0, loopStartStep);
                        }

                        // Sums the price of one full cycle: each step's charge plus its rate over
                        // the gap to the next loop step.
                        decimal totalCharge = 0;
                        foreach (var stepInLoop1 in loopsteps)
                        {
                            if (stepInLoop1.Action != BillRateStepAction.Repeat)
                            {
                                totalCharge += stepInLoop1.Charge;
                                var nextSubStep = loopsteps.Where(x => x.Minute > stepInLoop1.Minute).FirstOrDefault();
                                if (nextSubStep != null)
                                {
                                    var dif = nextSubStep.Minute - stepInLoop1.Minute;
                                    var cost = stepInLoop1.Rate * dif / 60;
                                    totalCharge += cost;
                                    continue;
                                }


                                continue;
                            }


                        }
                        var times = money / totalCharge;

                        var truncatedTimes = (int)Math.Truncate(times);

                        var timesTotalCharge = totalCharge * truncatedTimes;
                        money -= timesTotalCharge;
                        // Each full cycle adds the span between the loop target and the repeat
                        // step. With target 30, repeat at 60, cycle cost 3 and money 10, that is 3
                        // cycles, 90 minutes, and 1 left over.
                        var timesTotalMinutes = (truncatedTimes * (min - loopMinute));

                        retval += timesTotalMinutes;

                        // The leftover money is spent walking through one more, partial cycle.
                        foreach (var stepInLoop1 in loopsteps)
                        {
                            money -= stepInLoop1.Charge;
                            if (money < 0)
                            {
                                break;
                            }

                            var nextSubStep = loopsteps.Where(x => x.Minute > stepInLoop1.Minute).FirstOrDefault();
                            if (nextSubStep != null)
                            {
                                var dif = nextSubStep.Minute - stepInLoop1.Minute;
                                var cost = stepInLoop1.Rate * dif / 60;

                                if (money - cost >= 0)
                                {
                                    money -= cost;
                                    retval += dif;
                                }
                                else
                                {
                                    var possibleMinutes1 = (int)(60 * money / stepInLoop1.Rate);
                                    retval += possibleMinutes1;
                                    break;
                                }
                            }


                        }
                        continue;
                    }

                    // A last step with a positive rate turns all remaining money into minutes at
                    // that rate.
                    var possibleMinutes2 = (int)(60 * money / step.Rate);
                    retval += possibleMinutes2;
                    break;
                }

                // Minutes to seconds.
                return retval * 60;
            }
            decimal startFee = billRate.StartFee;
            decimal minimumFee = billRate.MinimumFee;
            // Start and minimum fees apply only to the first purchase. The minimum fee is checked
            // but never deducted.
            if (isFirst)
            {
                if (money < startFee)
                {
                    return 0;
                }
                if (money < minimumFee)
                {
                    return 0;
                }
                money -= startFee;
            }

            // ChargeEvery and ChargeAfter are in minutes and are converted to seconds.
            var chargeEvery = billRate.ChargeEvery * 60;
            var chargeAfter = billRate.ChargeAfter * 60;
            var rate = billRate.Rate;

            if (rate <= 0)
            {
                return null;
            }

            var value = (int)((money * 3600) / rate);
            var goodRate = (value / chargeEvery);
            // Integer division drops the partial billing period. Money 2 at rate 4 gives 1800 s;
            // with a 15-minute period (900 s), that is 2 periods, 1800 s.
            value = goodRate * chargeEvery;

            if (isFirst)
            {
                // The first purchase also gets ChargeAfter seconds added.
                value += (int)chargeAfter;
            }

            return value;

        }
        catch (OverflowException)
        {
            // Overflowing arithmetic is reported as the largest double.
            return double.MaxValue;
        }

    }
}
