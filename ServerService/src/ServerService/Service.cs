/*
 * Manages the links between an application executable and its personal files, deployments, tasks
 * and licenses, reading and changing them in the database. Each method opens its own context from
 * GetDbNonProxyContext and disposes it when the using block ends, so no tracked entities outlive a
 * call. Most methods load the executable with one collection through Include, check the requested
 * link in memory, change it and call SaveChangesAsync. The update methods instead look up the link
 * row by its two ids. Missing executables, missing links and duplicate links are reported through
 * EntityNotFoundException, EntityNotReferencedException and EntityAlreadyReferencedException.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using System.Resources;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.DAL.Contexts;
using Gizmo.DAL;
using Gizmo.Server.Exceptions;

namespace ServerService {
    public partial class Service :
        IApplicationExecutablesRepository,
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
        #region IApplicationExecutablesRepository implementation

        /// <summary>
        /// Sets a new UseOrder on one existing executable-to-personal-file link; no other field of
        /// the link is touched.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationExecutablePersonalFileAsync(ApplicationExecutablePersonalFileModelUpdate personalFile)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // The link is found by the executable id and the personal file id together, so the
                // same file attached to another executable is never matched.
                var query = cx.AppExePersonalFiles.Where(a => a.AppExeId == personalFile.ApplicationExecutableId && a.PersonalFileId == personalFile.PersonalFileId);

                AppExePersonalFile personalFileEntity = await query.FirstOrDefaultAsync();
                // A missing link is reported with the personal file id only, not the executable
                // id, even when it is the executable that does not exist.
                if (personalFileEntity == null)
                {
                    throw new EntityNotFoundException(personalFile.PersonalFileId, typeof(ApplicationExecutablePersonalFileModel));
                }

                personalFileEntity.UseOrder = personalFile.UseOrder;

                // The loaded entity is tracked by this context, so saving writes only the changed
                // UseOrder.
                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Detaches personal file personalFileId from executable id, checking both that the
        /// executable exists and that the file is linked to it.
        /// </summary>
        public async Task<DeleteResult> DeleteApplicationExecutablePersonalFileAsync(int id, int personalFileId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Include loads the PersonalFiles collection, which the in-memory search below
                // depends on.
                var query = cx.AppExes.Include(a => a.PersonalFiles)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // The search runs over the already loaded collection, not as a database query.
                AppExePersonalFile applicationExecutablePersonalFileEntity = applicationExecutableEntity.PersonalFiles.Where(a => a.PersonalFileId == personalFileId)
                    .FirstOrDefault();
                if (applicationExecutablePersonalFileEntity == null)
                {
                    // This case is distinct from not-found: the executable exists but has no link
                    // to this file.
                    throw new EntityNotReferencedException<ApplicationPersonalFileModel, ApplicationExecutableModel>(personalFileId, id);
                }

                // The link is removed from the executable's tracked collection, and
                // SaveChangesAsync then writes the change.
                applicationExecutableEntity.PersonalFiles.Remove(applicationExecutablePersonalFileEntity);

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Lists the deployment links of one executable; an existing executable with no deployments
        /// yields an empty sequence, not an exception.
        /// </summary>
        public async Task<IEnumerable<ApplicationExecutableDeploymentModel>> GetApplicationExecutableDeploymentsAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Deployments)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // The projection is deferred and runs when the caller enumerates it, over the
                // collection Include already loaded, so it does not need the disposed context.
                return applicationExecutableEntity.Deployments.Select(a => new ApplicationExecutableDeploymentModel()
                {
                    ApplicationExecutableId = a.AppExeId,
                    DeploymentId = a.DeploymentId,
                    UseOrder = a.UseOrder,
                });
            }
        }

        /// <summary>
        /// Links deployment deployment.DeploymentId to executable id with the given UseOrder,
        /// rejecting a deployment that is already linked.
        /// </summary>
        public async Task<CreateResult> CreateApplicationExecutableDeploymentAsync(int id, ApplicationExecutableDeploymentModelCreate deployment)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Deployments)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // The duplicate check looks at the loaded Deployments collection; for example, if
                // deployment 7 is already linked to executable 3, a second request for 7 on 3
                // throws before anything is added.
                if (applicationExecutableEntity.Deployments.Where(a => a.DeploymentId == deployment.DeploymentId).Count() > 0)
                {
                    throw new EntityAlreadyReferencedException<ApplicationDeploymentModel, ApplicationExecutableModel>(deployment.DeploymentId, id);
                }

                // AppExeId is set from the route id rather than taken from the model, so the new
                // link always belongs to the loaded executable.
                AppExeDeployment applicationExecutableDeploymentEntity = new();
                applicationExecutableDeploymentEntity.AppExeId = id;
                applicationExecutableDeploymentEntity.DeploymentId = deployment.DeploymentId;
                applicationExecutableDeploymentEntity.UseOrder = deployment.UseOrder;

                applicationExecutableEntity.Deployments.Add(applicationExecutableDeploymentEntity);

                await cx.SaveChangesAsync();

                // A link row has no id of its own here, so the result carries the deployment id;
                // linking deployment 7 to executable 3 returns Id 7.
                return new CreateResult() { Id = applicationExecutableDeploymentEntity.DeploymentId };
            }
        }

        /// <summary>
        /// Sets a new UseOrder on one existing executable-to-deployment link, located by both ids
        /// in the model.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationExecutableDeploymentAsync(ApplicationExecutableDeploymentModelUpdate deployment)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Querying the link set directly avoids loading the parent executable.
                var query = cx.AppExeDeployment.Where(a => a.AppExeId == deployment.ApplicationExecutableId && a.DeploymentId == deployment.DeploymentId);

                AppExeDeployment deploymentEntity = await query.FirstOrDefaultAsync();
                if (deploymentEntity == null)
                {
                    // As with personal files, only the deployment id is reported when the link is
                    // missing.
                    throw new EntityNotFoundException(deployment.DeploymentId, typeof(ApplicationExecutableDeploymentModel));
                }

                deploymentEntity.UseOrder = deployment.UseOrder;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Detaches deployment deploymentId from executable id, with the same not-found and
        /// not-referenced checks as the personal file case.
        /// </summary>
        public async Task<DeleteResult> DeleteApplicationExecutableDeploymentAsync(int id, int deploymentId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Deployments)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                AppExeDeployment applicationExecutableDeploymentEntity = applicationExecutableEntity.Deployments.Where(a => a.DeploymentId == deploymentId)
                    .FirstOrDefault();
                if (applicationExecutableDeploymentEntity == null)
                {
                    throw new EntityNotReferencedException<ApplicationDeploymentModel, ApplicationExecutableModel>(deploymentId, id);
                }

                // Removal goes through the executable's loaded Deployments collection, which
                // Include filled above.
                applicationExecutableEntity.Deployments.Remove(applicationExecutableDeploymentEntity);

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Lists the task links of one executable, turning the stored Activation flag set back into
        /// four separate booleans.
        /// </summary>
        public async Task<IEnumerable<ApplicationExecutableTaskModel>> GetApplicationExecutableTasksAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Tasks)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // Each boolean comes from HasFlag on the combined value; for example, Activation
                // equal to PreLaunch | PostTermination gives PreLaunch and PostTermination true
                // and PreDeploy and PreLicenseManagement false.
                return applicationExecutableEntity.Tasks.Select(a => new ApplicationExecutableTaskModel()
                {
                    ApplicationExecutableId = a.AppExeId,
                    TaskId = a.TaskBaseId,
                    PreLaunch = a.Activation.HasFlag(ExecutableTaskActivationType.PreLaunch),
                    PreDeploy = a.Activation.HasFlag(ExecutableTaskActivationType.PreDeploy),
                    PostTermination = a.Activation.HasFlag(ExecutableTaskActivationType.PostTermination),
                    PreLicenseManagement = a.Activation.HasFlag(ExecutableTaskActivationType.PreLicenseManagement),
                    UseOrder = a.UseOrder,
                    IsEnabled = a.IsEnabled
                });
            }
        }

        /// <summary>
        /// Links task task.TaskId to executable id and builds the Activation flag set from the
        /// model's four booleans.
        /// </summary>
        public async Task<CreateResult> CreateApplicationExecutableTaskAsync(int id, ApplicationExecutableTaskModelCreate task)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Tasks)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // A new AppExeTask starts from its default Activation value, and each requested
                // trigger is then ORed in.
                AppExeTask applicationExecutableTaskEntity = new AppExeTask();
                applicationExecutableTaskEntity.AppExeId = id;
                applicationExecutableTaskEntity.TaskBaseId = task.TaskId;
                // Each true boolean adds its own flag, so PreLaunch and PreDeploy both true give
                // PreLaunch | PreDeploy, and all four false leave the default value.
                if (task.PreLaunch) applicationExecutableTaskEntity.Activation |= ExecutableTaskActivationType.PreLaunch;
                if (task.PreDeploy) applicationExecutableTaskEntity.Activation |= ExecutableTaskActivationType.PreDeploy;
                if (task.PostTermination) applicationExecutableTaskEntity.Activation |= ExecutableTaskActivationType.PostTermination;
                if (task.PreLicenseManagement) applicationExecutableTaskEntity.Activation |= ExecutableTaskActivationType.PreLicenseManagement;
                applicationExecutableTaskEntity.UseOrder = task.UseOrder;
                applicationExecutableTaskEntity.IsEnabled = task.IsEnabled;

                applicationExecutableEntity.Tasks.Add(applicationExecutableTaskEntity);

                await cx.SaveChangesAsync();

                // As with deployments, the result carries the linked task id rather than an id of
                // the link row.
                return new CreateResult() { Id = applicationExecutableTaskEntity.TaskBaseId };
            }
        }

        /// <summary>
        /// Replaces the activation triggers, UseOrder and IsEnabled of one existing
        /// executable-to-task link, located by both ids.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationExecutableTaskAsync(ApplicationExecutableTaskModelUpdate task)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExeTasks.Where(a => a.AppExeId == task.ApplicationExecutableId && a.TaskBaseId == task.TaskId);

                AppExeTask taskEntity = await query.FirstOrDefaultAsync();
                if (taskEntity == null)
                {
                    throw new EntityNotFoundException(task.TaskId, typeof(ApplicationExecutableTaskModel));
                }

                // Activation is cleared first so that a trigger set to false in the model is
                // actually removed; without this reset, flags from the earlier value would survive
                // the ORs below.
                taskEntity.Activation = ExecutableTaskActivationType.None;
                if (task.PreLaunch) taskEntity.Activation |= ExecutableTaskActivationType.PreLaunch;
                if (task.PreDeploy) taskEntity.Activation |= ExecutableTaskActivationType.PreDeploy;
                if (task.PostTermination) taskEntity.Activation |= ExecutableTaskActivationType.PostTermination;
                if (task.PreLicenseManagement) taskEntity.Activation |= ExecutableTaskActivationType.PreLicenseManagement;
                taskEntity.UseOrder = task.UseOrder;
                taskEntity.IsEnabled = task.IsEnabled;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Removes task taskId from executable id after checking that the executable exists and the
        /// task is linked to it.
        /// </summary>
        public async Task<DeleteResult> DeleteApplicationExecutableTaskAsync(int id, int taskId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Tasks)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                AppExeTask applicationExecutableTaskEntity = applicationExecutableEntity.Tasks.Where(a => a.TaskBaseId == taskId)
                    .FirstOrDefault();
                if (applicationExecutableTaskEntity == null)
                {
                    throw new EntityNotReferencedException<ApplicationTaskModel, ApplicationExecutableModel>(taskId, id);
                }

                // Unlike the personal file and deployment deletes, the link is removed through the
                // AppExeTasks set, which marks that entity for deletion when SaveChangesAsync
                // runs.
                cx.AppExeTasks.Remove(applicationExecutableTaskEntity);

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Lists the license links of one executable with their UseOrder; an executable with no
        /// licenses yields an empty sequence.
        /// </summary>
        public async Task<IEnumerable<ApplicationExecutableLicenseModel>> GetApplicationExecutableLicensesAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Licenses)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // The deferred projection reads only the Licenses collection loaded by Include.
                return applicationExecutableEntity.Licenses.Select(a => new ApplicationExecutableLicenseModel()
                {
                    ApplicationExecutableId = a.AppExeId,
                    LicenseId = a.LicenseId,
                    UseOrder = a.UseOrder,
                });
            }
        }

        /// <summary>
        /// Links license license.LicenseId to executable id with the given UseOrder, refusing a
        /// license that is already linked.
        /// </summary>
        public async Task<CreateResult> CreateApplicationExecutableLicenseAsync(int id, ApplicationExecutableLicenseModelCreate license)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var query = cx.AppExes.Include(a => a.Licenses)
                    .Where(a => a.Id == id);

                AppExe applicationExecutableEntity = await query.FirstOrDefaultAsync();
                if (applicationExecutableEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // The duplicate test runs over the loaded Licenses collection, so it sees every
                // link the executable had when it was read.
                if (applicationExecutableEntity.Licenses.Where(a => a.LicenseId == license.LicenseId).Count() > 0)
                {
                    throw new EntityAlreadyReferencedException<ApplicationLicenseModel, ApplicationExecutableModel>(license.LicenseId, id);
                }

                AppExeLicense applicationExecutableLicenseEntity = new();
                applicationExecutableLicenseEntity.AppExeId = id;
                applicationExecutableLicenseEntity.LicenseId = license.LicenseId;
                applicationExecutableLicenseEntity.UseOrder = license.UseOrder;

                applicationExecutableEntity.Licenses.Add(applicationExecutableLicenseEntity);

                await cx.SaveChangesAsync();

                // The returned Id is the license id, matching how deployment and task creates
                // report their result.
                return new CreateResult() { Id = applicationExecutableLicenseEntity.LicenseId };
            }
        }

        #endregion // IApplicationExecutablesRepository implementation
    }
}
