/*
 * Builds client-facing models from repository records and from the live host state.
 * CreateUIComputer flattens a host and its optional product, rate, user and session records into a
 * UIComputer. CreateActualSessionModel assembles a SessionCached snapshot of an active session
 * from the networked computer, user, balance, product and rate. It reads the billing counters only
 * when the computer exposes them. A single AutoMapperConverter is created in a static field
 * initializer and backs the shared UsersComputerRep mapper.
 */
using Gizmo.Web.Api.Model;
using ServerService.Context.Repositories;
using System;

namespace Gizmo.Server
{
    public class ConvertersCollection
    {
        /// <summary>
        /// Static initializers run in textual order, so this converter already exists when
        /// UsersComputerRep is built from it below.
        /// </summary>
        private static readonly AutoMapperConverter _autoMapperConverter = new AutoMapperConverter().Initialize();
        public static UsersComputerRepMapper UsersComputerRep = new UsersComputerRepMapper(_autoMapperConverter);

        /// <summary>
        /// hostRep is read directly and must not be null. The other four records may be null, and
        /// their fields then fall back to 0, empty text, None, Guid.Empty or false. When userRep is
        /// set, its UserGroup must be too.
        /// </summary>
        public static UIComputer CreateUIComputer(HostRep hostRep, ProductRep productRep, RateRep rateRep, UserRep userRep, SessionRep sessionRep)
        {
            // hostRep.Status must hold a GizmoHostStatus name or number, matched without regard to
            // case, or Enum.Parse throws. IsLogedIn depends only on userRep being present.
            // AutoLogoffTime and MachineTime both take the local time of the call.
            return new UIComputer
            {
                HostId = hostRep.Id,
                LoginRequired = false,
                ComputerState = hostRep.State,
                ComputerStatus = Enum.Parse<GizmoHostStatus>(hostRep.Status!, true),
                IpAddress = hostRep.IpAddress,
                ClientVersion = hostRep.ClientVersion,
                CpuUsage = hostRep.CpuLoad,
                MemoryUsage = hostRep.MemoryAvailable,
                OnlineStatus = hostRep.IsOnline,
                Activity = string.Empty,
                Units = hostRep.Units,
                AllowSwitchOffOnly = hostRep.AllowSwitchOffOnly,
                PowerOptions = hostRep.PowerOptions,
                IsBlockedByAdmin = hostRep.Disallow,
                IsDayLimitReached = sessionRep?.IsDayLimitReached ?? false,
                UserId = userRep?.Id ?? 0,
                UserBalance = (userRep?.Balance)?.ToString() ?? "",
                UserTime = userRep?.Time ?? null,
                UserName = userRep?.UserName ?? "",
                IsOvertimeAllowed = userRep?.IsOvertimeAllowed ?? false,
                IsMessagingAllowed = userRep?.UserGroup.IsMessagingAllowed ?? false,
                RequiredUserInfo = userRep?.UserGroup.RequiredUserInfo ?? SharedLib.UserInfoTypes.None,
                IsLogedIn = userRep != null,
                IsNewUser = userRep?.IsNew,
                HourlyRateActual = rateRep?.HourlyRateActual ?? 0,
                RateCategory = rateRep?.RateCategory ?? string.Empty,
                ProductType = productRep?.Type ?? SharedLib.ProductTypes.None,
                OvertimeCharge = 0.5m,
                RateLimitHost = productRep?.RateLimitHost ?? 0,
                ValidTo = userRep?.ValidTo,
                ActiveSessionId = sessionRep?.SessionId ?? Guid.Empty,
                IsOvertimeTokenUsed = sessionRep?.IsOvertimeTokenUsed ?? false,
                OvertimeMinutesLeft = sessionRep?.OvertimeMinutesLeft ?? 0,
                AutoLogoffTime = DateTime.Now,
                IsBillPrintingAllowed = hostRep?.IsBillPrintingAllowed,
                MachineTime = DateTime.Now,
                MessageBox = null,
                UtcOffsetMinutes = DateTimeOffset.Now.Offset.TotalMinutes,
                SessionInfo = string.Empty
            };

        }

