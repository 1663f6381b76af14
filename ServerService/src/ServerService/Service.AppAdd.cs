/*
 * Adds a new application and its executables in one database context and then shares it.
 * Referenced rows that already exist (publisher, developer, deployments, personal files, licenses,
 * tasks) are marked Unchanged so that only the app, its executables and their link rows are
 * inserted. The app is also linked to every existing app group before a single SaveChanges, and
 * AppShareAdd runs only after that save.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using SharedLib;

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
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService,
        IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService,
        IDatabaseLogService, IDatabaseTransactionsService
    {
        public void AppAdd(App entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Add tracks the whole reachable graph as Added, so the steps below must reset
                // referenced entities before saving.
                cx.Applications.Add(entity);

                if (entity.Publisher != null)
                {
                    // Without resetting to Unchanged, EF would try to insert the existing
                    // publisher as a new row.
                    cx.Entry(entity.Publisher).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                }

                if (entity.Developer != null)
                {
                    cx.Entry(entity.Developer).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                }

                entity.AppExes.ToList().ForEach(x =>
                {
                    if (x.DefaultDeployment != null)
                    {
                        cx.Entry(x.DefaultDeployment).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                    }
                });

                entity.AppExes.ToList().ForEach(x =>
                {
                    // Only the targets of the link rows are reset. The link rows themselves stay
                    // Added, including task links, which reach the context only through the graph.
                    x.Deployments.Where(d => d.Deployment != null).ToList().ForEach(d => { cx.Entry(d.Deployment).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged; });
                    x.PersonalFiles.Where(d => d.PersonalFile != null).ToList().ForEach(d => cx.Entry(d.PersonalFile).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged);
                    x.Licenses.Where(d => d.License != null).ToList().ForEach(d => cx.Entry(d.License).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged);
                    x.Tasks.Where(d => d.TaskBase != null).ToList().ForEach(d => cx.Entry(d.TaskBase).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged);

                    cx.AppExeDeployment.AddRange(x.Deployments);
                    cx.AppExePersonalFiles.AddRange(x.PersonalFiles);
                    cx.AppExeLicense.AddRange(x.Licenses);
                });

                // The group ids are read into a list before any AppGroupApp row is added. If the
                // table has no groups, no links are created.
                foreach (var appGroupId in cx.AppGroups.Select(appGroup => appGroup.Id).ToList())
                {
                    cx.AppGroupApp.Add(new AppGroupApp { App = entity, AppGroupId = appGroupId });
                }

                entity.IgnoreCreatedUpdate = true;
                // A CreatedTime left at a sentinel is replaced with now. A default DateTime equals
                // DateTime.MinValue, so an unset value gets InternalDate.Now.
                entity.CreatedTime = (entity.CreatedTime == DateTime.MinValue || entity.CreatedTime == DateTime.MaxValue) ? InternalDate.Now : entity.CreatedTime;
                cx.SaveChanges();
            }

            // This runs after the save has completed and the context is disposed, so it uses the
            // Id the entity holds after saving.
            AppShareAdd(entity.Id);
        }
    }
}
