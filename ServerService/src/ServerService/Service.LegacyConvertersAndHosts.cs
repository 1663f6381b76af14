/*
 * Turns data-layer entities into the shared-library models used elsewhere (app profiles, tasks,
 * security profiles, mappings, plugin settings, variables, log records), adds up app ratings,
 * builds a license report, and answers host queries. Changes to AppGroup or AppGroupApp entities
 * reach the two change hooks, which rebuild the whole app profile list and hand it to
 * AsyncSetAppProfilesList. Each host query opens its own short-lived non-proxy context, reads the
 * results into memory and disposes the context before returning. HostAdd saves a new host before
 * it sets the host's properties and raises an Added host event. The lazily created PropertiesStore
 * dictionary is shared state, created under HOST_OP_LOCK.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting.Reports.Applications;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using TransformLib;
using Host = Gizmo.DAL.Entities.Host;
using HostPropertyType = SharedLib.HostPropertyType;

namespace ServerService
{
    /// <summary>
    /// Represents the default service.
    /// </summary>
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
        #region Public

        /// <summary>
        /// Builds the report from the filter: the license code is mapped through FromLicenseCode,
        /// and the per-host part comes from GetAppOperationHostReport for the chosen hosts and tick
        /// range.
        /// </summary>
        public async Task<LicensesReportDTO> GetLicensesReportAsync(LicensesReportFilterDTO filters)
        {
            // The report date is the server's local time when the report is built, not a value
            // taken from the filter.
            var date = DateTime.Now;
            var historyReport = new LicensesReportDTO
            {
                License = FromLicenseCode(filters.HostLicense),
                LicenseType = filters.HostLicense,
                Date = date,
                HostsReports = await GetAppOperationHostReport(filters.SelectedHostIds, filters.StartDateTicks, filters.EndDateTicks)
            };

            return historyReport;
        }

        public async Task<LicenseReportDTO> GetLicenseReportAsync(LicenseReportFilterDTO filters)
        {
            return new LicenseReportDTO();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Double-checked lazy creation. The outer null check skips the lock once the store exists.
        /// The ??= inside the lock means that if two threads both see null, only the first one
        /// creates the dictionary.
        /// </summary>
        private Dictionary<int, Dictionary<HostPropertyType, object>> PropertiesStore
        {
            get
            {
                if (_hostPropertiesStore is null)
                {
                    lock (HOST_OP_LOCK)
                    {
                        _hostPropertiesStore ??= new();
                    }
                }

                return _hostPropertiesStore;
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Only AppGroup and AppGroupApp changes do anything here; every other entity type is
        /// ignored. The full profile list is rebuilt from AppGroupGet rather than patched.
        /// </summary>
        private void OnEntityAddedOrUpdated<T>(T entity)
        {
            if (entity is Gizmo.DAL.Entities.AppGroup || entity is Gizmo.DAL.Entities.AppGroupApp)
            {
                var things = AppProfileLegacyGet();

                AsyncSetAppProfilesList(things);
            }
        }

        /// <summary>
        /// Matches the add/update hook, so a removal pushes the same freshly rebuilt profile list.
        /// </summary>
        private void OnEntityRemoved<T>(T entity)
        {
            if (entity is Gizmo.DAL.Entities.AppGroup || entity is Gizmo.DAL.Entities.AppGroupApp)
            {
                var things = AppProfileLegacyGet();

                AsyncSetAppProfilesList(things);
            }
        }

        private List<SharedLib.Applications.IAppProfile> AppProfileLegacyGet()
        {
            // The Cast is needed because Convert returns the concrete AppProfile, while the list
            // must be typed as IAppProfile.
            return AppGroupGet().Select(x => Convert(x)).Cast<SharedLib.Applications.IAppProfile>().ToList();
        }

        private List<SharedLib.Management.ISecurityProfile> SecurityProfileLegacyGet()
        {
            return SecurityProfileGet().Select(x => Convert(x)).ToList<SharedLib.Management.ISecurityProfile>();
        }

        internal SharedLib.Applications.Rating AppRatingLegacyGet(int appId, int userId = 0)
        {
            // With a nonzero appId, the filter and the grouping by AppId leave at most one entry,
            // so SingleOrDefault returns that rating or the type's default when there are no
            // ratings.
            return AppRatingsLegacyGet(appId, userId).Select(x => x.Value).SingleOrDefault();
        }

        /// <summary>
        /// A zero appId or userId means that filter is not applied, so AppRatingsLegacyGet() with
        /// no arguments covers all apps and users.
        /// </summary>
        internal Dictionary<int, SharedLib.Applications.Rating> AppRatingsLegacyGet(int appId = 0, int userId = 0)
        {
            var filters = new List<Filter>();

            if (appId != 0)
            {
                filters.Add(new Filter(nameof(AppRating.AppId), appId, Op.Equals));
            }

            if (userId != 0)
            {
                filters.Add(new Filter(nameof(AppRating.UserId), userId, Op.Equals));
            }

            // Ratings are grouped per app. The dictionary key is the AppId, and each value
            // summarizes that app's ratings.
            var groups = AppRatingGet(filters).GroupBy(x => x.AppId);

            if (userId != 0)
            {
                // When a user is given, the rating value is the plain sum of that user's values
                // for the app, along with the count and the newest rating date.
                return groups.ToDictionary(x => x.Key, y => new SharedLib.Applications.Rating(y.Key, y.Sum(x => x.Value), y.Count(), y.Select(x => x.Date).OrderByDescending(x => x).FirstOrDefault()));
            }

            // Otherwise the value is the mean, rounded to one decimal place. For example, values
            // 4, 5 and 5 give 14 / 3 = 4.67, which rounds to 4.7 with a count of 3. The cast to
            // double stops the division from truncating when the sum is a whole number.
            // OrderByDescending with FirstOrDefault picks the latest date.
            return groups.ToDictionary(x => x.Key, y => new SharedLib.Applications.Rating(y.Key, Math.Round((double)y.Sum(x => x.Value) / y.Count(), 1), y.Count(), y.Select(x => x.Date).OrderByDescending(x => x).FirstOrDefault()));
        }

        /// <summary>
        /// Copies a LogMessage into a Log entity. message.Module is read without a check, so it
        /// must be set.
        /// </summary>
        internal Log Convert(SharedLib.Logging.LogMessage message)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            var log = new Log
            {
                Category = message.Category,
                Exception = message.Exception is null ? null : new() { ExceptionData = Transformation.Serialize(message.Exception) },
                Hostname = message.Host,
                Id = message.ID,
                HostNumber = message.HostNumber,
                Message = message.Message,
                MessageType = message.Type,
                ModuleType = message.Module.ModuleType,
                ModuleVersion = message.Module.ModuleVersion,
                Time = message.Time
            };

            return log;
        }

        #region CONVERT - TO MODELS

        /// <summary>
        /// Profiles holds the ids of the apps in the group. The HashSet collapses any duplicate
        /// AppIds, and entity.Apps must already be loaded.
        /// </summary>
        private SharedLib.Applications.AppProfile Convert(AppGroup entity)
        {
            var profile = new SharedLib.Applications.AppProfile
            {
                Id = entity.Id,
                Name = entity.Name,
                Profiles = new HashSet<int>(entity.Apps.Select(x => x.AppId))
            };

            return profile;
        }

        /// <summary>
        /// Builds the legacy task from the ClientTask first, then lets the TaskBase overload fill
        /// in the fields for the specific task type. entity.TaskBase is read for the name before
        /// that overload's null check runs.
        /// </summary>
        private SharedLib.Tasks.Task Convert(ClientTask entity)
        {
            ThrowIfEntityNull(entity);

            var task = new SharedLib.Tasks.Task
            {
                ID = entity.Id,
                TaskName = entity.TaskBase.Name,
                Activation = entity.Activation
            };

            // A disabled task is reported with activation None, whatever activation is stored.
            if (!entity.IsEnabled)
            {
                task.Activation = SharedLib.ActivationType.None;
            }

            Convert(task, entity.TaskBase);

            return task;
        }

        /// <summary>
        /// Fills in the task by the source's runtime type. A TaskBase of a type not listed here
        /// leaves TaskType and the other fields unchanged. The legacy model reuses its fields:
        /// option flags are stored in CreateNoWindow and WaitForTermination.
        /// </summary>
        private void Convert(SharedLib.Tasks.Task newTask, TaskBase source)
        {
            if (newTask is null)
            {
                throw new ArgumentNullException(nameof(newTask));
            }

            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (source is TaskJunction)
            {
                newTask.TaskType = SharedLib.TaskType.Junction;
                var entity = source as TaskJunction;
                // For a junction, the destination goes into WorkingDirectory and the source
                // directory into Data. The CreateOnServerStart flag is carried in CreateNoWindow.
                newTask.StartInfo.WorkingDirectory = entity.DestinationDirectory;
                newTask.Data = entity.SourceDirectory;
                newTask.StartInfo.CreateNoWindow = entity.Options.HasFlag(SharedLib.TaskJunctionOptionType.CreateOnServerStart);
            }
            else if (source is TaskProcess)
            {
                newTask.TaskType = SharedLib.TaskType.Process;
                var entity = source as TaskProcess;
                newTask.StartInfo.Arguments = entity.Arguments;
                newTask.StartInfo.FileName = entity.FileName;
                newTask.StartInfo.WaitForTermination = entity.ProcessOptions.HasFlag(SharedLib.TaskProcessOptionType.WaitToFinish);
                newTask.StartInfo.CreateNoWindow = entity.ProcessOptions.HasFlag(SharedLib.TaskProcessOptionType.CreateOnServerStart);
                newTask.StartInfo.Password = entity.Password;
                newTask.StartInfo.Username = entity.Username;
                newTask.StartInfo.WorkingDirectory = entity.WorkingDirectory;
            }
            else if (source is TaskScript)
            {
                newTask.TaskType = SharedLib.TaskType.Script;
                var entity = source as TaskScript;
                newTask.ScriptType = entity.ScriptType;
                newTask.Data = entity.Data;
                newTask.StartInfo.WaitForTermination = entity.ProcessOptions.HasFlag(SharedLib.TaskProcessOptionType.WaitToFinish);
                newTask.StartInfo.CreateNoWindow = entity.ProcessOptions.HasFlag(SharedLib.TaskProcessOptionType.CreateOnServerStart);
            }
            else if (source is TaskNotification)
            {
                newTask.TaskType = SharedLib.TaskType.Notification;
                var entity = source as TaskNotification;
                // A notification's title replaces the TaskName set from TaskBase.Name, and its
                // ReplaceExist flag is carried in WaitForTermination.
                newTask.TaskName = entity.Title;
                newTask.Data = entity.Message;
                newTask.StartInfo.WaitForTermination = entity.NotificationOptions.HasFlag(SharedLib.TaskNotificationOptionType.ReplaceExist);
            }
        }

        /// <summary>
        /// Copies the profile together with its policies and restrictions into lists typed by their
        /// interfaces. entity.Policies and entity.Restrictions must be loaded.
        /// </summary>
        private SharedLib.SecurityProfile Convert(SecurityProfile entity)
        {
            ThrowIfEntityNull(entity);

            var pf = new SharedLib.SecurityProfile
            {
                Id = entity.Id,
                Name = entity.Name,
                DisabledDrives = entity.DisabledDrives
            };

            pf.Policies = entity.Policies.Select(x =>
            {
                var policy = new SharedLib.SecurityPolicy
                {
                    Id = x.Id,
                    ProfileId = x.SecurityProfileId,
                    Type = x.Type
                };

                return policy;
            }).ToList<SharedLib.ISecurityPolicy>();

            pf.Restrictions = entity.Restrictions.Select(x =>
            {
                var r = new SharedLib.Restriction()
                {
                    Id = x.Id,
                    ProfileId = x.SecurityProfileId,
                    Parameter = x.Parameter,
                    Type = x.Type
                };

                return r;
            }).ToList<SharedLib.IRestriction>();

            return pf;
        }

        private BelvaZo.Core.MappingsConfiguration Convert(Mapping entity)
        {
            ThrowIfEntityNull(entity);

            return new BelvaZo.Core.MappingsConfiguration()
            {
                Label = entity.Label,
                SourcePath = entity.Source,
                MountPoint = entity.MountPoint,
                Type = (BelvaZo.MountPointType)entity.Type,
                VolumeSize = entity.Size,
                Username = entity.Username,
                Password = entity.Password,
                DirectAccess = entity.Options.HasFlag(BelvaZo.MappingFlags.DirectAccess),
                ReadOnly = entity.Options.HasFlag(BelvaZo.MappingFlags.ReadOnly),
                UseCredentials = entity.Options.HasFlag(BelvaZo.MappingFlags.UseCredentials)
            };
        }

        private SharedLib.Plugins.PluginConfiguration Convert(PluginLibrary entity)
        {
            ThrowIfEntityNull(entity);

            // The plugin's enabled state becomes the Load flag.
            return new SharedLib.Plugins.PluginConfiguration
            {
                FileName = entity.FileName,
                Scope = entity.Scope,
                Load = entity.IsEnabled
            };
        }

        private SharedLib.Management.Variable Convert(Variable entity)
        {
            var v = new SharedLib.Management.Variable
            {
                ID = entity.Id,
                Name = entity.Name,
                Scope = entity.Scope,
                Value = entity.Value
            };

            return v;
        }

        #endregion

        #endregion

        #region IDBRepository

        public IEnumerable<T> HostGet<T>() where T : Host
        {
            // Each query uses its own context, which is disposed when the method returns. ToList
            // runs the query before that happens, so callers get plain in-memory lists.
            using var dbc = GetDbNonProxyContext();

            return dbc.Hosts.AsNoTracking().OfType<T>().ToList();
        }

        public IEnumerable<Host> HostGet()
        {
            using var dbc = GetDbNonProxyContext();

            // Devices are loaded with each host so that callers can read them after the context is
            // gone.
            return dbc.Hosts.AsNoTracking().Include(x => x.Devices).ToList();
        }

        public T HostGet<T>(int entityId) where T: Host
        {
            using var dbc = GetDbNonProxyContext();

            // Returns null when no host of type T has this id.
            var entity = dbc.Hosts.AsNoTracking().OfType<T>().Where(x => x.Id == entityId).SingleOrDefault();

            return entity;
        }

        public Host HostGet(int entityId)
        {
            using var dbc = GetDbNonProxyContext();

            // Unlike the other lookups, Find goes through change tracking, checking the context's
            // local cache before querying the database; that context is disposed on return.
            return dbc.Hosts.Find(entityId);
        }

        public HostComputer HostComputerGetByMAC(string macAddress)
        {
            if (macAddress is null)
            {
                throw new ArgumentNullException(nameof(macAddress));
            }

            using var dbc = GetDbNonProxyContext();

            // The MAC match ignores case because both sides are lowercased. SingleOrDefault throws
            // if more than one computer matches.
            return dbc.HostComputers.AsNoTracking().Where(x => x.MACAddress.ToLower() == macAddress.ToLower()).SingleOrDefault();
        }

        public IEnumerable<Host> HostGetByNumber(int hostNumber)
        {
            using var dbc = GetDbNonProxyContext();

            // Returns every host with this number, since the query does not assume the number is
            // unique.
            return dbc.Hosts.AsNoTracking().Where(x =>  x.Number == hostNumber).ToList();
        }

        public int HostGetNextNumber()
        {
            using var dbc = GetDbNonProxyContext();

            // Returns the highest existing number plus one. Numbers 3, 7 and 5 give 8, and an
            // empty table gives 0 + 1 = 1.
            return dbc.Hosts.Select(x => x.Number).OrderByDescending(number => number).FirstOrDefault() + 1;
        }

        public void HostAdd(Host entity)
        {
            ThrowIfEntityNull(entity);

            // A host added without a Guid is given a new one before saving.
            if (entity.Guid == Guid.Empty)
            {
                entity.Guid = Guid.NewGuid();
            }

            using var dbc = GetDbNonProxyContext();

            dbc.Hosts.Add(entity);

            // Saving happens first, so the entity holds its stored Id before HostSetProperties and
            // the Added event use it.
            var changes = dbc.SaveChanges();

            var properties = HostSetProperties(entity);

            // The event args carry both the saved entity and the properties returned by
            // HostSetProperties.
            RaiseHostEvent(new HostIdEventArgs(entity.Id, SharedLib.HostEventType.Added, new object[] { entity, properties }));
        }

        #endregion
    }
}
