using SharedLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        #region Shares

        /// <summary>
        /// User id to share id of the user shares handed to client hosts.
        /// </summary>
        private Dictionary<int, int> userShares;

        /// <summary>
        /// App id to the share ids handed out for it.
        /// </summary>
        private Dictionary<int, HashSet<int>> appShares;

        /// <summary>
        /// Mapping id to share id.
        /// </summary>
        private Dictionary<int, int> mappingShares;

        private BelvaZo.Security.cyAccessList fileAccessList;
        private BelvaZo.Security.cyAccessList installersAccessList;

        #endregion

        #region Billing round

        /// <summary>
        /// When users are disabled by the billing round; None leaves it off.
        /// </summary>
        private AutoBillDisableOption _autoBillOptions;

        /// <summary>
        /// Billing round period in seconds; zero or less uses BILL_CYCLE_SECONDS.
        /// </summary>
        private int _customBillTimeSeconds;

        /// <summary>
        /// Runs one billing round once the period given by <paramref name="getTimerSpan"/> has elapsed on the watch.
        /// </summary>
        private async Task BillingAsync(Func<Stopwatch> getWatch, Func<TimeSpan> getTimerSpan, Func<object, Task> execute, object state)
        {
            var watch = getWatch();
            if (watch.Elapsed < getTimerSpan())
                return;
            watch.Restart();
            await execute(state);
        }

        /// <summary>
        /// Locks the active sessions of users that have no time left on their host.
        /// </summary>
        private Task BillingReprocessUserBalancesAsync(AutoBillDisableOption option)
        {
            if (option != AutoBillDisableOption.Balance)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                using var cx = GetDbNonProxyContext();
                var sessions = cx.Sessions
                    .Where(x => x.State.HasFlag(SessionState.Active))
                    .Select(x => new { x.Id, x.UserId, x.Host.HostGroupId })
                    .ToList();
                foreach (var session in sessions)
                {
                    if (!UserHasTime(session.UserId, session.HostGroupId))
                        UserSessionSetState(session.Id, SessionState.Locked, cx);
                }
            });
        }

        #endregion
    }

    /// <summary>
    /// Session state sets used in queries.
    /// </summary>
    internal static class SessionStateHelper
    {
        /// <summary>
        /// States in which a session keeps its user logged on the host.
        /// </summary>
        public static readonly SessionState[] ConditionLoggedOnHost = { SessionState.Active, SessionState.Locked, SessionState.Grace };
    }
}
