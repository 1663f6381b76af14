/*
 * Reads and writes deployment records, and the links between app executables and personal files,
 * through Entity Framework contexts. Each method opens its own context in a using block that is
 * disposed before the method returns, so query results are materialized with ToList or
 * ToDictionary inside the block. Reads and updates use GetDbNonProxyContext, while add and remove
 * use GetDbContext. Removing a deployment first clears its references from executables before the
 * row itself is deleted.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
namespace ServerService
{
    public partial class Service : IDBRepository, IGizmoServiceLog, IUserService, ISettingsService, IReportsService, IBackupService, IConfigurableService, IGizmoService
    {
        /// <summary>
        /// returns a dictionary of personal file id to the set of source paths of that personal file
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, HashSet<string>> AppExePersonalFilePathsGet()
        {
            // Keyed by personal file id; the value sets merge the expanded paths of one personal
            // file across every executable and application that uses it.
            var dictionary = new Dictionary<int, HashSet<string>>();

            //
            // get our data
            //
            using (var dbc = GetDbNonProxyContext())
            {
                //
                // load our app structure tree
                //
                var appsHeirarchly = dbc.Applications.Select(app => new { app.Title, Publisher = app.Publisher.Name, Developer = app.Developer.Name, Executables = app.AppExes.Select(appExe => new { EntrySource = appExe.DefaultDeployment.Source, EntryDestination = appExe.DefaultDeployment.Destination, PersonalFiles = appExe.PersonalFiles.Where(puf => puf.PersonalFile.Type == PersonalUserFileType.Registered).Select(puf => new { puf.PersonalFileId, puf.PersonalFile.Source }) }) }).ToList();

                //
                // build result
                //
                foreach (var application in appsHeirarchly)
                {
                    foreach (var applicationExecutable in application.Executables)
                    {
                        // The same personal file can appear under many executables, and its
                        // expanded path can differ for each application.
                        foreach (var personalFile in applicationExecutable.PersonalFiles)
                        {
                            //
                            // (1) each profile has a unique id, some with multiple paths
                            //
                            HashSet<string> set;
                            // The set is created before the source is checked, so an id whose
                            // source is blank still appears in the result with an empty set.
                            if (!dictionary.TryGetValue(personalFile.PersonalFileId, out set))
                            {
                                set = new HashSet<string>();
                                dictionary.Add(personalFile.PersonalFileId, set);
                            }

                            //
                            // (2) process the sources
                            //
                            string source = personalFile.Source;
                            if (!string.IsNullOrWhiteSpace(source))
                            {
                                //
                                // replace embedded variables with the application values
                                //
                                source = source.Replace("%ENTRYPUBLISHER%", application.Publisher ?? string.Empty, System.StringComparison.InvariantCultureIgnoreCase);
                                // Placeholders are matched case-insensitively, and a null
                                // publisher, developer or title becomes an empty string.
                                source = source.Replace("%ENTRYDEVELOPER%", application.Developer ?? string.Empty, System.StringComparison.InvariantCultureIgnoreCase);
                                // For example, a source of %EntryTitle%\Saves for an application
                                // titled Game becomes Game\Saves.
                                source = source.Replace("%ENTRYTITLE%", application.Title ?? string.Empty, System.StringComparison.InvariantCultureIgnoreCase);

                                // Identical expanded paths from different applications collapse
                                // into one entry.
                                set.Add(source);
                            }
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// returns a dictionary of app executable ids to the ids of their personal files that are marked with the activation type
        /// </summary>
        /// <param name="activation"></param>
        /// <returns></returns>
        public Dictionary<int, HashSet<int>> AppExePersonalFileGetByActivation(PersonalFileActivationType activation)
        {
            using (var dbc = GetDbNonProxyContext())
            {
                // HasFlag matches any personal file whose activation includes the given flag.
                // Executables with no matching files are absent from the dictionary rather than
                // mapped to an empty set.
                return dbc.AppExePersonalFiles.Where(ep => ep.PersonalFile.Activation.HasFlag(activation)).GroupBy(ep => ep.AppExeId).ToDictionary(group => group.Key, group => new HashSet<int>(group.Select(puf => puf.PersonalFileId)));
            }
        }

        #region Deployments
        public IEnumerable<Deployment> DeploymentGet()
        {
            using (var dbc = GetDbNonProxyContext())
            {
                // The list is built before the context is disposed. AsNoTracking means the
                // returned deployments are not tracked by that context.
                return dbc.Deployments.AsNoTracking().OrderBy(x => x.Name).ToList();
            }
        }

        public Deployment DeploymentGet(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // Find yields null when no deployment has this id. The other lookups in this class
                // use DemandFind instead.
                return context.Deployments.Find(entityId);
            }
        }

        public void DeploymentAdd(Deployment entity)
        {
            #region Validation

            // The null check runs before any context is opened.
            ThrowIfEntityNull(entity);
            #endregion

            using (var context = GetDbContext())
            {
                context.Deployments.Add(entity);
                context.SaveChanges();
            }
        }

        public void DeploymentUpdate(Deployment entity)
        {
            #region Validation

            ThrowIfEntityNull(entity);
            #endregion

            using (var context = GetDbNonProxyContext())
            {
                // Attaching and then marking the entry as Modified makes SaveChanges write every
                // property of the passed entity, including ones the caller left unchanged.
                context.Deployments.Attach(entity);
                context.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// removes a deployment, clearing it as default deployment of app executables and removing its app executable links
        /// </summary>
        /// <param name="entityId"></param>
        public void DeploymentRemove(int entityId)
        {
            using (var context = GetDbContext())
            {
                var entity = context.DemandFind<Deployment>(entityId);

                // Executables that use this deployment as their default have that reference set to
                // null, so none of them keeps pointing at the deleted row.
                foreach (var x in entity.DefaultedAppExes)
                {
                    x.DefaultDeployment = null;
                }

                // Clearing the collection removes the links between executables and this
                // deployment before the deployment itself is removed.
                entity.DependentAppExes.Clear();

                context.Deployments.Remove(entity);
                context.SaveChanges();
            }
        }

        public IEnumerable<App> DeploymentGetDependentApp(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // The result is discarded; the call is made only for its lookup of the id.
                context.DemandFind<Deployment>(entityId);

                // Distinct is needed because several executables of one application can link to
                // the same deployment. The results are ordered by application title.
                return context.AppExeDeployment.Where(x => x.DeploymentId == entityId).Select(x => x.AppExe.App).Distinct().OrderBy(x => x.Title).ToList();
            }
        }

        public IEnumerable<Deployment> DeploymentGetByAppExe(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                context.DemandFind<AppExe>(entityId);

                // No ordering is applied, so the order is whatever the database returns.
                return context.AppExeDeployment.Where(x => x.AppExeId == entityId).Select(x => x.Deployment).ToList();
            }
        }
        #endregion
    }
}
