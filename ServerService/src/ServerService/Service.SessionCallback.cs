using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SharedLib;

namespace ServerService
{
	public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
	{
		async Task OnSessionCallback()
		{
			if (DbInitialized)
				SettingSafeSet(SETTINGS_LAST_UP_TIME_KEY, InternalDate.CultureInvariantNow, null);
			HashSet<UserSession> endedSessions = null;
			HashSet<UserSession> endedSessionsGrace = null;
			if (await sessionReprocessLock.WaitAsync(TimeSpan.Zero))
			{
				try
				{
					var elapsed = sessionStopWatch.Elapsed;
					var elapsedSeconds = elapsed.TotalSeconds;
					if (elapsedSeconds > BILL_CYCLE_SECONDS)
						Logger.LogWarning("Session callback exceeded 60 seconds, total time before previous callback {totalSeconds}", elapsed.ToString());
					sessionStopWatch.Restart();
					var userSessions = new List<UserSession>();
					endedSessions = new HashSet<UserSession>();
					endedSessionsGrace = new HashSet<UserSession>();
#if DEBUG
					var sw = new Stopwatch();
					sw.Start();
#endif
					await DefaultDbContext.RetryBeforeThrow(async () =>
					{
						await PollSessions(elapsedSeconds, userSessions, endedSessions);
					}, MOBILE_PHONE_LENGTH, 100, 1000);
#if DEBUG
					sw.Stop();
#endif
					var useGracePeriod = Configuration.Client.Shell.IsGracePeriodEnabled;
					var unbilledSessions =
											(from session in userSessions
													select session.Id
											 );

					if (unbilledSessions.Any())
					{
						using var dbContext = GetDbNonProxyContext();
						{
							System.Diagnostics.Stopwatch stopWatch = Stopwatch.StartNew();
							var nowDate = InternalDate.Now;
							var totalUpdatedSessionIds = new HashSet<UserSession>();

							var ret =
										await (from session in dbContext.Sessions
											where unbilledSessions.Contains(session.Id)
											select new
											{
												UserSessionId = session.Id,
												UserId = session.UserId,
												HostId = session.HostId,
												UserGroupId = session.User.UserGroupId,
												BillProfileId = session.User.UserGroup.BillProfileId,
												HostGroupId = session.Host.HostGroupId,
												IsNegativeBalanceAllowed = session.User.UserGroup.IsNegativeBalanceAllowed,
												BillingOptions = session.User.BillingOptions,
												IsUserNegativeBalanceAllowed = session.User.IsNegativeBalanceAllowed,
												CreditLimit = session.User.UserGroup.CreditLimit ?? 0,
												CreditLimitOptions = session.User.UserGroup.CreditLimitOptions,
												UserGroupBillingOptions = session.User.UserGroup.BillingOptions,
												HostGroupBillingProfileId =
														session.Host.HostGroup.UserBillProfiles.Where(ub => ub.IsEnabled && ub.UserGroupId == session.User.UserGroupId).Select(e => (int?)e.BillProfileId).FirstOrDefault()
											}).ToListAsync();

							using (var transaction = dbContext.Database.BeginTransaction())
							{
								dbContext.ChangeTracker.AutoDetectChangesEnabled = false;

								dbContext.IsEventsCached = true;
								foreach (var unbilledSessionId in unbilledSessions)
								{
									var billingProfileDb = ret.Where(s => s.UserSessionId == unbilledSessionId).FirstOrDefault();
									var session = userSessions.Where(s => s.Id == unbilledSessionId).FirstOrDefault();

									if (session.State == SessionState.UserEndedOnGrace)
									{
										endedSessions.Add(session);
										continue;
									}
									var billingProfile = billingProfileDb.HostGroupBillingProfileId ?? billingProfileDb.BillProfileId;
									var billingProfileOptions = billingProfileDb.BillingOptions ?? billingProfileDb.UserGroupBillingOptions;
									// Bill and End Session if needed 
									var negativeBalanceAllowed = billingProfileDb.IsUserNegativeBalanceAllowed ?? billingProfileDb.IsNegativeBalanceAllowed;
									bool needToSendEvent = false;
									var worker = UserBillingHandler?.BillSession(billingProfileDb.UserId, BILL_CYCLE_SECONDS, negativeBalanceAllowed, billingProfileDb.CreditLimit, billingProfileDb.UserSessionId, billingProfileDb.HostGroupId, billingProfileDb.UserGroupId, billingProfile, nowDate, dbContext, ref needToSendEvent);
									if (worker ?? false)
									{
										if (needToSendEvent)
											endedSessions.Add(session);
										else
											totalUpdatedSessionIds.Add(session);
										continue;
									}
									var proceed = await BillSessionAsync(billingProfileDb.UserId, BILL_CYCLE_SECONDS, negativeBalanceAllowed, billingProfileDb.CreditLimit, billingProfileDb.UserSessionId, billingProfileDb.HostGroupId, billingProfileDb.UserGroupId, billingProfile, billingProfileOptions, nowDate, billingProfileDb.CreditLimitOptions, dbContext);
									if (proceed)
									{
										if (useGracePeriod)
											endedSessionsGrace.Add(session);
										else
											endedSessions.Add(session);
									}
									else
										totalUpdatedSessionIds.Add(session);

								}

								if (totalUpdatedSessionIds.Count > 0)
								{
									var ids = String.Join(",", totalUpdatedSessionIds.OrderByDescending(e => e.Id).Select(e => e.Id));
									var sql = string.Format("UPDATE UserSession SET BilledSpan=BilledSpan+{0} WHERE UserSessionId IN ({1});", BILL_CYCLE_SECONDS, ids);
									await dbContext.Database.ExecuteSqlRawAsync(sql);

									await dbContext.SaveChangesAsync();
								}
								if (endedSessions.Count > 0)
								{
									foreach (var s in endedSessions)
										UserSessionSetState(s.Id, SessionState.UserEnded, dbContext);
								}
								if (endedSessionsGrace.Count > 0)
								{
									foreach (var s in endedSessionsGrace)
										UserSessionSetState(s.Id, SessionState.UserEndedOnGrace, dbContext);
								}

								transaction.Commit();
							}
							Logger.LogTrace("Billing took {time}, total sessions billed {totalSessions}", stopWatch.Elapsed, totalUpdatedSessionIds.Count);
							dbContext.IsEventsCached = false;
							dbContext.RaiseEventCache();
						} // use GetDbNonProxyContext()
					}
				}
				catch (Exception ex)
				{
					LogAddError("Error durring session update callback", ex, LogCategories.Generic);
				}
				finally
				{
					sessionReprocessLock.Release();
				}
				if (endedSessions == null)
					return;
				foreach (var id in endedSessions)
				{
					try
					{
						OnUserSessionDestroyed(id, UserSessionActionSource.ServiceTimer, null, true);
					}
					catch (Exception e)
					{
						Logger.LogError(e, "Failed to handle session destuction, user id {userId}, session id {sessionId}", id.UserId, id.Id);
					}
				}
				if (endedSessionsGrace == null)
					return;
				foreach (var id in endedSessionsGrace)
				{
					try
					{
						OnUserSessionGrace(id, true, Configuration.Client.Shell.GracePeriodTime, UserSessionActionSource.ServiceTimer, null, true);
					}
					catch (Exception e)
					{
						Logger.LogError(e, "Failed to handle session grace, user id {userId}, session id {sessionId}", id.UserId, id.Id);
					}
				}
			}
			await TryAutoInvoiceAsync();
			await TryUserBalanceReprocessAsync();
			await TryUserEnableReprocessAsync();
			await TryWaitingLineReprocessAsync();
		}
	}
}
