/*
 * Saves an edited application together with everything hanging off it, and renames or moves an
 * application. AppUpdate takes the incoming App graph and attaches it to a fresh non-proxy
 * context. Each related entity's state is chosen by its Id: 0 means Added, anything else means
 * Modified. Stored rows that the graph no longer contains are marked Deleted, and everything is
 * written in one SaveChanges before AppShareAdd is called with the app id. AppRename and AppMove
 * each load one app and update a single column. Every method opens and disposes its own context,
 * so no tracked state carries over between calls.
 */
namespace ServerService
{
    using Gizmo.DAL.Entities;
    using License = Gizmo.DAL.Entities.License;
    using Gizmo.DAL.Contexts;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Sockets;
    using System.Resources;
    using System.Runtime;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Transactions;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Gizmo;
    using Gizmo.DAL;
    using Gizmo.Web.Api.Models;
    using ValueTypePair = System.Tuple<int, string>;
    using JsonApi = Gizmo.Web.Api.Models;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Configuration.UserSecrets;
    using System.Text.Json;
    using Serilog;
    using Serilog.Debugging;
    using Microsoft.AspNetCore.Connections;
    using Microsoft.AspNetCore.Http.Connections;
    using Microsoft.AspNetCore.Http.Connections.Client;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.AspNetCore.SignalR.Client;
    using Microsoft.AspNetCore.SignalR.Protocol;
    using Microsoft.Extensions.DependencyInjection.Extensions;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Options;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.Logging;
    using Microsoft.EntityFrameworkCore;
    using Gizmo.Server.Services;
    using Gizmo.Server.Services.Repositories;
    using SharedLib;

#pragma warning disable CA1416

    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        public void AppUpdate(App entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // These start empty so the Union calls in the loop have a base. The result is a
                // lazy chain that is re-evaluated each time it is iterated below. Union drops
                // repeats, so an instance referenced by two executables gets its state set once.
                IEnumerable<PersonalFile> personalFiles = new List<PersonalFile>();
                IEnumerable<Deployment> deployments = new List<Deployment>();
                IEnumerable<License> licenses = new List<License>();
                entity.AppExes.ToList().ForEach(appExe =>
                {
                    personalFiles = appExe.PersonalFiles.Select(x => x.PersonalFile).Union(personalFiles);
                    deployments = appExe.Deployments.Select(x => x.Deployment).Union(deployments);
                    licenses = appExe.Licenses.Select(x => x.License).Union(licenses);
                });
                // Each executable's default deployment is added to the set, so it is saved even
                // when it is missing from that executable's Deployments list.
                deployments = deployments.Union(entity.AppExes.Where(x => x.DefaultDeployment != default(Deployment)).Select(x => x.DefaultDeployment));
                // Id 0 marks an entity that has never been saved, so it is inserted; any other Id
                // is updated in place. For example, a personal file with Id 0 and one with Id 12
                // become one INSERT and one UPDATE.
                foreach (var item in personalFiles)
                    cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;
                foreach (var item in deployments)
                    cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;

                foreach (var item in licenses.SelectMany((x) => x.LicenseKeys))
                {
                    // The key's back reference to its license is cleared before the key is
                    // attached. The license itself gets its own state in the next loop.
                    item.License = null;
                    cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;
                }
                foreach (var item in licenses)
                    cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;

                // These are the Ids of license keys that still exist in the incoming graph.
                // ToDictionary throws if two of them share an Id.
                var allLicenses = licenses.SelectMany((x) => x.LicenseKeys).Where(x => x.Id != 0).ToDictionary(x => x.Id, y => y);
                foreach (var l in licenses)
                {
                    // Stored keys are read untracked. Any key whose Id is not in allLicenses is
                    // then attached as Deleted, so a key removed from a license in the editor is
                    // removed from the database.
                    foreach (var li in cx.LicenseKeys.AsNoTracking().Where(x => x.LicenseId == l.Id))
                    {
                        if (!(allLicenses.ContainsKey(li.Id)))
                        {
                            cx.Entry(li).State = EntityState.Deleted;
                        }
                    }
                }

                // For every executable, the join rows for deployments, personal files and licenses
                // are replaced wholesale. The existing rows for that AppExeId are removed and the
                // incoming ones are added. A link kept in both sets is therefore deleted and
                // re-inserted rather than compared.
                entity.AppExes.ToList().ForEach(appExe =>
                {
                    var app = cx.AppExeDeployment.Where(x => x.AppExeId == appExe.Id);
                    var dep = appExe.Deployments.ToList();

                    cx.AppExeDeployment.RemoveRange(app);
                    cx.AppExeDeployment.AddRange(dep);

                    var app2 = cx.AppExePersonalFiles.Where(x => x.AppExeId == appExe.Id);
                    var dep2 = appExe.PersonalFiles.ToList();

                    cx.AppExePersonalFiles.RemoveRange(app2);
                    cx.AppExePersonalFiles.AddRange(dep2);

                    var app3 = cx.AppExeLicense.Where(x => x.AppExeId == appExe.Id);
                    var dep3 = appExe.Licenses.ToList();

                    cx.AppExeLicense.RemoveRange(app3);
                    cx.AppExeLicense.AddRange(dep3);

                    foreach (var item in appExe.MaxUsers)
                        cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;
                });
                // A new executable is Added, and its unsaved children come along with it when the
                // changes are saved.
                foreach (var appExe in entity.AppExes.Where(x => x.Id == 0))
                {
                    cx.Entry(appExe).State = EntityState.Added;
                }
                foreach (var appExe in entity.AppExes.Where(x => x.Id != 0))
                {
                    // Tasks with Id 0 on executables that already exist are inserted here. This
                    // runs before their executable is marked Modified.
                    var appTask = appExe.Tasks.Where(a => a.Id == 0).ToList();


                    foreach (var task in appTask)
                    {
                        cx.Entry(task).State = EntityState.Added;
                    }
                }
                foreach (var appExe in entity.AppExes.Where(x => x.Id != 0))
                {
                    cx.Entry(appExe).State = EntityState.Modified;
                    cx.Entry(appExe.Image).State = EntityState.Modified;
                }
                // Any stored executable of this app whose Id is no longer in the incoming list is
                // deleted. New executables (Id 0) are left out of the lookup, and they are not in
                // the database yet anyway.
                var allAppExe = entity.AppExes.Where(x => x.Id != 0).ToDictionary(x => x.Id, y => y);
                foreach (var exe in cx.AppExes.Where(x => x.AppId == entity.Id))
                {
                    if (!(allAppExe.ContainsKey(exe.Id)))
                    {
                        cx.Entry(exe).State = EntityState.Deleted;
                    }
                }
                foreach (var appExe in entity.AppExes)
                {
                    foreach (var item in appExe.AppExeCdImages)
                        cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;

                    // CD images follow the same rule at the executable level: upsert the incoming
                    // ones, then delete stored rows for this AppExeId that are absent.
                    var allAppExeCdImage = appExe.AppExeCdImages.Where(x => x.Id != 0).ToDictionary(x => x.Id, y => y);
                    foreach (var img in cx.AppExeCdImages.Where(x => x.AppExeId == appExe.Id))
                    {
                        if (!(allAppExeCdImage.ContainsKey(img.Id)))
                        {
                            cx.Entry(img).State = EntityState.Deleted;
                        }
                    }
                    foreach (var item in appExe.Tasks)
                    {
                        // The shared task definition is marked Unchanged, so saving a task never
                        // inserts or rewrites the TaskBase it points to.
                        if (item.TaskBase != null)
                        {
                            cx.Entry(item.TaskBase).State = EntityState.Unchanged;
                        }
                        cx.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Modified;
                    }
                    // A stored task of this executable whose Id is not among the incoming non-zero
                    // Ids is deleted.
                    var alltask = appExe.Tasks.Where(x => x.Id != 0).ToDictionary(x => x.Id, y => y);
                    foreach (var tasks in cx.AppExeTasks.Where(x => x.AppExeId == appExe.Id))
                    {
                        if (!(alltask.ContainsKey(tasks.Id)))
                        {
                            cx.Entry(tasks).State = EntityState.Deleted;
                        }
                    }
                }

                // Application links follow the same add, update and delete-missing pattern, keyed
                // by AppId.
                var allAppLink = entity.AppLinks.Where(x => x.Id != 0).ToDictionary(x => x.Id, y => y);
                foreach (var link in entity.AppLinks.Where(x => x.Id == 0))
                {
                    cx.Entry(link).State = EntityState.Added;
                }
                foreach (var link in entity.AppLinks.Where(x => x.Id != 0))
                {
                    cx.Entry(link).State = EntityState.Modified;
                    // The Guid of an existing link is never written on update, so the stored value
                    // is kept whatever the client sent.
                    cx.Entry(link).Property(x => x.Guid).IsModified = false;
                }
                foreach (var link in cx.AppLinks.Where(x => x.AppId == entity.Id))
                {
                    if (!(allAppLink.ContainsKey(link.Id)))
                    {
                        cx.Entry(link).State = EntityState.Deleted;
                    }
                }
                // The root app is attached last, after the children's states are set, and then
                // forced to Modified with its Image.
                cx.Applications.Attach(entity);
                cx.Entry(entity).State = EntityState.Modified;
                cx.Entry(entity.Image).State = EntityState.Modified;
                // The app's Guid stays out of the UPDATE, as it does for links.
                cx.Entry(entity).Property(x => x.Guid).IsModified = false;
                // Category, developer and publisher are references only. Marking them Unchanged
                // keeps them from being inserted or updated through this graph.
                if (entity.AppCategory != null)
                    cx.Entry(entity.AppCategory).State = EntityState.Unchanged;
                if (entity.Developer != null)
                    cx.Entry(entity.Developer).State = EntityState.Unchanged;
                if (entity.Publisher != null)
                    cx.Entry(entity.Publisher).State = EntityState.Unchanged;
                // Both Ignore flags are set on the entity, and ModifiedTime is stamped here.
                // CreatedTime and ModifiedTime are then forced into the update, so CreatedTime is
                // written with whatever value the incoming entity carries.
                entity.IgnoreCreatedUpdate = entity.IgnoreUpdatedUpdate = true;
                entity.ModifiedTime = InternalDate.Now;
                cx.Entry(entity).Property(x => x.CreatedTime).IsModified = true;
                cx.Entry(entity).Property(x => x.ModifiedTime).IsModified = true;
                // All inserts, updates and deletes queued above go to the database in this one
                // call.
                cx.SaveChanges();
            }
            // The share step runs only after the save has returned and the context has been
            // disposed.
            AppShareAdd(entity.Id);
        }

        public void AppRename(int entityId, string newName)
        {
            // A null, empty or whitespace-only name is rejected before any database access.
            if (String.IsNullOrWhiteSpace(newName)) throw new ArgumentException("newName");
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                var app = db.DemandFind<App>(entityId);
                app.Title = newName;
                // Only Title is marked modified, so this UPDATE touches no other column of the
                // app.
                db.Entry(app).Property(x => x.Title).IsModified = true;
                db.SaveChanges();
            }
        }
        public void AppMove(int entityId, int newCategoryId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                var app = db.DemandFind<App>(entityId);
                // The target category is looked up by its id before the app's foreign key is
                // changed.
                var newCategory = db.DemandFind<AppCategory>(newCategoryId);
                app.AppCategoryId = newCategoryId;
                // Only AppCategoryId is written. The app's other columns and its AppCategory
                // navigation are left as they are.
                db.Entry(app).Property(x => x.AppCategoryId).IsModified = true;
                db.SaveChanges();
            }
        }


    }
#pragma warning restore CA1416
}
