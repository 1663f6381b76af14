/*
 * Sets a stored order's status to Canceled or to Completed, then schedules an order status change
 * event that carries the new and the previous status. Each method runs its database work through
 * DefaultDbContext.RetryBeforeThrow, passing a lambda plus the numeric arguments shown. The lambda
 * loads the order by id, sets the status and saves. Captured locals carry the old status out of
 * the lambda, and they are read only after the retry call returns.
 */
#region Usings //-=-=-

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using IHostService = ServerService.IHostService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Security.Principal;
using System.Text.Json;
using static Gizmo.DAL.Contexts.DefaultDbContext;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Hosting;
using System.Management;
using System.Security.Claims;
using ServerService.Controllers;
#endregion

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        public void ProductOrderCancel(int entityId)
        {
            // userId is never assigned in this method, so userId ?? 0 passes 0 as the event's user
            // id.
            int? userId = default;
            // The value starts as OnGoing. If the order is already Canceled, the lambda returns
            // before overwriting it, and the event below is still scheduled with OnGoing as the
            // previous status.
            OrderStatus? previousStatus = OrderStatus.OnGoing;

            Gizmo.DAL.Contexts.DefaultDbContext
                .RetryBeforeThrow(
                () =>
                {
                    // A fresh context is opened on each attempt, so every attempt reads the order
                    // again.
                    using (var dbContext = GetDbContext())
                    {
                        var or = dbContext.Orders.FirstOrDefault(x => x.Id == entityId);

                        // A missing id makes the lambda throw with a localized not-found message.
                        if (or == null)
                            throw new Exception(GetLocalizedString("008332_Order_NotFound"));

                        if (or.Status == OrderStatus.Canceled)
                            return;

                        // The old status is kept before it is overwritten, for the event below.
                        previousStatus = or.Status;

                        or.Status = OrderStatus.Canceled;


                        dbContext.SaveChanges();
                    }

                }, MOBILE_PHONE_LENGTH, 100, 1000);


            var args = new OrderStatusChangeEventArgs(userId ?? 0, entityId, OrderStatus.Canceled, previousStatus);

            ScheduleManagerEvent(args);
        }

        /// <summary>
        /// Follows the same flow as ProductOrderCancel, with Completed as the target status.
        /// </summary>
        public void ProductOrderComplete(int entityId)
        {
            int? userId = default;
            OrderStatus? previousStatus = OrderStatus.OnGoing;

            Gizmo.DAL.Contexts.DefaultDbContext
                .RetryBeforeThrow(
                () =>
                {
                    using (var dbContext = GetDbContext())
                    {
                        var or = dbContext.Orders.FirstOrDefault(x => x.Id == entityId);

                        if (or == null)
                            throw new Exception(GetLocalizedString("008332_Order_NotFound"));

                        if (or.Status == OrderStatus.Completed)
                            return;

                        previousStatus = or.Status;

                        or.Status = OrderStatus.Completed;

                        dbContext.SaveChanges();
                    }
                }, MOBILE_PHONE_LENGTH, 100, 1000);

            // If the order was already Completed, the save is skipped but the event still reads
            // (0, entityId, Completed, OnGoing).
            var args = new OrderStatusChangeEventArgs(userId ?? 0, entityId, OrderStatus.Completed, previousStatus);

            ScheduleManagerEvent(args);
        }
    }
}
