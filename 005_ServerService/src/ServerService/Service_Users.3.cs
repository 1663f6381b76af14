using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System;
using IntegrationLib;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Claims;

using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.ComponentModel.Composition;
using SharedLib.Configuration;
using System.Transactions;
using Gizmo.Server.Services.Repositories;

namespace ServerService
{
    #region User Move

    public partial class Service
    {
        public IntegrationLib.LoginResult OnUserMove(int userId, int hostId, int? slot, bool waitForClient = false)
        {
            try
            {
                var user = UserGet(userId);
                if (user == null)
                    return LoginResult.InvalidUserId;

                var host = HostGet(hostId);
                if (host == null)
                    return LoginResult.InvalidHostId;

                if (host.State.HasFlag(HostState.OutOfService))
                    return LoginResult.HostOutOfService;

                if (host.IsDeleted)
                    return LoginResult.HostOutOfService;

                int hostMaximumSessions = 1;

                var hostEndpoint = host as HostEndpoint;

                if (hostEndpoint != null)
                {
                    hostMaximumSessions = hostEndpoint.MaximumUsers;
                }

                if (hostMaximumSessions <= 0)
                    return LoginResult.InvalidMaximumUsers;

                if (slot != null)
                {
                    if (slot.Value > hostMaximumSessions)
                        return LoginResult.InvalidSlot;

                    if (slot.Value < 0)
                        return LoginResult.InvalidSlot;
                }

                var userGroupId = user.UserGroupId;


                var hostGroupId = host.HostGroupId;
                if (hostGroupId.HasValue && UserGroupHostIsDisallowedGet(userGroupId, hostGroupId.Value))
                    return LoginResult.HostOutOfService;


                
                bool isGuest = false;
                var userGuest = user as UserGuest;
                if (userGuest != null)
                {
                    isGuest = true;
                }
                else
                {
                    userGuest = null;
                    isGuest = false;
                }

                var hostComputer = host as HostComputer;
                ClientDispatcher dispatcher = null;
                if (hostComputer != null)
                {
                    dispatcher = HostGetDispatcher(host.Id);
                }
                else
                {
                    hostComputer = null;
                    dispatcher = null;
                }

                int previousHostId = 0;
                int previousSlot = 0;
                int newSlot = 0;
                var result = LoginResult.Success;


                DefaultDbContext.RetryBeforeThrow(() =>
                {
                    using (var distDbContext = Service.Current.GetDbContext())
                    using (var trans = distDbContext.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                    {
                        {

                            var session = distDbContext.UserSessions
                                            .Include(ENTITY => ENTITY.User)
                                            .Include(ENTITY => ENTITY.Host)
                                            .Where(c => c.UserId == user.Id)
                                             .FirstOrDefault();


                            if (session != null)
                            {
                                
                                previousHostId = session.HostId;
                                previousSlot = session.Slot;
                                newSlot = previousSlot;

                                
                                if (slot != null)
                                {
                                    if (slot == session.Slot)
                                    {
                                        result = LoginResult.SameUserInSameSlot;
                                        return;
                                    }


                                    newSlot = slot.Value;
                                }
                            }
                            else
                                newSlot = slot == null ? 0 : slot.Value;


                            UserMember trackedUser;

                            trackedUser = distDbContext.UsersMember.AsNoTracking().Where(u => u.Id == user.Id).FirstOrDefault();


                            if (trackedUser == null)
                            {
                                Trace($"OnUserMove cannot find SmartCardUID for userId {user.Id}", MessageType.Warning);
                                result = LoginResult.FailedDiagnosticsNotifyAdministrator;
                                return;
                            }

                            let_end_presentValue = trackedUser.Balance;
                            let_end_billingType = null;
                            


#if !VIP
                            {
                                let_dfch0zlt_b = trackedUser.IsNegativeBalanceAllowed;
                                let_dfch0zlt_presentValue = trackedUser.Balance;
                                let_dfch0zlt_presentValue = (decimal)Math.Floor((double)let_dfch0zlt_presentValue);

                                bool startTimerOnDestIfCarriedOverFromOrdigon = Configuration.Service.General.StartTimerOnDestinationPCIfCarriedOverFromANonBillingPC.HasValue ? Configuration.Service.General.StartTimerOnDestinationPCIfCarriedOverFromANonBillingPC.Value : false;

                                if (!isGuest)
                                {
                                    if (previousHostId > 0)
                                    {
                                        if (trackedUser.Balance <= 0 && !isGuest)
                                        {
                                            if (!startTimerOnDestIfCarriedOverFromOrdigon)
                                            {
                                                result = LoginResult.UserHasNoCreditAvailable;
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
#endif

                            if (slot == null)
                            {
                                //find first empty slot
                                var sessionInfo = distDbContext.UserSessions.Where(session => session.HostId == hostId).Select(session => session.Slot).ToList().GroupBy(c => c).OrderBy(c => c.Key).ToList();
                                int countt = sessionInfo.Count;
                                for (int i = 0; i < countt; i++)
                                {
                                    var sessionLive = sessionInfo.Where(g => g.Key == i).SingleOrDefault();
                                    if (sessionLive == null)
                                    {
                                        newSlot = i;
                                        slot = newSlot;
                                        break;
                                    }
                                }
                            }

                            //none committed user yet
                            if (session == null)
                            {
                                UserSession userSession = new UserSession();

                                userSession.UserId = trackedUser.Id;
                                userSession.UserName = trackedUser.Username;
                                userSession.Slot = newSlot;

                                if (hostComputer != null)
                                {
                                    userSession.HostId = hostComputer.Id;
                                    userSession.HostName = hostComputer.Name;
                                    userSession.HostComputerId = hostComputer.Id;
                                    userSession.HostComputerName = hostComputer.Name;
                                }
                                else if (host is HostPrinter)
                                {
                                    userSession.HostId = host.Id;
                                    userSession.HostName = host.Name;
                                    userSession.HostComputerId = null;
                                    userSession.HostComputerName = null;
                                }
                                else if (host is HostEndpoint)
                                {
                                    userSession.HostId = host.Id;
                                    userSession.HostName = host.Name;
                                }

                                userSession.StartTime = GetTimeNow();
                                userSession.StartTimeUTC = GetTimeNowUTC();

                                userSession.HostUpTime = host.Uptime;
                                userSession.WasAGuest = isGuest;

                                bool locked_byRestriction = false;
                                if (trackedUser.IsNegativeBalanceAllowed == true && trackedUser.Balance <= 0)
                                    userSession.EndTime = GetTimeNow();
                                else
                                {
                                    userSession.EndTime = GetCalculatedSessionEndTimeDateTime(userSession.StartTime, (trackedUser.Balance / 60));

                                    DateTime endTime = host.ReservedEndDateTime;
                                    var endtimeFromCredit = userSession.EndTime;
                                    if (endTime > DateTime.MinValue.Add(OldProtocolLimitPeriod))
                                    {
                                        if (endTime < endtimeFromCredit)
                                            userSession.EndTime = endTime;
                                        result = LoginResult.LoggedInHostWasReserved;
                                    }

                                    if ((userSession.HostId > 0) && (userSession.HostComputerId == null))
                                    {
                                        if (userSession.HostId > 0)
                                        {
                                            if (host != null)
                                            {
                                                endTime = host.ReservedEndDateTime;
                                                if (endTime > DateTime.MinValue.Add(OldProtocolLimitPeriod))
                                                {
                                                    if (endTime < userSession.EndTime)
                                                    {
                                                        userSession.EndTime = endTime;
                                                        result = LoginResult.LoggedInHostWasReserved;
                                                    }
                                                }
                                            }
                                        }
                                    }


                                    var endTimeFromHostRestrictionOptions = DateTime.MaxValue;
                                    var gap = trackedUser.IsNegativeBalanceAllowed == true ? new TimeSpan(BILLING_BUBBLE_INTERVAL_IN_MINS, 0, 0) : TimeSpan.FromSeconds(5);
                                    AppLogger.LogMessage(String.Format("OnUserMove logging1 gap:{0},restriction-minutes:{1},restriction-minute10:{2},restriction-minute30:{3}",
                                        gap.TotalSeconds, 
                                        AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes"),
                                        AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10"),
                                        AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30")));
                                    if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes") > 0 
                                        && DateTime.Compare(user.StartTime + gap, GetTimeNow()) <= 0)
                                    {
                                        endTimeFromHostRestrictionOptions = user.StartTime.Add(new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes"), 0));
                                        let_end_presentValue = (trackedUser.Balance / 60);
                                        locked_byRestriction = true;
                                    }
                                    var gap1 = trackedUser.IsNegativeBalanceAllowed == true ? new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10"), 0) : TimeSpan.FromSeconds(10);
                                    AppLogger.LogMessage(String.Format("OnUserMove logging2 gap:{0}", gap1.TotalSeconds));
                                    if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") > 0
                                        && DateTime.Compare(user.StartTime + gap1, GetTimeNow()) <= 0)
                                    {
                                        endTimeFromHostRestrictionOptions = user.StartTime.Add(new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10"), 0));
                                        var let_end_presentValue_new = 10;
                                        let_end_presentValue = let_end_presentValue > let_end_presentValue_new ? let_end_presentValue_new : let_end_presentValue;
                                        locked_byRestriction = true;
                                    }
                                    var gap2 = trackedUser.IsNegativeBalanceAllowed == true ? new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30"), 0) : TimeSpan.FromSeconds(30);
                                    AppLogger.LogMessage(String.Format("OnUserMove logging3 gap:{0}", gap2.TotalSeconds));
                                    if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") > 0
                                        && DateTime.Compare(user.StartTime + gap2, GetTimeNow()) <= 0)
                                    {
                                        endTimeFromHostRestrictionOptions = user.StartTime.Add(new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30"), 0));
                                        var let_end_presentValue_new = 30;
                                        let_end_presentValue = let_end_presentValue > let_end_presentValue_new ? let_end_presentValue_new : let_end_presentValue;
                                        locked_byRestriction = true;
                                    }
                                    AppLogger.LogMessage(String.Format($"OnUserMove logging endTimeFromHostRestrictionOptions-1:({endTimeFromHostRestrictionOptions})"));
                                    AppLogger.LogMessage(String.Format($"OnUserMove logging userSession.EndTime1:({userSession.EndTime})"));
                                    if (endTimeFromHostRestrictionOptions < userSession.EndTime)
                                    {
                                        userSession.EndTime = endTimeFromHostRestrictionOptions;
                                    }
                                    AppLogger.LogMessage(String.Format($"OnUserMove logging userSession.EndTime2:({userSession.EndTime})"));
                                }

                                distDbContext.UserSessions.Add(userSession);


                                if (user.IsNegativeBalanceAllowed == true)
                                {
                                    user.BillingOptionSet(null);
                                    user.IsNegativeBalanceAllowed = false;
                                    distDbContext.Users.Attach(user);
                                    distDbContext.Entry<UserMember>(user).State = EntityState.Modified;
                                }

                                distDbContext.SaveChanges();

                                if (locked_byRestriction)
                                {
                                    try
                                    {
                                        NotifyInvoicePreview(Enums.PaymentIntent.Usage,
                                            userSession.UserId,
                                            host.Id,
                                            userSession.Slot,
                                            new DateTime((DateTime.Now.Ticks / TimeSpan.TicksPerMinute) * TimeSpan.TicksPerMinute), 
                                            new DateTime((DateTime.Now.Add(new TimeSpan(0,(int)let_end_presentValue,0)).Ticks / TimeSpan.TicksPerMinute) * TimeSpan.TicksPerMinute));
                                    }
                                    catch (Exception e)
                                    {
                                        TraceException(e, "OnUserMove");
                                    }
                                }


                                if (userSession.HostComputerId != null)
                                {
                                    if (!keepSession)
                                    {
                                        userSession.User.Balance = let_fdutr_presentValue_y;
                                    }

                                    if ((trackedUser.IsNegativeBalanceAllowed == false) || userSession.IsFreeUsage == true)
                                    {
                                        LogAdd(new SharedLib.Log("New Balance after adding bubble = " + userSession.User.Balance), LogCategories.General);
                                        if (!keepSession)
                                        {
                                            distDbContext.Users.Attach(userSession.User);
                                            distDbContext.Entry<UserMember>(userSession.User).State = EntityState.Modified;
                                            wasmodified = true;

                                            DateTime calculatedEndTime = GetCalculatedSessionEndTimeDateTime(userSession.StartTime, (int)userSession.User.Balance);
                                            ServerAddSeatBooking(calculatedEndTime, userSession.HostId, false, distDbContext);

                                            if (userSession.EndTime == DateTime.MaxValue)
                                            {
                                                userSession.EndTime = calculatedEndTime;

                                                // Save the tracked entity's values to the database
                                                distDbContext.UserSessions.Attach(userSession);
                                                distDbContext.Entry<UserSession>(userSession).State = EntityState.Modified;
                                            }
                                        }
                                        else
                                        {
                                            var seatBooking = distDbContext.ComputerPermissions.Where(c => c.HostComputerId != null && c.HostId == userSession.HostId).FirstOrDefault();
                                            if (seatBooking == null)
                                            {
                                                var sessionReservedOnDesti = distDbContext.UserGroupHostRestrictedSessions.Where(s => s.HostId == userSession.HostId).FirstOrDefault();
                                                if (sessionReservedOnDesti != null && sessionReservedOnDesti.ReservationPeriod == -1)
                                                {
                                                    userSession.EndTime = default(DateTime);
                                                    distDbContext.Users.Attach(userSession.User);
                                                    distDbContext.Entry<UserMember>(userSession.User).State = EntityState.Modified;

                                                    wasmodified = true;
                                                }
                                            }
                                            //update sessionstarting time due to freeruntime used
                                            userSession.StartTime = GetTimeNow();
                                            userSession.StartTimeUTC = GetTimeNowUTC();
                                            var gap3 = trackedUser.IsNegativeBalanceAllowed == true ? new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30"), 0) : TimeSpan.FromSeconds(30);
                                            if(AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") > 0
                                                && (DateTime.Compare(previousHost.LastLoggedinTime + gap3, host.LastLoggedinTime) > 0))
                                            {
                                                userSession.StartTime = previousHost.LastLoggedinTime + gap3;
                                            }

                                            wasmodified = true;
                                        }


                                        userSession.HasUsedFreeTime = false;
                                        userSession.End();

                                        distDbContext.UserSessions.Attach(userSession);
                                        if (wasmodified)
                                        {
                                            distDbContext.Entry<UserSession>(userSession).State = EntityState.Modified;
                                            wasmodified = false;
                                        }

                                        distDbContext.SaveChanges();
                                    }


                                    if (dispatcher != null && dispatcher.State == DispatcherState.Connected)
                                    {
                                        if (!string.IsNullOrEmpty(userSession.User.SmartCardUID))
                                            dispatcher.SmartCardReaderSettingsSet(userSession.User.SmartCardUID);

                                        dispatcher.SmartCardInstantLoginSettingsSet(userSession.User.IsInstantLoginEnabled == true, userSession.User.SmartCardUID, userSession.User.Username);

                                        {
                                            var isEnabled = userSession.User.ScreenRecordingSetting == BillingOption.CheckFirst ? false : true;

                                            var _user_settings_str = host.GetCustomPropertyValue("UserSpecificSettingsJson");
                                            var _user_settings = _user_settings_str != null ? JsonHelper.ToObject<List<UserSettings>>(_user_settings_str) : new List<UserSettings>();
                                            var _user_setting = _user_settings.Where(c => c.userId == userSession.User.Id).FirstOrDefault();
                                            if (_user_setting != null)
                                                isEnabled = _user_setting.settingEnabled == 1 ? true : false;

                                            dispatcher.ScreenRecordingSettingSet(isEnabled);
                                        }

                                        distDbContext.Entry<Host>(host).Reload();

                                        StartUserOperationAsync(dispatcher, Commands.UserOperations.StartSession, isGuest, custom_props, userSession.User.IsInstantLoginEnabled);
                                    }
                                }

                            }
                            else
                            {
                                wasmodified = true;

                                let_end_billingType = session.User.BillingOptions;
                                let_end_presentValue = session.User.Balance;
                                let_end_presentValue = (decimal)Math.Floor((double)let_end_presentValue);


                                let_yl0x_condition = !(session.IsFreeUsage == true || session.HasUsedFreeTime);
                                let_yl0x_condition = let_yl0x_condition && ((session.User.BillingOptions == BillingOption.CheckFirst) || session.User.BillingOptions == BillingOption.CreditFirst);

                                if (let_yl0x_condition)
                                {
                                    decimal previousCreditCommitment = session.User.BillingOptions == BillingOption.CreditFirst ? 0 : (decimal)(((session.EndTime - session.StartTime).TotalMinutes) - 15);

                                    if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") > 0)
                                        previousCreditCommitment = 0;

                                    long bubbleTimeout = (long)Service.Configuration.Service.General.BubbleTimeout;

                                    if (previousCreditCommitment < 0 && (DateTime.Now < session.User.LastLogoffTime.Add(TimeSpan.FromMilliseconds(bubbleTimeout))))
                                    {
                                        previousCreditCommitment = 0;
                                    }

                                    if (previousCreditCommitment < 0)
                                        previousCreditCommitment = 0;

                                    if (let_end_presentValue > previousCreditCommitment)
                                        let_end_presentValue = let_end_presentValue - previousCreditCommitment;
                                    else
                                        let_end_presentValue = previousCreditCommitment - let_end_presentValue;

                                    session.User.Balance = let_end_presentValue; ;
                                }
                                else
                                {
                                    if (session.HasUsedFreeTime == true)
                                    {
                                        let_end_presentValue = 0;
                                        session.User.Balance = 0;
                                    }
                                }

                                DateTime endOfMonth;
                                DateTime serverTimeNow = GetTimeNowE(distDbContext);
                                endOfMonth = serverTimeNow.AddSeconds(2);

                                if (trackedUser is UserGuest)
                                {
                                    if (session.HasUsedFreeTime == false)
                                    {
                                        if (session.EndTime == DateTime.MaxValue)
                                            endOfMonth = new DateTime(endOfMonth.Ticks).AddMonths(1).AddTicks(-1);
                                        else if(session.EndTime != default(DateTime))
                                            endOfMonth = session.EndTime;
                                    }
                                }
                                else
                                {
                                    if (session.EndTime == DateTime.MaxValue)
                                        endOfMonth = new DateTime(endOfMonth.Ticks).AddMonths(1).AddTicks(-1);
                                    else if (session.EndTime != default(DateTime))
                                        endOfMonth = session.EndTime;
                                }


                                var wastedTimeOnOrigin = 500;
                                var GeneralWastedTimeLimit = AppSettingHelper.GetAppSettingByKeyValue<int>("WastedMilliseconds-onmove");
                                if (GeneralWastedTimeLimit > 0)
                                    wastedTimeOnOrigin = GeneralWastedTimeLimit;

                                session.StartTime = endOfMonth.AddMilliseconds(-wastedTimeOnOrigin);


                                if (hostComputer != null)
                                {
                                    session.HostId = hostComputer.Id;
                                    session.HostName = hostComputer.Name;
                                    session.Slot = newSlot;
                                    session.HostComputerId = hostComputer.Id;

                                }
                                else if (host is HostPrinter)
                                {
                                    session.HostId = host.Id;
                                    session.HostName = host.Name;
                                    session.Slot = newSlot;
                                    session.HostComputerId = null;
                                    session.HostComputerName = null;
                                }

                                if (host is HostEndpoint)
                                {
                                    session.HostId = host.Id;
                                    session.HostName = host.Name;
                                    session.Slot = newSlot;
                                }

                                session.HostUpTime = host.Uptime;
                                session.HasUsedFreeTime = false;
                                if ((trackedUser.IsNegativeBalanceAllowed == false))
                                {
                                    session.EndTime = GetCalculatedSessionEndTimeDateTime(session.StartTime, (int)session.User.Balance);


                                    DateTime endTime = host.ReservedEndDateTime;
                                    if (endTime > DateTime.MinValue.Add(OldProtocolLimitPeriod))
                                    {
                                        if (endTime < session.EndTime)
                                        {
                                            session.EndTime = endTime;
                                            result = LoginResult.LoggedInHostWasReserved;
                                        }
                                    }

                                    if ((session.HostId > 0) && (session.HostComputerId == null))
                                    {
                                        if (session.HostId > 0)
                                        {
                                            if (host != null)
                                            {
                                                endTime = host.ReservedEndDateTime;
                                                if (endTime > DateTime.MinValue.Add(OldProtocolLimitPeriod))
                                                {
                                                    if (endTime < session.EndTime)
                                                    {
                                                        session.EndTime = endTime;
                                                        result = LoginResult.LoggedInHostWasReserved;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    session.EndTime = GetCalculatedSessionEndTimeDateTime(session.StartTime, (int)session.User.Balance);
                                }
                                session.IsFreeUsage = false;
                                session.FreeDuration = 0;
                                session.IsOnFree = false;

#if !VIP
                                if (!keepSession)
                                {
                                    if (trackedUser.IsNegativeBalanceAllowed == false)
                                    {
                                        session.User.Balance = trackedUser.Balance;
                                    }

                                    if ((trackedUser.IsNegativeBalanceAllowed == false) || session.IsFreeUsage == true)
                                    {
                                        trackedUser.Balance = session.User.Balance - (((decimal)session.EndTime.Subtract(session.StartTime).TotalSeconds) / 60);
                                        var delta = (int)(trackedUser.Balance * 60);

                                        if (user.BillingOptions != BillingOption.CreditFirst)
                                            delta = (int)trackedUser.Balance * 60;

                                        if (bubblePeriod == false)
                                        {
                                            session.EndTime = GetCalculatedSessionEndTimeDateTime(session.StartTime, delta);


                                            var endTimeFromHostRestrictionOptions = session.EndTime;
                                            if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes") > 0
                                                && (DateTime.Compare(session.User.StartTime.Add(user.IsNegativeBalanceAllowed == true ? new TimeSpan(BILLING_BUBBLE_INTERVAL_IN_MINS, 0, 0) : TimeSpan.FromSeconds(5)), GetTimeNow()) <= 0))
                                            {
                                                endTimeFromHostRestrictionOptions = user.StartTime.Add(new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes") > 0 ? AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes") : LockInPeriodAfterDeposit, 0));
                                            }
                                            if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") > 0
                                                && (DateTime.Compare(session.User.StartTime.Add(user.IsNegativeBalanceAllowed == true ? new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10"), 0) : TimeSpan.FromSeconds(10)), GetTimeNow()) <= 0))
                                            {
                                                endTimeFromHostRestrictionOptions = user.StartTime.Add(new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") > 0 ? AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") : LockInPeriodAfterDeposit, 0));

                                                if (session.User.Balance > 10)
                                                    session.User.Balance = 10;

                                                var let_end_presentValue_new = AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") > 0 ? AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") : LockInPeriodAfterDeposit;
                                                let_end_presentValue = let_end_presentValue > let_end_presentValue_new ? let_end_presentValue_new : let_end_presentValue;
                                            }

                                            if (AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") > 0 
                                                && (DateTime.Compare(session.User.StartTime.Add(user.IsNegativeBalanceAllowed == true ? new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30"), 0) : TimeSpan.FromSeconds(30)) , GetTimeNow()) <= 0))
                                            {
                                                endTimeFromHostRestrictionOptions = user.StartTime.Add(new TimeSpan(0, AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") > 0 ? AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") : LockInPeriodAfterDeposit, 0));

                                                if (session.User.Balance > 30)
                                                    session.User.Balance = 30;

                                                var let_end_presentValue_new = AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") > 0 ? AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") : LockInPeriodAfterDeposit;
                                                let_end_presentValue = let_end_presentValue > let_end_presentValue_new ? let_end_presentValue_new : let_end_presentValue;
                                            }

                                            if (endTimeFromHostRestrictionOptions < session.EndTime)
                                            {
                                                session.EndTime = endTimeFromHostRestrictionOptions;
                                            }
                                        }

                                        if ((AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minutes") <= 0
                                        && AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute10") <= 0
                                        && AppSettingHelper.GetAppSettingByKeyValue<int>("restriction-minute30") <= 0) 
                                        || ((Double)(session.User.Balance)) > (DateTime.Now - session.StartTime).TotalMinutes)
                                        {
                                            session.User.Balance = let_end_presentValue;
                                        }

                                        trackedUser.Balance = session.User.Balance;

                                    }
                                }
#endif

                                if (wasmodified)
                                {
                                    try
                                    {

                                        distDbContext.UserSessions.Attach(session);
                                        distDbContext.Entry<UserSession>(session).State = EntityState.Modified;

                                        distDbContext.SaveChanges();
                                        wasmodified = false;
                                    }
                                    catch (Exception e)
                                    {
                                        TraceException(e, "OnUserMove2");
                                    }
                                }


                                if (session.HostComputerId == null)
                                {
                                    LogAddError("u0000102e u1031u103cu1014u1039u1019u103bu102du102fu1038u1019u103bu102c u1021u101cu102fu1015u103a u1018u102fu102cu1019u1030u102c u101eu102du104bu1015u102b u101eu102fu1036u1038u1005u103du1036 u1001u103bu102du102f u101bu101eu102bu101eu1032u102eu1038u104b u1000u1030u102du102f u101eu108du101cu1038u107f", new Log($"host[{ hostId} {host.Name}] slot:[{slot}] user move proc"), LogCategories.General);

                                    LogAddError("u0000102e u1031u103cu1014u1039u1019u103bu102du102fu1038u1019u103bu102c u1021u101cu102fu1015u103a u1018u102fu102cu1019u1030u102c u101eu102du104bu1015u102b u101eu102fu1036u1038u1005u103du1036 u1001u103bu102du102f u101bu101eu102bu101eu1032u102eu1038u104b u1000u1030u102du102f u101eu108du101cu1038u107f", new Log($"host[{ hostId} {host.Name}] slot:[{slot}] user move proc"), LogCategories.General);

                                }
                            }


                            if (session != null && session.HostId != hostId && user.BillingOptions == BillingOption.CheckFirst)
                            {
                                DebitTransactionOld(user.Id, GetTimeNow(), host switch
                                {
                                    var h when h is HostPrinter hp => CurrencyBillingRate.ByMinuteUsagePrinterValue,
                                    var h when h is HostComputer hc => CurrencyBillingRate.ByMinuteUsageValue,
                                    _ => CurrencyBillingRate.ByMinuteUsageValue
                                },
                                                    (int)session.EndTime.Subtract(session.StartTime).TotalMinutes,
                                                    billingCategory: host switch
                                                    {
                                                        var h when h is HostPrinter hp => (int)DebitCategories.PrinterUsage,
                                                        _ => (int)DebitCategories.ComputerUsage
                                                    },
                                                    remark: $"Move|{session.Host.Name}|{host.Name}",
                                                    distDbContext: distDbContext,
                                                    transaction: trans,
                                                    sessionId: session.Id,
                                                    hostId: session.HostId);
                            }
                        }
                        trans.Commit();
                    }
                },
                10,
                100,
                1000);


                if (result == LoginResult.Success)
                {
                    var prevHost = HostGet(previousHostId);
                    var prevHostComputer = prevHost as HostComputer;

                    // to prevhost
                    IMessageDispatcher prevHostDispatcher = null;
                    if (prevHostComputer != null)
                    {
                        prevHostDispatcher = HostGetDispatcher(previousHostId);
                    }

                    if (prevHostDispatcher != null && prevHostDispatcher.IsValid)
                    {
                        var prevHostTask = StartUserOperationAsync(prevHostDispatcher, Commands.UserOperations.Logout);
                        prevHostTask.ContinueWith(LogoutTaskCompletedHandler, new KeyValuePair<int, IMessageDispatcher>(user.Id, prevHostDispatcher));
                        if (waitForClient)
                        {
                            try
                            {
                                prevHostTask.Wait();
                            }
                            catch { }
                        }
                    }

                    var execBatchFile = Configuration.Service.General.ExecuteBatchFilesOnComputers;


                    if (execBatchFile || prevHost is HostEndpoint)
                    {
                        try
                        {
                            ExecuteLogoutBatch(prevHost.Number, previousSlot, user.Username);

                            int hostSessionCount = GetActiveSessionCount(previousHostId);
                            if (hostSessionCount <= 0)
                                ExecutePowerOFFBatch(prevHost.Number);
                        }
                        catch (Exception e)
                        {
                            TraceException(e, "OnUserMove");
                        }
                    }

                    if (execBatchFile || host is HostEndpoint)
                    {
                        try
                        {
                            if (GetActiveSessionCount(hostId) == 1)
                                ExecutePowerONBatch(host.Number);

                            ExecuteLoginBatch(host.Number, newSlot, user.Username);
                        }
                        catch (Exception e)
                        {
                            TraceException(e, "OnUserMove");
                        }
                    }
                }

                if (result == LoginResult.Success)
                {
                    if (hostComputer != null)
                    {
                        if (dispatcher != null && dispatcher.IsValid)
                        {
                            var identity = CreateIdentity(user);
                            var principal = new DispatcherPrincipal(dispatcher, identity);
                            dispatcher.SetPrincipal(principal);


                            var profile = CreateUserProfile(user);


                            ClientSettings settings;


                            using (var context = Current.GetDbNonProxyContext())
                            {
                                var group = context.UserGroups.Where(ug => ug.Id == user.UserGroupId)
                                                                   .Select(ug => new { ug.Name, DisallowLoginFromClient = ug.Options.HasFlag(UserGroupOptionType.DisallowLoginFromClient) })
                                                                   .Single();

                                profile.GroupName = group.Name;
                                profile.CanChangePassword = !group.DisallowLoginFromClient;
                            }
                            if (!isGuest)
                            {
                                try
                                {
                                    UserShareAdd(user.Id, user.Username, dispatcher);
                                }
                                catch (System.IO.DirectoryNotFoundException dex)
                                {
                                    LogAddError("User share creation failed.", dex, LogCategories.Drivers);
                                }
                                catch (Exception exc)
                                {
                                    LogAddError("User share creation failed.", exc, LogCategories.General);
                                }

                            }
                            settings = GetSettingsForHost(hostComputer);
                            dispatcher.SetSettings(settings);

                            var task = StartUserOperationAsync(dispatcher, Commands.UserOperations.Login, identity, profile);
                            task.ContinueWith((t) => LoginTaskCompletedHandler(t));
                            if (waitForClient)
                            {
                                try
                                {
                                    task.Wait();
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            NetLib.NetTool.Wake(hostComputer.MACAddress);
                        }
                    }

                    if (isGuest)
                        OnPostUserUpdate(userGuest);
                    OnPostUserMove(userId, hostId, previousHostId);

                    SetHostDevicesTime(previousHostId, null, false);

                    SetHostDevicesTime(hostId, null, true);

                }

                

                return result;
            }
            catch (Exception ex)
            {
                LogAddError("User move failed", ex);
                return LoginResult.FailedDiagnosticsNotifyAdministrator;
            }

        }

        private void OnPostUserMove(int userId, int newHostId, int oldHostId)
        {

        }

        #endregion

        #region User Logout

        internal IntegrationLib.LogoutResult OnUserLogout(int userId, UserSessionActionSource source = UserSessionActionSource.Other, bool waitForClient = true, UserLogoutFlags flags = UserLogoutFlags.None)
        {
            try
            {
                if (!this.UserExist(userId))
                    return LogoutResult.InvalidUserId;
                UserSession userSession = null;
                DefaultDbContext.RetryBeforeThrow(() =>
                {
                    using (var trans = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions() { IsolationLevel = IsolationLevel.RepeatableRead }))
                    using (var context = GetDbNonProxyContext())
                    {
                        userSession = context.UserSessions.SingleOrDefault(us => us.UserId == userId);

                        if (userSession == null)
                            return;

                        trans.Complete();
                    }

                    
                }, 10
                , 100,
                1000);

                
                if (userSession == null)
                    return LogoutResult.NotLoggedIn;

                OnUserSessionDestroyed(userSession, source, waitForClient: waitForClient, flags: flags);

                return LogoutResult.Success;
            }
            catch (Exception ex)
            {
                LogAddError("Logout procedure failed.", ex);
                return LogoutResult.LogoutFailed;
            }


        }

        
        private void OnUserSessionGrace(UserSession userSession, bool enter, int gracePeriodTime = 0, UserSessionActionSource source = UserSessionActionSource.Other, bool? clientNotifyOverride = null, bool waitForClient = true)
        {
            if (userSession == null)
                throw new ArgumentNullException(nameof(userSession));

            var userId = userSession.UserId;
            var user = this.UserGet(userId);
            if (user == null)
                throw new ArgumentException($"Invalid user id {userId}", nameof(userId));

            if (TraceEnabled)
                TraceMessage(
                    $"{nameof(OnUserSessionGrace)} [username: {user.Username}] [user id: {user.Id}] [source: {source}]");

            var hostId = userSession.HostId;
            var host = HostGet(userSession.HostId);
            IMessageDispatcher dispatcher = null;


            var hostComputer = host as HostComputer;
            if (hostComputer != null)
            {
                dispatcher = HostGetDispatcher(hostId);
                var task = StartUserOperationAsync(dispatcher, Commands.UserOperations.Grace, enter, gracePeriodTime);
                task.ContinueWith((task, state) =>
                {
                    if (task.IsFaulted)
                        TraceException(task.Exception);
                },new KeyValuePair<int, IMessageDispatcher>(userId, dispatcher));

                if (waitForClient)
                {
                    try
                    {
                        task.Wait();
                    }
                    catch { }
                }
            }
        }

        private void OnUserSessionDestroyed(UserSession userSession, UserSessionActionSource source = UserSessionActionSource.Other, bool? clientNotifyOverride = null, bool waitForClient = true, UserLogoutFlags flags = UserLogoutFlags.None)
        {
            if (userSession == null)
                throw new ArgumentNullException(nameof(userSession));

            var userId = userSession.UserId;
            var user = this.UserGet(userId);
            if (user == null)
                throw new ArgumentException($"Invalid user id {userId}", nameof(userId));

            if (TraceEnabled)
                TraceMessage($"{nameof(OnUserSessionDestroyed)} [username: {user.Username}] [user id: {user.Id}] [source: {source}]");

            var hostId = userSession.HostId;
            var host = HostGet(userSession.HostId);
            if (host == null)
                throw new ArgumentException($"Invalid host id {hostId}", nameof(hostId));

            var hostGroupId = host.HostGroupId;

            OnUserAllowNegativeBalance(userId, null);
            UserBillingOptionSet(userId, null);

            IMessageDispatcher dispatcher = null;

            var execBatchFile = Configuration.Service.General.ExecuteBatchFilesOnComputers;

            if (execBatchFile || host is HostEndpoint)
            {
                try
                {
                    ExecuteLogoutBatch(host.Number, userSession.Slot, user.Username);

                    int hostSessionCount = GetActiveSessionCount(hostId);
                    if (hostSessionCount <= 0)
                        ExecutePowerOFFBatch(host.Number);
                }
                catch (Exception e)
                {
                    TraceException(e, "OnUserSessionDestroyed");
                }
            }

            var hostComputer = host as HostComputer;
            if (hostComputer != null)
            {
                dispatcher = HostGetDispatcher(hostId);
                if (dispatcher != null && dispatcher.IsValid)
                {
                    bool clientNotify = false;
                    switch (source)
                    {
                        case UserSessionActionSource.Shutdown:
                        case UserSessionActionSource.Other:
                            break;
                        default:
                            clientNotify = true;
                            break;
                    }

                    if (clientNotifyOverride != null)
                        clientNotify = clientNotifyOverride.Value;

                    if (clientNotify)
                    {
                        if (TraceEnabled)
                            TraceMessage($"{nameof(OnUserSessionDestroyed)} logging out from client [username {user.Username}] [user id {user.Id}]");

                        var task = StartUserOperationAsync(dispatcher, Commands.UserOperations.Logout, flags);
                        task.ContinueWith((task, state) =>
                        {
                            var objState = (KeyValuePair<int, IMessageDispatcher>)state;
                            if (!(user is UserGuest))
                            {
                                UserShareRemove(objState.Key, objState.Value);
                            }
                            dispatcher.SetPrincipal(null);
                            if (task.IsFaulted)
                                TraceException(task.Exception);
                        }, new KeyValuePair<int, IMessageDispatcher>(userId, dispatcher));
                        if (waitForClient)
                        {
                            try
                            {
                                task.Wait();
                            }
                            catch { }
                        }

                    }
                    else
                        UserShareRemove(userId, dispatcher);
                }
            }
            else
            {
                try
                {
                    SetHostDevicesTime(hostId, userId, false);
                }
                catch (Exception e)
                {
                    TraceException(e, "OnUserSessionDestroyed");
                }
            }

            RaiseUserStateChangeEvent(new UserStateChangeEventArgs(userId, host.Id, LoginState.OK, LoginState.NotLoggedIn));

            OnPostUserLogOut(userId, hostId, dispatcher, source);


            try
            {
                if (hostGroupId != null)
                {
                    using (var context = GetDbNonProxyContext())
                    {
                        if (context.Set<HostGroupWaitingLineEntry>()
                                                                                                    .Where(ENTRY => ENTRY.HostGroupId == hostGroupId.Value)
                                                                                                    .Any())
                        {

                            this.RaiseWaitingLineEvent(hostGroupId, context);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceException(e, "OnUserSessionDestroyed");
            }




        }

        private void OnPostUserLogOut(int userId, int hostId, IMessageDispatcher dispatcher, UserSessionActionSource source = UserSessionActionSource.Other)
        {


        }
        #endregion

        #region User Create

        private void OnUserCreate(UserMember user)
        {
            ThrowIfEntityNull(user);
            using (var context = GetDbNonProxyContext())
            {
                if (user.UserCredential == null) user.UserCredential = new UserCredential();
                context.UsersMember.Add(user);
                context.SaveChanges();
            }

            OnPostUserCreate(user);
        }
        private void OnPostUserCreate(UserMember user)
        {
            this.RaiseUserProfileChangeEvent(new UserProfileEventArgs(user.Id, user, UserChangeType.Added));
        }
        #endregion

        #region User Update

        private void OnUserUpdate(UserMember user)
        {
            ThrowIfEntityNull(user);

            var existingUser = this.UserGet(user.Id);

            if (String.Compare(existingUser.Username, user.Username, true) != 0)
            {
                this.OnUserRename(user.Id, user.Username);
            }

            if (String.Compare(existingUser.Email, user.Email, true) != 0)
            {
                this.OnUserSetEmail(user.Id, user.Email);
            }

            if (existingUser.IsDisabled != user.IsDisabled)
                this.OnUserSetDisabled(user.Id, user.IsDisabled);

            if (existingUser.UserGroupId != user.UserGroupId)
                this.OnUserSetGroup(user.Id, user.UserGroupId);

            using (var context = GetDbContext())
            {
                if (user.UserCredential == null) user.UserCredential = new UserCredential();
                user.UserCredential.Id = user.Id;
                context.UsersMember.Attach(user);
                var entry = context.Entry(user);
                entry.State = EntityState.Modified;
                entry.Property(x => x.UserGroupId).IsModified = false;
                entry.Property(x => x.Email).IsModified = false;
                entry.Property(x => x.IsDisabled).IsModified = false;
                entry.Property(x => x.IsDeleted).IsModified = false;
                entry.Property(x => x.BillingOptions).IsModified = false;
                entry.Property(x => x.IsNegativeBalanceAllowed).IsModified = false;
                entry.Property(x => x.SmartCardUID).IsModified = false;
                entry.Property(x => x.DisabledDate).IsModified = false;
                entry.Property(x => x.EnableDate).IsModified = false;

                if (existingUser.IsPersonalInfoRequested) {
                    user.IsPersonalInfoRequested = false;
                    entry.Property(x => x.IsPersonalInfoRequested).IsModified = true;
                }

                context.Entry<UserCredential>(user.UserCredential).State = EntityState.Unchanged;

                context.SaveChanges();

                var row = context.UsersMember.Where(u => u.Id == user.Id).Select(u => new { u.IsNegativeBalanceAllowed, u.BillingOptions, u.Identification, u.SmartCardUID,u.IsDeleted }).SingleOrDefault();
                if (row != null)
                {
                    user.BillingOptions = row.BillingOptions;
                    user.IsNegativeBalanceAllowed = row.IsNegativeBalanceAllowed;
                    user.SmartCardUID = row.SmartCardUID;
                    user.Identification = row.Identification;
                    user.IsDeleted = row.IsDeleted;
                }
            }

            OnPostUserUpdate(user);

        }
        #endregion
    }
}
