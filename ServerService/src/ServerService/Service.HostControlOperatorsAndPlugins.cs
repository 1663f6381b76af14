/*
 * Handles host state changes, host power scripts, operator accounts, plugin loading, assembly
 * resolution, localized resources and shift summary reports for the service. Power and session
 * actions run batch files from SETTINGS_BATCH_PATH through GetProcessForBatch, which strips shell
 * metacharacters from every argument and joins the arguments with spaces. Operator and report
 * methods each open a short-lived non-proxy database context, and updates attach detached entities
 * and mark their state before one SaveChanges. Plugin start-up first syncs the PluginLibraries
 * table with the DLL files on disk, then loads the enabled server-scope libraries. It then
 * composes them together with this assembly into a MEF container that fills the Import properties
 * declared here, and OnDeInitPlugins disposes that container.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Reports;
using Gizmo.Server.Services.Repositories;
using HDMIDevice;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SharedLib;
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Pushes the new security state to the host's dispatcher when one is returned, then stores
        /// it as a host property either way, so an offline host still gets the stored value.
        /// </summary>
        public void HostSetSecurityState(int hostId, bool state)
        {
            var dispatcher = HostGetDispatcher(hostId);
            dispatcher?.SetSecurityState(state);

            HostSetProperty(hostId, HostPropertyType.SecurityState, state);
        }

        /// <summary>
        /// Same two steps as HostSetSecurityState, for maintenance mode: a live push when a
        /// dispatcher exists, then a stored property.
        /// </summary>
        public void HostSetMaintenanceState(int hostId, bool state)
        {
            var dispatcher = HostGetDispatcher(hostId);
            dispatcher?.SetMaintenanceState(state);

            HostSetProperty(hostId, HostPropertyType.Maintenance, state);
        }

        /// <summary>
        /// The power-on script runs if the general ExecuteBatchFilesOnComputers setting is on, or
        /// if the host found is a HostEndpoint. With the setting off, only endpoint hosts trigger
        /// it. The script gets the host Number, not the database id.
        /// </summary>
        public void HostEndpointTurnOn(int hostEndpointId)
        {
            var executeBatchOnHostComputer = Configuration.Service.General.ExecuteBatchFilesOnComputers;
            using var context = GetDbNonProxyContext();
            var hostEndpoint = context.DemandFind<Gizmo.DAL.Entities.Host>(hostEndpointId);
            if (executeBatchOnHostComputer || (hostEndpoint is HostEndpoint))
            {
                ExecutePowerONBatch(hostEndpoint.Number);
            }
        }

        /// <summary>
        /// Mirrors HostEndpointTurnOn with the PowerOff.bat script and the same setting-or-endpoint
        /// condition.
        /// </summary>
        public void HostEndpointTurnOff(int hostEndpointId)
        {
            var executeBatchOnHostComputer = Configuration.Service.General.ExecuteBatchFilesOnComputers;
            using var context = GetDbNonProxyContext();
            var hostEndpoint = context.DemandFind<Gizmo.DAL.Entities.Host>(hostEndpointId);
            if (executeBatchOnHostComputer || (hostEndpoint is HostEndpoint))
            {
                ExecutePowerOFFBatch(hostEndpoint.Number);
            }
        }

        #region Batch and process helpers

        /// <summary>
        /// Does nothing off Windows or when PowerOn.bat is absent. The process is started and not
        /// awaited. Any exception is logged and swallowed, so the caller carries on.
        /// </summary>
        private void ExecutePowerONBatch(int hostNumber)
        {
            try
            {
                if (IsUnderWindows)
                {
                    var FILE_NAME = Path.Combine(SETTINGS_BATCH_PATH, "PowerOn.bat");

                    if (File.Exists(FILE_NAME))
                    {
                        var process = GetProcessForBatch(FILE_NAME, hostNumber.ToString());

                        process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to start power on script.");
            }
        }

        /// <summary>
        /// Same flow as ExecutePowerONBatch, running PowerOff.bat.
        /// </summary>
        private void ExecutePowerOFFBatch(int hostNumber)
        {
            try
            {
                if (IsUnderWindows)
                {
                    var FILE_NAME = Path.Combine(SETTINGS_BATCH_PATH, "PowerOff.bat");

                    if (File.Exists(FILE_NAME))
                    {
                        var process = GetProcessForBatch(FILE_NAME, hostNumber.ToString());

                        process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to start power off script.");
            }
        }

        /// <summary>
        /// Passes host number, one-based slot and user name to UserLogin.bat. Like the power
        /// scripts, it is skipped off Windows or when the file is missing, and failures are only
        /// logged.
        /// </summary>
        private void ExecuteLoginBatch(int hostNumber, int slotNumber, string userName)
        {
            try
            {
                if (IsUnderWindows)
                {

                    var FILE_NAME = Path.Combine(SETTINGS_BATCH_PATH, "UserLogin.bat");
                    // The script receives the slot plus one, so slot 0 is passed as "1".
                    slotNumber++;
                    if (File.Exists(FILE_NAME))
                    {
                        // A null userName makes the ToString call throw, which the catch below
                        // logs, and no script starts.
                        var process = GetProcessForBatch(FILE_NAME, hostNumber.ToString(), slotNumber.ToString(), userName.ToString());

                        process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to start login script.");
            }
        }

        /// <summary>
        /// Same argument layout and slot shift as ExecuteLoginBatch, for UserLogout.bat.
        /// </summary>
        private void ExecuteLogoutBatch(int hostNumber, int slotNumber, string userName)
        {
            try
            {
                if (IsUnderWindows)
                {

                    var FILE_NAME = Path.Combine(SETTINGS_BATCH_PATH, "UserLogout.bat");
                    slotNumber++;
                    if (File.Exists(FILE_NAME))
                    {
                        var process = GetProcessForBatch(FILE_NAME, hostNumber.ToString(), slotNumber.ToString(), userName.ToString());

                        process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to start logout script.");
            }
        }

        /// <summary>
        /// Builds an unstarted Process for the batch file with its own folder as working directory,
        /// so relative paths inside the script resolve there. Each argument is sanitized, then
        /// joined with single spaces. For example, "7", "2", "a&amp;b" becomes "7 2 ab". Aggregate
        /// throws on an empty sequence, and every caller here passes at least one argument.
        /// </summary>
        private Process GetProcessForBatch(string FILE_NAME, params string[] arguments)
        {
            var process = new Process();
            var dirName = Path.GetDirectoryName(FILE_NAME);
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                RedirectStandardError = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = false,
                Arguments = arguments == null ? null : arguments.Select(SanitizeBatchArgument).Aggregate((current, next) => current + " " + next),
                FileName = FILE_NAME,
                WorkingDirectory = dirName
            };
            process.StartInfo = startInfo;

            return process;
        }

        /// <summary>
        /// Characters the Windows command interpreter treats as operators, redirection, escapes,
        /// quoting, grouping or variable expansion.
        /// </summary>
        private static readonly char[] _batchUnsafeChars = { '&', '|', '<', '>', '^', '"', '%', '(', ')', '!' };

        /// <summary>
        /// Removes every listed character and every control character instead of escaping them;
        /// null or empty input comes back unchanged. Spaces are kept and the joined string is not
        /// quoted, so "John Smith" reaches the script as two separate arguments.
        /// </summary>
        private static string SanitizeBatchArgument(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return argument;

            return new string(argument.Where(c => !_batchUnsafeChars.Contains(c) && !char.IsControl(c)).ToArray());
        }
        #endregion

        #region User Operator implementation

        /// <summary>
        /// Delegates to the filter overload with Filter.Default.
        /// </summary>
        public IEnumerable<UserOperator> UserOperatorGet()
        {
            return UserOperatorGet(Filter.Default);
        }

        public IEnumerable<UserOperator> UserOperatorGet(IEnumerable<Filter> filter)
        {
            // Compile turns the filter into a delegate, so the Where below is the in-memory LINQ
            // one. All operators with their permissions are read from the database, then filtered
            // in memory before ToResultSet gets the filters.
            var expr = ExpressionBuilder.GetExpression<UserOperator>(filter).Compile();

            using var context = GetDbNonProxyContext();
            return context.UsersOperator.AsNoTracking().Include(x => x.Permissions).Where(expr).ToResultSet(filter);
        }

        public UserOperator UserOperatorGet(string username)
        {
            // Null, empty and whitespace-only names are all rejected with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            using var context = GetDbNonProxyContext();
            // Lower-casing both sides makes the match case-insensitive. SingleOrDefault returns
            // null when no operator matches and throws if more than one does.
            return context.UsersOperator.AsNoTracking().Include(x => x.Permissions).Where(x => x.Username.ToLower() == username.ToLower()).SingleOrDefault();
        }

        public UserOperator UserOperatorGet(int userId)
        {

            using var context = GetDbNonProxyContext();
            // Returns null when no operator has this id; permissions are loaded with it and
            // nothing is tracked.
            return context.UsersOperator.AsNoTracking().Include(x => x.Permissions).Where(x => x.Id == userId).SingleOrDefault();
        }


        /// <summary>
        /// Adds the entity with whatever related objects it carries and saves them in one call.
        /// </summary>
        public void UserOperatorCreate(UserOperator entity)
        {
            ThrowIfEntityNull(entity);
            using var context = GetDbNonProxyContext();
            context.UsersOperator.Add(entity);
            context.SaveChanges();
        }

        /// <summary>
        /// Saves a detached operator and its related rows in one SaveChanges call. Stored
        /// permissions whose (Type, Value) pair is missing from the new set are deleted. New-set
        /// items with Id 0 are inserted and the rest marked modified. Then every scalar column of
        /// the operator is written, and the credential is written only when both Salt and Password
        /// are set.
        /// </summary>
        public void UserOperatorUpdate(UserOperator entity)
        {
            ThrowIfEntityNull(entity);
            using var context = GetDbNonProxyContext();
            var newPermissionSet = (entity as User).Permissions;

            // Stored rows are read untracked and only then attached as Deleted, so they don't
            // clash with entities already tracked in this context.
            foreach (var permission in context.UserPermissions.Where(x => x.UserId == entity.Id).AsNoTracking().ToList().Where(permission => !newPermissionSet.Any(newPerm => newPerm.Type == permission.Type && newPerm.Value == permission.Value)))
            {
                context.Entry(permission).State = EntityState.Deleted;
            }

            foreach (var permission in newPermissionSet)
            {
                // An Id of 0 means the permission has never been saved; any other value is treated
                // as an existing row to overwrite.
                if (permission.Id == 0)
                {
                    context.Entry(permission).State = EntityState.Added;
                }
                else
                {
                    context.Entry(permission).State = EntityState.Modified;
                }
            }

            var entry = context.Entry(entity);
            // Marking the whole entry Modified writes every mapped column of the operator, not
            // only the ones that changed.
            entry.State = EntityState.Modified;

            //copy password
            var cred = (entity as User).UserCredential;
            if (cred != null)
            {
                if (cred.Salt != null && cred.Password != null)
                {
                    // The credential row is looked up by the operator's id. It is inserted when
                    // absent, otherwise only its Salt and Password columns are flagged, so no
                    // other credential column is written.
                    var isThere = context.Credentials.Find(entity.Id) != null;
                    if (!isThere)
                    {
                        context.Credentials.Add(cred);
                    }
                    else
                    {
                        var credEntry = context.Entry((entity as User).UserCredential);
                        credEntry.Property(x => x.Salt).IsModified = true;
                        credEntry.Property(x => x.Password).IsModified = true;
                    }
                }
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Soft delete: only the IsDeleted column is flagged and updated, and the row stays in the
        /// table, unlike UserOperatorRemove.
        /// </summary>
        public void UserOperatorDelete(int entityId)
        {

            using var context = GetDbNonProxyContext();
            var entity = context.DemandFind<UserOperator>(entityId);
            (entity as User).IsDeleted = true;
            var entry = context.Entry(entity);
            entry.Property(x => x.IsDeleted).IsModified = true;
            context.SaveChanges();
        }

        /// <summary>
        /// Hard delete of the operator row itself.
        /// </summary>
        public void UserOperatorRemove(int entityId)
        {

            using var context = GetDbNonProxyContext();
            var entity = context.DemandFind<UserOperator>(entityId);
            context.UsersOperator.Remove(entity);
            context.SaveChanges();
        }

        public void UserOperatorPasswordSet(int entityId, string password)
        {

            // The operator is looked up in the same context that CredentialsSetPassword then
            // receives, with false as its third argument.
            using var context = GetDbNonProxyContext();
            var user = context.DemandFind<UserOperator>(entityId);
            CredentialsSetPassword(entityId, password, false, context);
        }
        #endregion

        #region Properties
        public IServiceProvider ServiceProvider => _serviceProvider;
        public EmailDeliveryService MailService => _emailDeliveryService;

        HDMIDeviceMessageExchangeService HDMIDeviceMessageExchangeService => _hdmiMessageExchangeService;
        FileCacheService FileCacheService => _fileCacheService;

        /// <summary>
        /// Created in OnInitPlugins and kept for the service's lifetime so composed parts stay
        /// alive; disposed by OnDeInitPlugins.
        /// </summary>
        private CompositionContainer CompositionContainer { get; set; }

        /// <summary>
        /// Filled by ComposeParts. Each Lazy creates its hook only on first Value access and
        /// exposes the export metadata as a dictionary. Shared policy gives one instance per part
        /// in the container.
        /// </summary>
        [ImportMany(AllowRecomposition = false, RequiredCreationPolicy = CreationPolicy.Shared)]
        private IEnumerable<Lazy<IGizmoServiceHookPlugin, IDictionary<string, object>>> Hooks { get; set; }

        /// <summary>
        /// Same import rules as Hooks, for module plugins.
        /// </summary>
        [ImportMany(AllowRecomposition = false, RequiredCreationPolicy = CreationPolicy.Shared)]
        private IEnumerable<Lazy<IGizmoServiceModulePlugin, IDictionary<string, object>>> Modules { get; set; }

        /// <summary>
        /// AllowDefault leaves this null when no plugin exports the contract. Being a single
        /// import, more than one export makes composition fail.
        /// </summary>
        [Import(typeof(IGizmoServiceAuthenticationPlugin), AllowDefault = true, AllowRecomposition = false)]
        private IGizmoServiceAuthenticationPlugin AuthenticationPlugin { get; set; }

        /// <summary>
        /// Null unless some composed assembly exports this handler; more than one export fails
        /// composition.
        /// </summary>
        [Import(AllowDefault = true, AllowRecomposition = false)]
        private IUserTimeBillingHandler UserBillingHandler { get; set; }

        [Import(AllowDefault = true, AllowRecomposition = false)]
        private IUserBalanceHandler UserBalanceHandler { get; set; }

        [Import(AllowDefault = true, AllowRecomposition = false)]
        private IUserProfileHook UserProfileHook { get; set; }

        #endregion

        #region Plugins


        /// <summary>
        /// Order matters here. The folder must exist before it is scanned, and the database table
        /// is synced with the files before the enabled server-scope libraries are read back. Only
        /// those libraries are loaded, and the container is composed last.
        /// </summary>
        private void OnInitPlugins()
        {
            if (!Directory.Exists(SETTINGS_PLUGINS_FOLDER_PATH))
            {
                // Creating the folder first keeps the Directory.GetFiles call below from throwing
                // on a first run.
                _ = Directory.CreateDirectory(SETTINGS_PLUGINS_FOLDER_PATH);
            }

            var baseLmPluginPath = Path.Combine(SETTINGS_PLUGINS_FOLDER_PATH, "BaseLmPlugin.dll");

            //load the license management plugin
            try
            {
                if (File.Exists(baseLmPluginPath))
                {
                    // Loading from a byte array leaves the file unlocked on disk. A read or load
                    // failure is only logged as a warning, and start-up continues without it.
                    var baseLmPluginBytes = File.ReadAllBytes(baseLmPluginPath);
                    _ = Assembly.Load(baseLmPluginBytes);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to load license management plugin dll {pluginFullPath}.", baseLmPluginPath);
            }

            //delete non loaded plugins from database
            var currentPlugins = Directory.GetFiles(SETTINGS_PLUGINS_FOLDER_PATH, "*.dll").Select(x => Path.GetFileName(x));
            using (var cx = GetDbNonProxyContext())
            {
                // Drops table rows whose file name, compared case-insensitively, no longer exists
                // in the plugin folder.
                foreach (var plugin in cx.PluginLibraries.ToList().Where(x => !currentPlugins.Contains(x.FileName, StringComparer.InvariantCultureIgnoreCase)))
                {
                    cx.PluginLibraries.Remove(plugin);
                }

                // Registers each new DLL as enabled for all scopes. These rows are saved before
                // PluginLibGet runs, so new files are picked up in the same start-up.
                foreach (var pluginFilename in currentPlugins.Where(x => !cx.PluginLibraries.Select(y => y.FileName).ToList().Contains(x, StringComparer.InvariantCultureIgnoreCase)))
                {
                    cx.PluginLibraries.Add(new PluginLibrary() { FileName = pluginFilename, Scope = ModuleScopes.All, IsEnabled = true });
                }

                cx.SaveChanges();
            }

            var pluginLibs = PluginLibGet(ModuleScopes.Server).Where(x => x.IsEnabled);


            var loadedPluginAssemblies = new List<Assembly>();
            foreach (var pluginLib in pluginLibs)
            {
                //skip trying to load certain libs that cause problems
                if (_noLoadAssemblies.Any(fileName => fileName == pluginLib.FileName)) continue;
                try
                {
                    var pluginFullPath = Path.Combine(SETTINGS_PLUGINS_FOLDER_PATH, pluginLib.FileName);
                    if (File.Exists(pluginFullPath))
                    {
                        if (IsUnderWindows)
                        {
                            // Deletes the Zone.Identifier alternate data stream that Windows
                            // attaches to downloaded files. A failed delete, such as when the
                            // stream does not exist, builds a Win32Exception that is caught at
                            // once and ignored, so loading continues.
                            var zoneIdentifierFile = pluginFullPath + ":Zone.Identifier";
                            var result = Win32API.Modules.Kernel32.DeleteFile(zoneIdentifierFile);
                            if (!result)
                            {
                                var errorCode = Marshal.GetLastWin32Error();
                                try
                                {
                                    throw new Win32Exception(errorCode);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }

                        //load all plugin assemblies
                        var pluginAssembly = Assembly.LoadFrom(pluginFullPath);
                        // Only assemblies that loaded without throwing are collected for the
                        // catalog.
                        loadedPluginAssemblies.Add(pluginAssembly);

                    }
                }
                catch (Exception ex)
                {
                    // A type-load failure is logged once per loader exception under the Generic
                    // category; any other error is logged under Plugins. Either way the loop moves
                    // on to the next library.
                    if (ex is ReflectionTypeLoadException reflEx)
                    {
                        foreach (var loadEx in reflEx.LoaderExceptions)
                        {
                            this.LogAddError($"Plugin load failed.", loadEx, LogCategories.Generic);
                        }
                    }
                    else
                    {
                        this.LogAddError($"Failed to load plugin library.", ex, LogCategories.Plugins);
                    }
                }
            }


            // One catalog spans every loaded plugin assembly plus the executing assembly, so
            // exports defined in the service itself can also satisfy the imports above.
            var catalog = new AggregateCatalog();

            //add all found plugins to the aggregate catalog
            foreach (var assembly in loadedPluginAssemblies)
            {
                catalog.Catalogs.Add(new AssemblyCatalog(assembly));
            }


            //add current assembly to the catalog for importing plugin interfaces
            catalog.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly()));

            CompositionContainer = new CompositionContainer(catalog);

            // Fills this object's Import and ImportMany properties. A composition failure here is
            // not caught and reaches the caller.
            CompositionContainer.ComposeParts(this);
        }

        private void OnDeInitPlugins()
        {
            // The null check makes this harmless if OnInitPlugins never ran or failed before the
            // container was created.
            CompositionContainer?.Dispose();
        }

        private static bool IsUnderWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        private Assembly OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {

            try
            {
                Logger.LogTrace("Assembly resolve requested, assembly name : {name} , requesting assembly name : {requestingName}", args.Name, args.RequestingAssembly?.FullName ?? "Unknown");

                var shortName = args.Name.Split(',')[0];

                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var loadedShortName = assembly.FullName.Split(',')[0];
                    if (shortName == loadedShortName)
                    {
                        Logger.LogTrace("Resolved assembly : {FullName}", assembly.FullName);
                        return assembly;
                    }
                }

                Logger.LogTrace("Assembly resolve handler did not find matching assembly for {Name} in current app domain.", args.Name);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Assembly resolve handler error.");
            }

            return null;
        }

        /// <summary>
        /// Only logs at trace level, and a logging error cannot escape the handler.
        /// </summary>
        private void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
        {
            try
            {
                Logger.LogTrace("Assembly loaded, full name {FullName}.", args.LoadedAssembly.FullName);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Assembly load handler error.");
            }
        }
        #endregion

        #region Localization
        public ResourceManager ResourceManager
        {
            get
            {
                // Created on first access, reading resources with this base name from the assembly
                // that contains Service.
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("ServerService.Resources.SharedResource", typeof(Service).Assembly);
                }
                return _resourceManager;
            }
        }

        public string OriginalRegion { get; set; }
        #endregion

        #region Reports

        /// <summary>
        /// Delegates to the filter overload with Filter.Default.
        /// </summary>
        public IEnumerable<Gizmo.Server.Services.Reports.ShiftSummaryReport> ShiftSummaryGet()
        {
            return ShiftSummaryGet(Filter.Default);
        }

        public ShiftSummaryReport ShiftSummaryGet(int shiftId)
        {

            using var context = GetDbNonProxyContext();
            // Single throws if no shift has this id or the summary query yields more than one row.
            var mainQuery = context.Shifts.Where(x => x.Id == shiftId);
            return ShiftSummaryGet(mainQuery, context).Single();
        }

        public IEnumerable<ShiftSummaryReport> ShiftSummaryGet(IEnumerable<Filter> filters)
        {
            using var context = GetDbNonProxyContext();

            // Unlike UserOperatorGet, the expression is not compiled, so the filter stays part of
            // the query sent to the database.
            Expression<Func<Shift, bool>> expr = ExpressionBuilder.GetExpression<Shift>(filters);
            var mainQuery = context.Shifts.Include(filters).Where(expr).AsQueryable<Shift>();

            return ShiftSummaryGet(mainQuery, context).ToResultSet(filters);
        }
        #endregion
    }
}
