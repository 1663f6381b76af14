/*
 * Keeps a SignalR connection to the subscription event hub, checks on a timer whether user
 * balances need reprocessing, and turns a billing profile rate model into bill rate period days.
 * TryCreateWebEventConnectionAsync reads a shared invalid-credentials flag under one semaphore. It
 * then takes a second semaphore without waiting, so only one connection attempt runs at a time.
 * UserBalanceReprocessAsync uses its own non-blocking lock plus a stopwatch to limit how often it
 * queries. CreateBillingProfileRateAsync only adds to the passed entity and never saves.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SharedLib;
using System;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DatabaseModel = Gizmo.DAL.Entities;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        private async Task TryCreateWebEventConnectionAsync(CancellationToken ct = default)
        {
            #region Try early opt-out.

            // The flag is copied out while the lock is held so that the checks below work on a
            // single consistent value.
            await INVALID_CREDENTIALS_LOCK.WaitAsync(ct);

            bool invalidCredentials = false;

            try // finally.
            {
                invalidCredentials = this.invalidCredentials;
            }
            finally
            {
                INVALID_CREDENTIALS_LOCK.Release();
            }

            // Once credentials are marked invalid, no new connection is attempted, and a
            // connection that is already up is left as it is.
            if (invalidCredentials == true) return;
            if (webEventsConnection?.State == HubConnectionState.Connected) return;

            // With a zero timeout, a caller that finds another attempt in progress returns at once
            // instead of queueing, so concurrent callers never build duplicate connections.
            if (!await WEB_EVENT_CONNECTION_OPERATION_LOCK.WaitAsync(TimeSpan.Zero, ct)) return;

            #endregion

            try // finally
            {
                if (webEventsConnection != null)
                {
                    // The Closed handler is detached before disposal so that closing the old
                    // connection does not raise OnWebEventsConnectionClosed for a connection being
                    // replaced.
                    webEventsConnection.Closed -= OnWebEventsConnectionClosed;

                    await webEventsConnection.DisposeAsync();
                }

                // The token is fetched once per attempt, and the access token provider below
                // returns this same token for the whole life of the connection.
                var customerToken = await CustomerTokenGetAsync(false, ct);

                #region Create and start hub connection.

                webEventsConnection =
                    new HubConnectionBuilder()
                        .WithUrl(
                            SUBSCRIPTION_EVENT_HUB_URL,
                            options => { options.AccessTokenProvider = () => Task.FromResult(customerToken.Token)!; })
                        .AddJsonProtocol()
                        .Build();

                webEventsConnection.On(
                    nameof(SubscriptionHubClient.NotifySubscriptionChange),
                    async () =>
                    {
                        // The handler captures the ct passed to this attempt, so every later
                        // notification runs with that token.
                        await OnSubscriptionChageEvent(ct);
                    });

                webEventsConnection.Closed += OnWebEventsConnectionClosed;

                await webEventsConnection.StartAsync(ct);

                try
                {
                    // A HubException from SetVersion is swallowed, so a hub that rejects the call
                    // still leaves the connection in use.
                    await webEventsConnection.InvokeAsync("SetVersion", Module.ModuleVersion, ct);
                }
                catch (HubException)
                {
                }

                #endregion
            }
            catch (TokenException te)
            {
                // Token and HTTP failures are only traced, while any other exception is logged as
                // an error; in each case the finally block releases the operation lock.
                TraceMessage("Failed creating web events connection due to token exception.", te.Message);
            }
            catch (HttpRequestException hre)
            {
                TraceMessage(nameof(TryCreateWebEventConnectionAsync), hre.Message);
            }
            catch (Exception ex)
            {
                LogAddError("Failed creating web events connection.", ex);
            }
            finally
            {
                WEB_EVENT_CONNECTION_OPERATION_LOCK.Release();
            }
        }

        async Task UserBalanceReprocessAsync(CancellationToken ct)
        {
            // Because && short-circuits, the lock is taken only when the setting is on, so the
            // finally below releases only a lock this call actually acquired.
            if (GeneralConfiguration?.ForceUserBalanceReprocess == true && await balanceReprocessLock.WaitAsync(TimeSpan.Zero, ct))
            {
                try // finally
                {
                    // For example, with BILL_CYCLE_SECONDS at 60 and 45 seconds elapsed, the
                    // method returns without restarting the stopwatch, and the lock is still
                    // released in finally.
                    if (balanceStopWatch.Elapsed.TotalSeconds < BILL_CYCLE_SECONDS)
                    {
                        return;
                    }

                    // The stopwatch restarts before the queries run, so even a failing query waits
                    // a full cycle before the next try.
                    balanceStopWatch.Restart();

                    using (var context = GetDbNonProxyContext())
                    {
                        var rates =
                            context.BillRates
                            .Where(RATE => RATE.Options.HasFlag(BillRateOptionType.BillingCycle))
                            .AsQueryable();

                        // Only time purchases of non-deleted users whose product has some
                        // expiration option are considered.
                        IQueryable<InvoiceLineTime> entireTimePurchases =
                            context.InvoiceLineTime
                            .Where(PURCHASE => !PURCHASE.User.IsDeleted)
                            .Where(PURCHASE => PURCHASE.Product.ExpirationOptions != ProductTimeExpirationOptionType.None);

                        var validTimePurchases = entireTimePurchases
                            .Where(PURCHASE => PURCHASE.IsDeleted == false && PURCHASE.IsDepleted == false && PURCHASE.IsVoided == false)
                            .AsQueryable();

                        // Both queries are deferred and run only here. A billing-cycle rate or any
                        // purchase that is still active schedules a balance event, and with
                        // neither nothing is scheduled.
                        if (await rates.AnyAsync(ct) || await validTimePurchases.AnyAsync(ct))
                        {
                            ScheduleUserBalanceEvent(null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "User balance reprocess failed.");
                }
                finally
                {
                    balanceReprocessLock.Release();
                }
            }
        }

        private async Task CreateBillingProfileRateAsync(Gizmo.DAL.Contexts.DefaultDbContext cx, IBillingProfileRateModel billingProfileRateDto, DatabaseModel.BillRate entity)
        {
            // Days come in the order given by DateHelpers.WeekDays(true), and days missing from
            // the model are skipped.
            foreach (var day in DateHelpers.WeekDays(true))
            {
                BillingProfileRateModelDay? profileRateDay = billingProfileRateDto.Days.TryGetDay(day);

                if (profileRateDay == null)
                {
                    continue;
                }

                // A day with null or empty periods adds nothing to the entity.
                if (profileRateDay.Periods == null || profileRateDay.Periods.Any() == false)
                {
                    continue;
                }

                foreach (BillingProfileRateModelDayPeriod profileRateDayPeriod in profileRateDay.Periods)
                {
                    // Each non-null period becomes exactly one BillRatePeriodDay entry, and its
                    // Minutes value is cast to int.
                    if (profileRateDayPeriod == null)
                    {
                        continue;
                    }

                    var rateDay = new BillRatePeriodDay(day);
                    rateDay.BilledMinutes = (int)profileRateDayPeriod.Minutes;
                    rateDay.StartTime = profileRateDayPeriod.StartTime;

                    // A period of a rate with the BillingCycle option gets an end time equal to its start
                    // time, so only the start point is stored; otherwise the profile's end time is
                    // used as given.
                    rateDay.EndTime = entity.Options.HasFlag(BillRateOptionType.BillingCycle) ? profileRateDayPeriod.StartTime : profileRateDayPeriod.EndTime;

                    rateDay.Cost = profileRateDayPeriod.Cost;

                    // Entries are appended to entity.Days without clearing what is already there;
                    // persisting them is left to the caller, since cx is not used.
                    entity.Days.Add(rateDay);
                }
            }
        }
    }
}
