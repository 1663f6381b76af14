/*
 * Builds a fresh SessionCounters from an existing one, rebuilding its rate scheme from the active
 * tariff periods.
 */
using System;
using System.Linq;

namespace ServerService
{
    public class ServerModelConvert
    {
        public static SessionCounters SessionCountersConvert(ServerService.SessionCounters sessionCounters, double getExtra = 0, bool forcePredicted = false)
        {
            var now = DateTime.Now;

            // Time and overtime start from the remote initial values. Predicted values for the
            // current period replace them when forcePredicted is set or they are absent, and
            // overtime is zero unless activated. One timestamp is shared by every prediction.
            return new SessionCounters(sessionCounters.Minimum, new BillRateScheme(sessionCounters.PriceCoefficient, sessionCounters.ActiveTariffPeriod.Select(x => new BillRateScheme.Item(x.Id, x.StartTime, x.FinishTime, x.WeekDay, x.HourlyRate, x.ValidFrom, x.Currency))), (forcePredicted ? null : sessionCounters.TimeInitialValue?.RemoteValue?.TimeSpan) ?? sessionCounters.GetPredictedTimeCurrentPeriod(now), (forcePredicted ? null : sessionCounters.OvertimeInitialValue?.RemoteValue?.TimeSpan) ?? (sessionCounters.Overtime_IsActivated == ActivationState.Active ? sessionCounters.GetPredictedOvertimeCurrentPeriod(now) : TimeSpan.Zero), sessionCounters.TimeCounter, now, sessionCounters.DayLimitExpiresLocal, getExtra, forcePredicted);
        }
    }
}
