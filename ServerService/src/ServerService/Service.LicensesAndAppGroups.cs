/*
 * Reads and writes licenses and application groups through short-lived database contexts, one per
 * call, and builds a map from deployment id to the destination paths that deployment is used with.
 * Read methods use the non-proxy context and return fully loaded lists, so nothing is read after
 * the context is disposed. Write methods attach detached entities, set their tracked state by
 * hand, and save once. Before a license or group is removed, its many-to-many collections are
 * cleared so the link rows are dropped first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceProcess;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using License = Gizmo.DAL.Entities.License;
using Serilog;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Hosting;
using System.Xml.Linq;
using System.Net.WebSockets;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Builder;
using System.Collections.Immutable;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Builds a map from deployment id to the set of destination paths for that deployment,
        /// with each application's placeholders filled in.
        /// </summary>
        public Dictionary<int, HashSet<string>> AppExeDeploymentPathsGet()
        {
            Dictionary<int, HashSet<string>> applicationDeploymentMap = [];

            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                // One projected query pulls titles, publisher and developer names, and every
                // executable's deployment destinations. This avoids loading full entities.
                // Applications are ordered by the sum of their stat spans.
                var applications = context.Applications.OrderBy(app => app.AppStats.Sum(stat => stat.Span))
                                                         .Select(app => new
                                                         {
                                                             app.Title,
                                                             Publisher = app.Publisher.Name,
                                                             Developer = app.Developer.Name,
                                                             Executables = app.AppExes.Select(appExe => new
                                                             {
                                                                 EntrySource = appExe.DefaultDeployment.Source,
                                                                 EntryDestination = appExe.DefaultDeployment.Destination,
                                                                 Deployments = appExe.Deployments.Select(dep => new { dep.DeploymentId, Destination = dep.Deployment.Destination })
                                                             })
                                                         })
                                                         .ToList();
                foreach (var application in applications)
                {
                    foreach (var executable in application.Executables)
                    {
                        foreach (var deployment in executable.Deployments)
                        {
                            // A deployment id gets a map entry even if none of its destinations
                            // pass the whitespace check below, so it can map to an empty set.
                            if (!applicationDeploymentMap.TryGetValue(deployment.DeploymentId, out HashSet<string>? applicationDestinationSet))
                            {
                                applicationDestinationSet = [];
                                applicationDeploymentMap.Add(deployment.DeploymentId, applicationDestinationSet);
                            }
                            var destination = deployment.Destination;
                            // Null, empty or whitespace destinations are skipped rather than
                            // stored as paths.
                            if (!string.IsNullOrWhiteSpace(destination))
                            {
                                // Placeholders match regardless of case, and a null name becomes
                                // empty. For example, "D:\Games\%entrytitle%" for an app titled
                                // "Chess" becomes "D:\Games\Chess".
                                destination = destination.Replace("%ENTRYPUBLISHER%", application.Publisher ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
                                destination = destination.Replace("%ENTRYDEVELOPER%", application.Developer ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
                                destination = destination.Replace("%ENTRYTITLE%", application.Title ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
                                // The same destination reached through several executables or
                                // applications collapses to one entry in the set.
                                applicationDestinationSet.Add(destination);
                            }
                        }
                    }
                }
            }
            return applicationDeploymentMap;
        }

        /// <summary>
        /// Returns every license with its keys loaded, ordered by name. The entities are untracked,
        /// and the list is materialized before the context is disposed.
        /// </summary>
        public IEnumerable<License> LicenseGet()
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                return context.Licenses
                               .AsNoTracking()
                               .Include(x => x.LicenseKeys)
                               .OrderBy(x => x.Name)
                               .ToList();
            }
        }

        /// <summary>
        /// Adds the license through the regular context and saves it in one step.
        /// </summary>
        public void LicenseAdd(License entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext context = GetDbContext())
            {
                context.Licenses.Add(entity);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Attaches the detached license and marks the license itself Modified, so all its scalar
        /// columns are written on save.
        /// </summary>
        public void LicenseUpdate(License entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext context = GetDbContext())
            {
                context.Licenses.Attach(entity);
                context.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Loads the license by id, drops its links to executables, then deletes it in the same
        /// save.
        /// </summary>
        public void LicenseRemove(int entityId)
        {
            using (DefaultDbContext context = GetDbContext())
            {
                License entity = context.DemandFind<License>(entityId);
                // Clearing the collection removes the join rows that tie executables to this
                // license, so the delete does not leave those links behind.
                entity.AppExes.Clear();
                context.Licenses.Remove(entity);

                context.SaveChanges();
            }
        }


        /// <summary>
        /// Finds the applications that have at least one executable tied to the given license,
        /// through the executable-license join rows. Each application appears once, ordered by
        /// title.
        /// </summary>
        public IEnumerable<App> LicenseGetDependentApp(int entityId)
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                return context.AppExeLicense
                    .Where(x => x.LicenseId == entityId)
                    .Select(x => x.AppExe.App)
                    .Distinct()
                    .OrderBy(x => x.Title)
                    .ToList();
            }
        }
        /// <summary>
        /// Returns all application groups with their member app links, untracked and ordered by
        /// name.
        /// </summary>
        public IEnumerable<AppGroup> AppGroupGet()
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                return context.AppGroups
                               .AsNoTracking()
                               .OrderBy(x => x.Name)
                               .Include(x => x.Apps)
                               .ToList();
            }
        }

        /// <summary>
        /// Marks the detached group as Added on a fresh context and inserts it.
        /// </summary>
        public void AppGroupAdd(AppGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                context.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Added;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Syncs a group's app links against the database. Links in the database but absent from
        /// the entity are deleted. Links present in both are attached Unchanged. Links only on the
        /// entity are inserted. Example: database apps {1,2} and entity apps {2,3} give delete 1,
        /// keep 2, add 3.
        /// </summary>
        public void AppGroupUpdate(AppGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                // Automatic change detection is off while states are set by hand. It runs once,
                // explicitly, just before saving.
                context.ChangeTracker.AutoDetectChangesEnabled = false;
                // Keyed by AppId, so two links on the entity with the same AppId make ToDictionary
                // throw before anything is saved.
                var currentSet = entity.Apps.ToDictionary(x => x.AppId, y => y);
                // The database rows are read untracked, so the rows chosen for deletion are only
                // attached when their state is set below.
                var dbSet = context.AppGroupApp.AsNoTracking()
                                     .Where(x => x.AppGroupId == entity.Id)
                                     .ToDictionary(x => x.AppId);

                var toRemove = dbSet.Where(x => !currentSet.ContainsKey(x.Key)).ToList();
                // Holds links already in the database; they are attached Unchanged below.
                var toAdd = currentSet.Where(x => dbSet.ContainsKey(x.Key)).ToList();
                // Holds links not yet in the database; they are inserted below.
                var toUpdate = currentSet.Where(x => !dbSet.ContainsKey(x.Key)).ToList();
                foreach (var relParentRemove in toRemove)
                {
                    context.Entry(relParentRemove.Value).State = EntityState.Deleted;
                }
                foreach (var relParentAdd in toAdd)
                {
                    AppGroupApp item = relParentAdd.Value;
                    // The group id is stamped on each link so it points at this group even if the
                    // caller left it unset.
                    item.AppGroupId = entity.Id;
                    context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                }

                foreach (var relParentUpdate in toUpdate)
                {
                    AppGroupApp item = relParentUpdate.Value;
                    item.AppGroupId = entity.Id;
                    context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                }


                // The group row itself is marked Modified, so its own columns are written
                // alongside the link changes.
                context.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                context.ChangeTracker.DetectChanges();
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Loads the group by id, detaches it from host groups, time offers and user groups, then
        /// deletes it.
        /// </summary>
        public void AppGroupRemove(int entityId)
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                AppGroup entity = context.DemandFind<AppGroup>(entityId);
                // The non-proxy context does not load these collections on its own. Loading them
                // explicitly gives the Clear calls below the existing links to remove.
                context.Entry(entity).Collection(x => x.HostGroups)
                     .Load();
                context.Entry(entity).Collection(x => x.TimeOffers)
                     .Load();
                context.Entry(entity).Collection(x => x.UserGroups)
                     .Load();

                entity.HostGroups.Clear();
                entity.TimeOffers.Clear();
                entity.UserGroups.Clear();
                // Removal is saved together with the cleared links in a single SaveChanges call.
                context.AppGroups.Remove(entity);

                context.SaveChanges();
            }
        }
    }
}
