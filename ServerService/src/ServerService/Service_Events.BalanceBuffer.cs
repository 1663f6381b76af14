/*
 * For a batch of user ids, reads each balance once, raises UserBalanceChange, and pushes a
 * serialized Balance event to every connected manager and to clients. It then reactivates the
 * users' WaitingGrace sessions whose balance allows play. Next it runs waiting-line handling for
 * the host groups these users wait on or play in. Last, it sends each user's device its remaining
 * billing cycles. Manager and client sends run concurrently and are awaited after the session
 * update. Most stages have their own catch so one failure is traced without stopping the rest,
 * while the outer catch ends the pass.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using SharedLib;
using SharedLib.Commands;
using TransformLib;
using Gizmo.Server.Models;
using HDMIDevice;
using Gizmo.Server;
using Gizmo.Server.Services;
using System.Collections;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;

namespace ServerService
{
    public partial class Service
    {
        async Task OnBalanceBufferProcess(List<int> users)
        {
            // Built once and reused by every later stage, so all stages work from the same balance
            // snapshot; duplicate ids yield duplicate entries.
            List<UserBalanceEventArgs> users_ARGS = null;
            IEnumerable<Task> tasks = new List<Task>(), managerTasks = new List<Task>();

            try
            {
                users_ARGS = users.Select(USER_ID => new UserBalanceEventArgs(USER_ID, UserBalanceGet(USER_ID))).ToList();

                users_ARGS.ForEach(USER_ARGS => UserBalanceChange?.Invoke(this, USER_ARGS));

                managerTasks = Enumerable.Empty<Task>().ToList();
                tasks = Enumerable.Empty<Task>().ToList();

                IEnumerable<ManagerDispatcher> managers = ManagerDispatcherConnectedGet();
                // Serialization happens only when a manager is connected, and the one buffer is
                // shared by all managers.
                if(managers.Count() > 0)
                {
                    byte[] EVENT_BUFFER = Transformation.Serialize(new object[] { ServiceToManagerOpType.Balance, users_ARGS });

                    // ToArray starts every HandleManagerEvent call now; the tasks are awaited only
                    // after the session update below.
                    managerTasks = managers.Select(MANAGER => HandleManagerEvent(MANAGER, EVENT_BUFFER)).ToArray();
                }

                List<int> userIds = users_ARGS.Select(USER_ARGS => USER_ARGS.UserId).ToList();

                using (DefaultDbContext _gizmoDbContext = GetDbNonProxyContext())
                {
                    List<UserSession> sessionsThatZFailedToStartDueToBalance =
                        _gizmoDbContext.Sessions.Where(x => userIds.Contains(x.UserId) && x.State == SessionState.WaitingGrace).ToList();

                    foreach (UserSession session in sessionsThatZFailedToStartDueToBalance)
                    {
                        // Each session came from userIds, so a matching entry exists.
                        UserBalanceEventArgs balance = users_ARGS.Where(a => a.UserId == session.UserId).FirstOrDefault();
                        // Null credited time is treated as unlimited, as in the device stage; a
                        // balance with zero time product and zero credited time leaves the session
                        // in grace.
                        if (balance.Balance.TimeProduct > 0 || balance.Balance.AvailableCreditedTime > 0 || balance.Balance.AvailableCreditedTime == null)
                        {

                            // The state change is made before OnUserSessionGrace, and a failure
                            // there is only traced (when TraceEnabled) without undoing it.
                            UserSessionSetState(session.Id, SessionState.Active, _gizmoDbContext);
                            try
                            {
                                OnUserSessionGrace(session, false);
                            }
                            catch (Exception z)
                            {
                                if (TraceEnabled)
                                {
                                    TraceMessage("Failed to handle grace user session", z.ToString(), "OnBalanceBufferProcess");
                                }
                            }
                        }
                        
                    }
                }

                tasks = users_ARGS.Select(USER_ARGS => HandleClientEvent(USER_ARGS)).ToArray();
                try
                {
                    // Managers and clients are awaited in separate try blocks so a failing manager
                    // task does not skip awaiting the client tasks.
                    await Task.WhenAll(managerTasks).ConfigureAwait(false);
                }
                catch(Exception z)
                {
                    TraceException(z);
                }

                try
                {
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                }
                catch(Exception z)
                {
                    TraceException(z);
                }

                using (DefaultDbContext _gizmoDbContext = GetDbNonProxyContext())
                {
                    // The query is deferred and runs against the database each time it is
                    // enumerated.
                    var deviceIdsAndUserIds = _gizmoDbContext.Set<HostGroupWaitingLineEntry>().Where(ENTRY => ENTRY.State == 0).Select(ENTRY => new { ENTRY.UserId, ENTRY.HostGroupId });
                    if (deviceIdsAndUserIds.Any())
                    {
                        // Groups in which a user from this batch has an entry with State 0.
                        var paidGroups = deviceIdsAndUserIds.Where(ENTRY => users.Any(USER_ID => USER_ID == ENTRY.UserId)).Select(ENTRY => ENTRY.HostGroupId).ToList();
                        // Host groups of these users' active sessions; sessions on hosts without a
                        // group are skipped.
                        var sessionsInPause = _gizmoDbContext.Sessions.Where(SESSION => SESSION.State.HasFlag((Enum)SessionState.Active)).Where(SESSION => users.Any(USER_ID => SESSION.UserId == USER_ID)).Where(SESSION => SESSION.Host.HostGroupId != null).Select(SESSION => SESSION.Host.HostGroupId.Value).ToList();

                        // Union removes duplicates, so each group is handled once even if it is
                        // both waited on and played in.
                        var paidAndPausedGroups = paidGroups.Union(sessionsInPause).ToList();

                        foreach (var paidAndPausedGroup in paidAndPausedGroups)
                        {
                            // The groups are handled one at a time because they share
                            // _gizmoDbContext, which is disposed when this using block ends.
                            try
                            {
                                await HandleWaitersForGroup(_gizmoDbContext, paidAndPausedGroup).ConfigureAwait(false);
                            }
                            catch (Exception z)
                            {
                                TraceException(z, nameof(OnBalanceBufferProcess));
                            }
                        }
                    }
                }

                //Now consume
                var devices = await GetDevicesWithHosts();
                // Holds balances of users outside the batch so each is read at most once per pass.
                Dictionary<int, UserBalance> _cachedBalances = new Dictionary<int, UserBalance>();
                foreach (var BALANCE_ARG in users_ARGS)
                {
                    try
                    {
                        // Uses the first device listing this user; users with no device get no
                        // message.
                        DeviceWithHosts device = devices.Where(DEVICE => DEVICE.Users.Contains(BALANCE_ARG.UserId)).FirstOrDefault();
                        if (device == null) continue;

                        // -1 means unlimited; otherwise whole billing cycles, truncated, e.g. 150
                        // seconds with a 60-second cycle gives 2.
                        int minimumRemainingTime = BALANCE_ARG.Balance.AvailableCreditedTime == null ? -1 : (int)(BALANCE_ARG.Balance.AvailableCreditedTime.Value/BILL_CYCLE_SECONDS); ;
                        if (minimumRemainingTime != -1)
                        {
                            var usersOnDevice = device.Users.Where(u => u != BALANCE_ARG.UserId).ToList();
                            foreach (int otherUser in usersOnDevice)
                            {
                                var otherUsersBalance = users_ARGS.Where(a => a.UserId == otherUser).Select(a=>a.Balance).FirstOrDefault();
                                if (otherUsersBalance == null) {
                                    if(_cachedBalances.ContainsKey(otherUser))
                                    {
                                        otherUsersBalance = _cachedBalances[otherUser];
                                    } else
                                    {
                                        otherUsersBalance = UserBalanceGet(otherUser);
                                        _cachedBalances.Add(otherUser, otherUsersBalance);
                                    }
                                }
                                // Math.Max keeps the largest remaining time among the device's
                                // users, and any unlimited user forces -1 and ends the scan.
                                if (otherUsersBalance.AvailableCreditedTime != null)
                                    minimumRemainingTime = Math.Max(minimumRemainingTime, (int)(otherUsersBalance.AvailableCreditedTime.Value/BILL_CYCLE_SECONDS));
                                else
                                {
                                    minimumRemainingTime = -1; //Unlimited 
                                    break;
                                }
                            }
                        }

                        // Counts the cycle in progress, so 2 becomes 3; unlimited stays -1.
                        if (minimumRemainingTime != -1) minimumRemainingTime++; //Add into this cycle

                        // Sent per batch user, so a device shared by two batch users receives one
                        // message for each; a failure skips only this user.
                        await HDMIDeviceMessageExchangeService.SendMessageAsync(device.UniqueDeviceId, new DeviceStateMessage()
                        {
                            TotalTime = minimumRemainingTime
                        });
                        Logger.LogTrace($"Device: {device.UniqueDeviceId} time {minimumRemainingTime}");

                    }
                    catch (Exception z)
                    {
                        TraceException(z, nameof(OnBalanceBufferProcess));
                    }

                }

            }
            catch (Exception z)
            {
                // Catches anything the inner handlers do not, such as balance reads or the
                // grace-session query, and abandons the remaining stages.
                TraceException(z, nameof(OnBalanceBufferProcess));
            }

        }
    }
}
