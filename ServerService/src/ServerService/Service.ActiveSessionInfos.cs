/*
 * Reads every session whose state includes the Active flag and projects each one into a
 * UserSessionInfoExtended, joining in the session's user, user group and host details plus the
 * user's most recent login and logout times. The query runs against a short-lived context and is
 * fully materialized before that context is disposed.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using SharedLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;
using Timer = System.Timers.Timer;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(Gizmo.DAL.IDBRepository))]
    [Export]
    [Export(typeof(Gizmo.DAL.IGizmoDbContextProvider))]
    [Export(typeof(Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, 
        IProductsRepository, 
        IHostedService, 
        IGizmoService,
        IHostService, 
        IGizmoServiceLog,
        ILicenseManagmentService, 
        IConfigurableService, 
        IUserService,
        Gizmo.DAL.IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        Gizmo.DAL.IDBRepository,
        Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete,
        Gizmo.Server.Services.Repositories.IEventSource,
        Gizmo.Server.Services.IClientEventMessageProcessorService,
        Gizmo.Server.Services.Repositories.IDatabaseLogService,
        Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {

        /// <summary>
        /// Returns one entry per active session, so a user holding several active sessions appears
        /// once for each; with no active sessions the result is an empty list.
        /// </summary>
        public IEnumerable<UserSessionInfoExtended> GetActiveSessionInfos()
        {
            // The context lives only for this call, which is why the projection ends in ToList: a
            // deferred query would otherwise run after disposal.
            using (var context = GetDbNonProxyContext())
            {
                // LastLogin takes the CreatedTime of the user's highest-Id session of any state,
                // while LastLogout takes the EndTime of the highest-Id session flagged Ended. For
                // example, with sessions Id 5 (ended) and Id 9 (active), LastLogin comes from 9
                // and LastLogout from 5. Either value falls back to its default when no row
                // matches, and HostGroupName stays null for a host without a group.
                return context.Sessions.AsNoTracking().Where(x => x.State.HasFlag(SessionState.Active)).Select(session => new UserSessionInfoExtended()
                {
                    SessionState = session.State,
                    Span = session.Span,
                    Slot = session.Slot,
                    Username = session.User.Username,
                    UserId = session.UserId,
                    UserGroupId = session.User.UserGroupId,
                    UserGroupName = session.User.UserGroup.Name,
                    LastLogin = context.Sessions.Where(x => x.UserId == session.UserId).OrderByDescending(x => x.Id).Select(x => x.CreatedTime).FirstOrDefault(),
                    LastLogout = context.Sessions.Where(x => x.UserId == session.UserId && x.State.HasFlag(SessionState.Ended)).OrderByDescending(x => x.Id).Select(x => x.EndTime).FirstOrDefault(),
                    HostId = session.HostId,
                    HostNumber = session.Host.Number,
                    HostName = session.Host.Name,
                    HostGroupId = session.Host.HostGroupId,
                    HostGroupName = session.Host.HostGroupId != null? session.Host.HostGroup.Name:null
                }).ToList();
            }
        }
    }
}
