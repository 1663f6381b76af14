/*
 * Finds usage sessions that were never invoiced and whose user has no open session, then invoices
 * each one once the configured delay since the user's last session end has passed. Separate member
 * and guest settings decide whether to invoice and whether to auto-pay. A semaphore lets only one
 * run proceed at a time. Failures are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SharedLib;
using Microsoft.EntityFrameworkCore;
namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService,
        IGizmoService, IHostService, IGizmoServiceLog,
        ILicenseManagmentService, IConfigurableService,
        IUserService, IGizmoDbContextProvider,
        IReportsService,IBackupService,ISettingsService, IDBRepository,
        IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService,
        IDatabaseTransactionsService
    {
        private async Task AutoInvoiceIfAvailableProcess(CancellationToken ct)
        {
            // Null configuration sections count as disabled, so the method does nothing unless at
            // least one of the two settings is explicitly true.
            if (GeneralConfiguration?.MemberAutoInvoice?.AutoInvoice != true &&
                GeneralConfiguration?.GuestAutoInvoice?.AutoInvoice != true)
            {
                return;
            }

            // A zero timeout makes this a try-acquire: an overlapping call returns at once instead
            // of queueing. It returns before the try block, so Release is never called for a lock
            // it did not take.
            if (!await autoInvoiceReprocessLock.WaitAsync(TimeSpan.Zero, ct))
            {
                return;
            }

            try
            {
                List<OpenUsageState> openUsageStates;
                using (var cx = GetDbNonProxyContext())
                {
                    // The query yields one entry per uninvoiced usage session, so a user can
                    // appear more than once. EndTime comes from the user's session with the
                    // highest Id and is null if there is none.
                    openUsageStates = await cx.UsageSessions
                                                        .Where(us => us.InvoiceLines.Any() == false)
                                                        .Where(us => !cx.Sessions.Any(s => s.UserId == us.UserId
                                                                && s.State.HasFlag(SessionState.Open)))
                                                        .Select(us => new OpenUsageState
                                                        {
                                                            UserId = us.UserId,
                                                            IsGuest = us.User is UserGuest,
                                                            EndTime = cx.Sessions.Where(s => s.UserId == us.UserId)
                                                                                .OrderByDescending(s => s.Id).Select(s => s.EndTime).FirstOrDefault()
                                                        }).ToListAsync(ct);
                }

                foreach (var usageState in openUsageStates)
                {
                    // Guest and member settings may differ, so each entry is checked again against
                    // its own section.
                    var invoicingConfig = usageState.IsGuest ? GeneralConfiguration?.GuestAutoInvoice : GeneralConfiguration?.MemberAutoInvoice;
                    if (invoicingConfig == null || invoicingConfig.AutoInvoice != true)
                    {
                        continue;
                    }
                    var autoPayUsageSession = invoicingConfig.AutoPay;
                    var afterMinutes = invoicingConfig.AfterMinutes;

                    // With AfterMinutes = 15, a session that ended 10 minutes ago is skipped until
                    // a later run, and one that ended 20 minutes ago is invoiced. A null EndTime
                    // is always skipped.
                    if (usageState.EndTime == null
                        || DateTime.Now.Subtract(usageState.EndTime.Value) < TimeSpan.FromMinutes(afterMinutes))
                    {
                        continue;
                    }

                    var joinedGuestId = (int?)null;
                    UserMember? guestUser = null;

                    await DefaultDbContext.RetryBeforeThrow(async () =>
                    {
                        await UsageSessionsInvoiceAsync(usageState, autoPayUsageSession, ct);
                    }, retryDelay: 100);
                }
            }
            catch(Exception ex)
            {
                // Any exception, cancellation included, stops the rest of the loop, and the
                // remaining sessions wait for the next call.
                Logger.LogError(ex, "Auto invoicing failed.");
            }
            finally
            {
                autoInvoiceReprocessLock.Release();
            }
        }
    }
}