        /// <summary>
        /// The computer, user with its UserGroup and MemberType, balance, product and rate must all
        /// be non-null, and networkedComputer.Setup must be set. Only the session counters are
        /// optional.
        /// </summary>
        public static SessionCached CreateActualSessionModel(INetworkedComputer networkedComputer, IUser user, UserBalance userBalance, ProductRep product, IRate rate, Guid sessionId)
        {
            // Counters exist only when the computer implements IClientSessionEvents. Otherwise
            // sessionCounters is null and every counter-based field below takes its fallback.
            var sessionCounters = (networkedComputer as IClientSessionEvents)?.GetCounters();
            // The predicted time-use and overtime prices at the drift-corrected time are summed,
            // then divided by the product's price coefficient. For example, 6 + 2 with a
            // coefficient of 2 gives 4. Without counters the price is 0, and with counters a zero
            // coefficient throws DivideByZeroException.
            var currentSessionPrice = sessionCounters == null ? default : (sessionCounters.GetPredictedTimeUsePrice(DateTime.Now.FixDrift()) + sessionCounters.GetPredictedOvertimePrice(DateTime.Now.FixDrift())) / (decimal)product.PriceCoeficient;
            var hostGroup = networkedComputer.GetHostGroupDescriptor();
            // OvertimeMinutesLeft rounds half to even, so 12.5 gives 12 and 13.5 gives 14.
            // DayLimitExpires is false without counters because comparing with null gives false.
            // AlterDayLimitHour is 0 when there is no token. IsOvertimeDisabled uses lifted bool?
            // logic. With counters enabled and overtime allowed it is false, and if either is
            // false it is true. Without counters it is true when overtime is disallowed and null
            // when it is allowed. The contract fields are filled only for a Contract-mode counter
            // and are 0 otherwise.
            var model = new SessionCached
            {
                Id = sessionId,
                UserId = user.Id,
                UserName = user.UserName,
                UserGroupId = user.UserGroupId,
                UserGroupName = user.UserGroup.Name,
                UserMemberType = user.MemberTypeId,
                UserMemberTypeName = user.MemberType.Name,
                UserBalance = userBalance.Balance(),
                UserTimeBalance = userBalance.TimeSeconds(),
                ValidTo = user.ValidTo,
                IsOvertimeAllowed = user.IsOvertimeAllowed,
                IsNegativeBalanceAllowed = user.IsNegativeBalanceAllowed,
                HostId = networkedComputer.Setup!.Id,
                HostName = networkedComputer.Setup.Name,
                HostGroupId = hostGroup.Id,
                HostGroupName = hostGroup.Name,
                Started = DateTime.Now,
                SessionStatePrimary = networkedComputer.SessionState(),
                IsBillPrintingAllowed = !networkedComputer.IsReservationProlongingDisallowed,
                IsSessionModeChangingAllowed = !networkedComputer.IsReservationProlongingDisallowed,
                SubnetName = hostGroup.Subnet?.Name,
                PeriodEnd = sessionCounters?.AlterDayLimitExpiresToken.When(TokenPossession.Used, x => (x + 23.Hours()).HourStart(), () => (sessionCounters.UsageTimeExpiresLocal ?? DateTime.Now).FixDrift()),
                PeriodStart = sessionCounters?.AlterDayLimitExpiresToken.When(TokenPossession.Used, x => x.HourStart(), () => null),
                OvertimeMinutesLeft = Math.Round(sessionCounters?.OvertimeTimeLeftForUse.TotalMinutes ?? 0, 0),
                IsOvertimeTokenUsed = sessionCounters?.IsOvertimeTokenUsed() ?? false,
                IsMessagingAllowed = user.UserGroup.IsMessagingAllowed,
                IsUserGroupSwitchingRequired = false,
                IsLocked = networkedComputer.OnlineStatus != OnlineStates.Offline,
                IsCurrentUser = networkedComputer.IsCurrentSessionUserHost(),
                SessionStateStringIds = networkedComputer.SessionStateStringIds(),
                CurrentSessionPrice = currentSessionPrice,
                State = Extensions.SessionState.Active,
                StateId = nameof(Extensions.SessionState.Active),
                Completed = default,
                ClientVersion = networkedComputer.ClientVersion,
                TimeContract = sessionCounters?.TimeCounter?.CounterMode == CounterMode.Contract ? sessionCounters.TimeCounter.CalculatePrice(ServerModelConvert.SessionCountersConvert(sessionCounters, 0, false)) : default(decimal),
                TimeContractRemained = sessionCounters?.TimeCounter?.CounterMode == CounterMode.Contract ? sessionCounters.TimeCounter.GetRemainedAmount(ServerModelConvert.SessionCountersConvert(sessionCounters, 0, false)) : default(decimal),
                DayLimitExpires = DateTime.UtcNow >= sessionCounters?.DayLimitExpiresUtc,
                AlterDayLimitExpiresToken = sessionCounters?.AlterDayLimitExpiresToken,
                GuestAccessible = sessionCounters?.GuestSessionStarted == ActivationState.Active,
                IsOvertimeDisabled = !(!sessionCounters?.GetCountersSettings().IsDisabled()
                                     &
                                     user.IsOvertimeAllowed),
                Minimum = product.RateLimitSession ?? 0,
                ActiveTariff = rate.GetNowActiveTariff(),
                FuturePeriods = rate.GetActiveFuturePriceTariffPeriods(),
                IsAlterDayLimitExpiresAllowed = sessionCounters?.IsAlterDayLimitExpiresAllowed() ?? false,
                AlterDayLimitHour = sessionCounters?.AlterDayLimitExpiresToken == default ? 0 : sessionCounters.AlterDayLimitExpiresToken.Value.Hour,
                AutoLogoffLimitAlertMin = (int?)sessionCounters?.AutoLogoffTimeLimit?.SecondsBeforeAutoLogoffPromptAlert().SecondsToMinutes(),
                SessionInfo = null,
                SessionInfoAlert = false
            };

            if (model.State == Extensions.SessionState.Finished)
            {
                model.Completed = model.Started;
                model.Deleted = DateTime.Now;
            }

            return model;
        }
    }
}
