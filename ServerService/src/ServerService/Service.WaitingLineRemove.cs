/*
 * Takes a user out of host group waiting lines, marking each of their waiting entries canceled or
 * redeemed and moving every later waiting entry in the same group up one place, and reports
 * waiting line changes. WaitingLineRemoveUser works on a context the caller supplies and saves it
 * only when asked, so the caller can combine it with other changes before one save.
 * RaiseWaitingLineEvent builds waiting line info through WaitingLineInfoGet and sends the same
 * arguments to the WaitingLineChange event and to ScheduleManagerEvent.
 */
#nullable disable

using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Gizmo.DAL;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Services.Repositories;
using System.ComponentModel.Composition;
using Gizmo.DAL.Contexts;
using SharedLib;
using System.Net.WebSockets;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Localization;
using Gizmo.Server.Services;
using System.Net.Sockets;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService, 
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService, 
        IGizmoDbContextProvider, 
        IReportsService,
        IBackupService,
        ISettingsService,
        IDBRepository,
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        private IEnumerable<HostGroupWaitingLineEntry> WaitingLineRemoveUser(int userId, int? hostGroupId, bool cancel, DefaultDbContext cx, bool saveChanges)
        {
            ThrowIfContextIsNull(cx);

            // The query is deferred, and only entries still in the Waiting state are touched, so
            // entries already canceled or redeemed are left alone.
            var _WAITING_ENTRIES = cx.Set<HostGroupWaitingLineEntry>()
                .Where(entry => entry.State == SharedLib.WaitingLineState.Waiting)
                .Where(entry => entry.UserId == userId);

            // A missing entry is an error only for a named host group; with no group given, a user
            // with no waiting entries gets back an empty list.
            if (hostGroupId.HasValue)
            {
                _WAITING_ENTRIES = _WAITING_ENTRIES.Where(entry => entry.HostGroupId == hostGroupId.Value);

                //if no waiting found in host group
                if (!_WAITING_ENTRIES.Any())
                {
                    throw new WaitingLineException(WaitingLineExceptionErrorCode.NO_WAITING_FOUND);
                }
            }

            // The matches are loaded into a list once, so the loop and the return value both use
            // the same entity instances.
            var _ENTRIES = _WAITING_ENTRIES.ToList();
            foreach (var EXISTING_ENTRY in _ENTRIES)
            {

                // A true cancel gives Canceled and a false one gives Redeemed.
                EXISTING_ENTRY.State = cancel ? WaitingLineState.Canceled : WaitingLineState.Redeemed;
                cx.Entry(EXISTING_ENTRY).Property(entity => entity.State).IsModified = true;

                // Closes the gap left by this entry: if positions 1 to 4 are waiting and position
                // 2 is removed, positions 3 and 4 become 2 and 3.
                var _OTHERS_AHEAD = cx.Set<HostGroupWaitingLineEntry>()
                    .Where(ENTRY => ENTRY.Id != EXISTING_ENTRY.Id)
                    .Where(ENTRY => ENTRY.HostGroupId == EXISTING_ENTRY.HostGroupId)
                    .Where(ENTRY => ENTRY.State == SharedLib.WaitingLineState.Waiting)
                    .Where(ENTRY => ENTRY.Position > EXISTING_ENTRY.Position);

                foreach (var OTHER_ENTRY in _OTHERS_AHEAD)
                {
                    OTHER_ENTRY.Position = OTHER_ENTRY.Position - 1;
                    cx.Entry(OTHER_ENTRY).Property(ENTITY => ENTITY.Position).IsModified = true;
                }
            }

            // When saveChanges is false, the state and position changes are only tracked, and the
            // caller must save the context.
            if (saveChanges)
                cx.SaveChanges();

            return _ENTRIES;
        }


        private void RaiseWaitingLineEvent(int? hostGroupId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            // The host group id is passed through unchanged, including null.
            var _WAITING_LINE_INFO = WaitingLineInfoGet(hostGroupId, cx);
            var _ARGS = new WaitingLineEventArgs(hostGroupId, _WAITING_LINE_INFO);
            WaitingLineChange?.Invoke(this, _ARGS);
            ScheduleManagerEvent(_ARGS);
        }

        /// <summary>
        /// Passes a null host group id to the two-argument overload.
        /// </summary>
        private IEnumerable<WaitingEntryInfo> WaitingLineInfoGet(DefaultDbContext cx)
        {
            return WaitingLineInfoGet(null, cx);
        }
    }
}
