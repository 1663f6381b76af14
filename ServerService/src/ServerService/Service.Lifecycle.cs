/*
 * Sets up and runs the server's hosted lifetime, and holds the shared paths, locks, caches and
 * event sources that the rest of the Service partial class uses. The constructor pulls its
 * collaborators from the service provider, publishes the instance as Current, and subscribes to
 * entity, assembly, network and share-access events. StartAsync then brings subsystems up in a
 * fixed order: configuration, files, database, plugins, options, shares, events, sessions,
 * subscription and network, then plugin hooks and modules. StopAsync runs the reverse path: it
 * sets IsShuttingDown, raises the shutdown event, then tears down events, sessions and files,
 * logging each failure and going on. The file also holds the variable update and delete
 * operations, which work directly on a database context.
 */
using CoreLib;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Messaging;
using Gizmo.Web.Api.Models;
using HDMIDevice;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerService;
using SharedLib;
using SharedLib.Configuration;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using System;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BelvaZo.Security;
using BelvaZo.Core;
using ProtoBuf;
using Gizmo.Server.Services;
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using System.Security.Claims;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.FileProviders.Embedded;
using Microsoft.Extensions.FileProviders.Composite;
using Microsoft.AspNetCore.Connections;
using System.Net.WebSockets;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.Extensions.Configuration;
using System.Web;
using System.Security.Cryptography;
using MessagePack;
using DeviceReply = HDMIDevice.Messages.DeviceReply;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Each GetRequiredService call throws if its type is not registered, so a missing
        /// registration stops construction before any event is hooked.
        /// </summary>
        public Service(ILogger<Service> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _emailDeliveryService = serviceProvider.GetRequiredService<EmailDeliveryService>();
            _hdmiMessageExchangeService = serviceProvider.GetRequiredService<HDMIDevice.HDMIDeviceMessageExchangeService>();
            _fileCacheService = serviceProvider.GetRequiredService<Gizmo.Server.Services.FileCacheService>();
            _companionHubRequestHandler = serviceProvider.GetRequiredService<Gizmo.Server.Web.Hubs.CompanionHubRequestHandler>();
            _dbContextProvider = serviceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>();

            // Current always points at the most recently constructed instance.
            Current = this;
            // Captured once here, so later reads of OriginalRegion keep the region in effect at
            // construction, even if the current culture changes afterwards.
            OriginalRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName;

            // These handlers attach to static or process-wide events, so they fire for this
            // instance from the moment the constructor ends.
            DefaultDbContext.EntityEvent += OnEntityEvent;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            HandleManager.SharesList.OnVerifyAccess += OnSharesListVerifyAccess;
        }

        public static Service Current
        {
            get;
            private set;
        }

        /// <summary>
        /// Created on first read with the argument true, then the same instance is returned on
        /// every later read.
        /// </summary>
        public ApplicationModule Module
        {
            get
            {
                moduleInfo ??= new ApplicationModule(true);
                return moduleInfo;
            }
        }

        /// <summary>
        /// Built lazily on first read, then reused.
        /// </summary>
        public SystemStatus SystemStatus
        {
            get
            {
                systemStatus ??= new SystemStatus(1000);
                return systemStatus;
            }
        }

        #region IGizmoService Implementation

        public DateTime LastStartTime
        {
            get;
            private set;
        }

        public DateTime LastEndTime
        {
            get;
            private set;
        }

        public DateTime LastUpTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Not cached: every read calls License.GetHardwareID again.
        /// </summary>
        public string HardwareId { get => License.GetHardwareID(); }

        public ILogger<Service> Logger
        {
            get => _logger;
        }

        public bool IsShuttingDown
        {
            get;
            private set;
        }

        /// <summary>
        /// Computed once and kept in _assemblyVersion; only Major, Minor and Build are used, so an
        /// assembly version 2.1.5.1234 is reported as "2.1.5".
        /// </summary>
        public string Version
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_assemblyVersion))
                {
                    var version = Assembly.GetExecutingAssembly().GetName().Version;
                    _assemblyVersion = new System.Version(version.Major, version.Minor, version.Build).ToString();
                }
                return _assemblyVersion;
            }
        }

        public bool TraceEnabled
        {
            get;
            set;
        }

        public bool TraceToConsole
        {
            get;
            set;
        }

        public string TraceFile
        {
            get;
            set;
        }

        /// <summary>
        /// The steps run in sequence, each after the previous one returns, so a later step can rely
        /// on the state set up by earlier ones. Only the files step has its own catch; an exception
        /// from any other step leaves the remaining steps undone and propagates to the host, unless
        /// it is an OperationCanceledException.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Gizmo server instance is starting up.");

                // Called without await, so startup does not wait for it and continues straight to
                // configuration.
                HDMIDeviceOutputReadAsync(cancellationToken);

                _logger.LogDebug("OnConfigInit");
                OnConfigInit();

                _logger.LogDebug("FilesInitializeAsync");

                // A failure here is logged and startup carries on with the database steps.
                try
                {
                    await FilesInitializeAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Startup files initialization failed.");
                }

                _logger.LogDebug("OnDbInitialize");
                OnDbInitialize();

                _logger.LogDebug("OnInitPlugins");
                OnInitPlugins();

                _logger.LogDebug("OnDbValidate");
                OnDbValidate();

                _logger.LogDebug("OnDbDataInitialize");
                OnDbDataInitialize();

                // The database-backed options store is attached only after the database has been
                // initialized, validated and seeded in the steps above.
                var options = ServiceProvider.GetRequiredService<IOptionsStoreService>();
                _databaseOptionsSource.UseSource(options);

                _logger.LogDebug("OnExpandVariables");
                OnExpandVariables();

                _logger.LogDebug("OnInitShares");
                OnInitShares();

                _logger.LogDebug("OnInitEvents");
                OnInitEvents();

                _logger.LogDebug("OnInitSessions");
                OnInitSessions();

                _logger.LogDebug("SubscriptionInitializeAsync");
                await SubscriptionInitializeAsync(cancellationToken);

                _logger.LogDebug("OnInitNetwork");
                OnInitNetwork();

                // Reading Value on each hook forces its lazy instance to be created now instead of
                // on first use; obj exists only to trigger that read. A hook whose creation throws
                // is logged under the Plugins category, and the loop moves on to the next one.
                if (Hooks is not null)
                {
                    foreach (var plugin in Hooks)
                    {
                        try
                        {
                            if (!plugin.IsValueCreated)
                            {
                                var obj = plugin.Value;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogAddError("Could not create plugin instance.", ex, LogCategories.Plugins);
                        }
                    }
                }

                // Each module is initialized and then started; if Initialize throws, Start is
                // skipped for that module, the exception is traced, and the remaining modules
                // still run.
                if (Modules is not null)
                {
                    foreach (var module in Modules)
                    {
                        try
                        {
                            module.Value.Initialize();
                            module.Value.Start();
                        }
                        catch (Exception ex)
                        {
                            TraceException(ex);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation during an awaited step skips every step after it, and StartAsync
                // still completes normally.
                _logger.LogTrace("Startup operation was canceled.");
            }
        }

        /// <summary>
        /// The host's stop is treated as a plain stop, neither a restart nor a crash.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return StopAsync(false, false, cancellationToken);
        }

        /// <summary>
        /// Once IsShuttingDown is set, later calls return at once, so the shutdown event and
        /// teardown do not repeat. Each teardown step has its own catch, so a failure in events or
        /// sessions still lets files be torn down.
        /// </summary>
        public async Task StopAsync(bool restart, bool crashed, CancellationToken cancellationToken = default)
        {
            if (IsShuttingDown)
                return;

            _logger.LogInformation("Gizmo server instance is shutting down.");

            // Set before the event is raised, so handlers and any code they call already see the
            // service as shutting down.
            IsShuttingDown = true;

            RaiseShutDownEvent(new ShutDownEventArgs(restart, crashed));

            _logger.LogDebug("Deinitializing events.");

            try
            {
                OnDeinitEvents();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Events deinitialization failed.");
            }

            _logger.LogDebug("Deinitializing sessions.");

            try
            {
                OnDeInitSessions();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sessions deinitialization failed.");
            }

            _logger.LogDebug("Deinitializing files.");

            try
            {
                await FilesDeinitializeAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Files deinitialization failed.");
            }
        }

        #endregion IGizmoService Implementation

        /// <summary>
        /// Each path is built by ProduceMountBasedPath from the listed segments when the instance
        /// is constructed; SETTINGS_OPTIONS_FOLDER_PATH and SETTINGS_OPTIONS_FOLDER come from the
        /// same segment and so hold the same path.
        /// </summary>
        public readonly string SETTINGS_CONFIGURATION_FILE_PATH = ProduceMountBasedPath(new[] { "service.json" });
        public readonly string SETTINGS_TEMPLATES_FOLDER_PATH = ProduceMountBasedPath(new[] { "templates" });
        public readonly string SETTINGS_OPTIONS_FOLDER_PATH = ProduceMountBasedPath(new[] { "options" });
        public readonly string SETTINGS_DATA_PATH = ProduceMountBasedPath(new[] { "data" });
        public readonly string SETTINGS_BATCH_PATH = ProduceMountBasedPath(new[] { "batch" });
        public readonly string SETTINGS_LICNESE_FILE_PATH = ProduceMountBasedPath(new[] { "license.bin" });
        public readonly string SETTINGS_SKINS_FOLDER_PATH = ProduceMountBasedPath(new[] { "skins" });
        public readonly string SETTINGS_PLUGINS_FOLDER_PATH = ProduceMountBasedPath(new[] { "plugins" });
        public readonly string SETTINGS_OPTIONS_FOLDER = ProduceMountBasedPath(new[] { "options" });
        public readonly string SETTINGS_OPTIONS_SKIN_FOLDER = ProduceMountBasedPath(new[] { "options", "skin" });
        public readonly string LOCAL_UPDATER_MODULE_PATH = ProduceMountBasedPath(new[] { "modules", "moduleupdater.exe" });
        public readonly string LOCAL_INSTALLER_PATH = ProduceMountBasedPath(new[] { "installers" });
        public readonly string LOCAL_CLIENT_INSTALLER_PATH = ProduceMountBasedPath(new[] { "installers", "gizmoclientsetup.exe" });
        public readonly string LOCAL_COMPANION_INSTALLER_PATH = ProduceMountBasedPath(new[] { "installers", "gizmocompanionsetup.exe" });
        public readonly string LOCAL_MANAGER_INSTALLER_PATH = ProduceMountBasedPath(new[] { "installers", "gizmomanagersetup.exe" });

        /// <summary>
        /// Monitor object for code that touches the configuration file.
        /// </summary>
        private readonly object _configFileLock = new object();

        /// <summary>
        /// Count and maximum of one, so at most one backup operation holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _backupOpLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Fixed set of cultures, in this order, with en-US first.
        /// </summary>
        private readonly CultureInfo[] _clientCultures = new CultureInfo[]
        {
            new CultureInfo("en-US"),
            new CultureInfo("az-Latn-AZ"),
            new CultureInfo("pt-BR"),
            new CultureInfo("da-DK"),
            new CultureInfo("el-GR"),
            new CultureInfo("ru-RU"),
            new CultureInfo("es-ES"),
            new CultureInfo("es-BO"),
            new CultureInfo("tr-TR"),
            new CultureInfo("sl-SI"),
            new CultureInfo("et-EE")
        };

        /// <summary>
        /// Rx subjects that push values to whatever subscribes to them; nothing is replayed to a
        /// late subscriber.
        /// </summary>
        private readonly Subject<int> _balanceEventSubject = new Subject<int>();
        private readonly Subject<int> _balanceResetEventSubject = new Subject<int>();
        private readonly Subject<EventArgs> _managerEventSubject = new Subject<EventArgs>();
        private readonly Subject<EventArgs> _clientEventSubject = new Subject<EventArgs>();
        private readonly Subject<Gizmo.DAL.Entities.Log> _logEventSubject = new Subject<Gizmo.DAL.Entities.Log>();
        /// <summary>
        /// Buffer window of 250 ms.
        /// </summary>
        private readonly TimeSpan _defaultEventBufferSpan = TimeSpan.FromMilliseconds(250);
        private readonly TimeSpan _oneSecondSpan = TimeSpan.FromSeconds(1);
        /// <summary>
        /// With the default bounded options a writer waits once 1000 messages are queued, until a
        /// reader removes one.
        /// </summary>
        private readonly System.Threading.Channels.Channel<IAPIEventMessage> _clientEventChannel = System.Threading.Channels.Channel.CreateBounded<IAPIEventMessage>(1000);
        /// <summary>
        /// Token source kept apart from the startup and stop tokens, so the event reader can be
        /// cancelled on its own.
        /// </summary>
        private readonly CancellationTokenSource _eventReadercancellationTokenSource = new CancellationTokenSource();

        private object LICENSE_OP_LOCK = new object();

        /// <summary>
        /// Hidden from debugger variable views.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly SubscriptionInfo subscriptionInfo = new SubscriptionInfo();
        /// <summary>
        /// Each of these semaphores allows a single holder, so operations of the same kind run one
        /// at a time while different kinds do not block each other.
        /// </summary>
        private readonly SemaphoreSlim SUBSCRIPTION_OPERATION_LOCK = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim TOKEN_OPERATION_LOCK = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim WEB_EVENT_CONNECTION_OPERATION_LOCK = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim INVALID_CREDENTIALS_LOCK = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Period in milliseconds, so 60000 is one minute.
        /// </summary>
        private readonly int WEB_EVENT_CONNECTION_CHECK_PERIOD = 60000;
        /// <summary>
        /// Start empty and are overwritten by code that stores the last credentials used.
        /// </summary>
        private string lastUsedUserName = string.Empty;
        private string lastUsedPassword = string.Empty;

        private readonly object HOST_OP_LOCK = new object();
        private readonly object SERVER_DISCOVERY_BROADCAST_LOCK = new object();
        private readonly EndPoint DEFAULT_CLIENT_DISCOVERY_IP_ENDPOINT = new IPEndPoint(IPAddress.Broadcast, 44967);
        /// <summary>
        /// Thirty seconds.
        /// </summary>
        private readonly TimeSpan MAX_CLIENT_UPDATE_WAIT_TIME = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Initial count of two, so up to two holders can be inside at once.
        /// </summary>
        private readonly SemaphoreSlim _clientUpdateLock = new SemaphoreSlim(2);

        protected object netInitLock = new object();

        /// <summary>
        /// File names kept apart from the rest of the plugin assemblies.
        /// </summary>
        private readonly string[] _noLoadAssemblies = new string[] { "BaseLmPlugin.dll" };

        /// <summary>
        /// Three separate cache instances, so keys for apps, executables and products live in
        /// different key spaces and cannot collide.
        /// </summary>
        private readonly IMemoryCache _appImageHashCache = new MemoryCache(new MemoryCacheOptions());
        private readonly IMemoryCache _appExeImageHashCache = new MemoryCache(new MemoryCacheOptions());
        private readonly IMemoryCache _productImageHashCache = new MemoryCache(new MemoryCacheOptions());

        /// <summary>
        /// Flat cache keyed by a single int.
        /// </summary>
        private readonly ConcurrentDictionary<int, UserBalance> GLOBAL_USER_BALANCE_CACHE = new ConcurrentDictionary<int, UserBalance>();
        /// <summary>
        /// Two-level cache: the outer int key selects an inner dictionary, which is keyed by a
        /// second int.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, UserBalance>> GROUPPED_USER_BALANCE_CACHE = new ConcurrentDictionary<int, ConcurrentDictionary<int, UserBalance>>();

        /// <summary>
        /// Template paths under the templates folder; the .txt files serve the mobile variants and
        /// the .cshtml files the email variants.
        /// </summary>
        internal readonly string ACCOUNT_CREATE_BY_MOBILE_TEMPLATE_PATH = ProduceMountBasedPath(new[] { "templates", "registerbycodewithmobile.txt" });
        internal readonly string ACCOUNT_CREATE_BY_EMAIL_TEMPLATE_PATH = ProduceMountBasedPath(new[] { "templates", "registerbycodewithemail.cshtml" });
        internal readonly string VERIFICATION_MOBILE_TEMPLATE_PATH = ProduceMountBasedPath(new[] { "templates", "verificationmobile.txt" });
        internal readonly string VERIFICATION_EMAIL_TEMPLATE_PATH = ProduceMountBasedPath(new[] { "templates", "verificationemail.cshtml" });
        internal readonly string PASSWORD_RECOVERY_MOBILE_TEMPLATE_PATH = ProduceMountBasedPath(new[] { "templates", "passwordrecoverybymobile.txt" });
        internal readonly string PASSWORD_RECOVERY_EMAIL_TEMPLATE_PATH = ProduceMountBasedPath(new[] { "templates", "passwordrecoverybyemail.cshtml" });

        /// <summary>
        /// Each stopwatch is paired with the reprocess lock of the same area below.
        /// </summary>
        private readonly Stopwatch waitingLineStopWatch = new Stopwatch();
        private readonly Stopwatch userEnableStopWatch = new Stopwatch();
        private readonly Stopwatch sessionStopWatch = new Stopwatch();
        private readonly Stopwatch balanceStopWatch = new Stopwatch();
        /// <summary>
        /// Each reprocess area has its own single-slot semaphore, so one pass of a kind runs at a
        /// time without holding up the other kinds.
        /// </summary>
        private readonly SemaphoreSlim sessionReprocessLock = new SemaphoreSlim(1);
        private readonly SemaphoreSlim autoInvoiceReprocessLock = new SemaphoreSlim(1);
        private readonly SemaphoreSlim balanceReprocessLock = new SemaphoreSlim(1);
        private readonly SemaphoreSlim userEnableReprocessLock = new SemaphoreSlim(1);
        private readonly SemaphoreSlim waitingLineReprocessLock = new SemaphoreSlim(1);

        /// <summary>
        /// Monitor object for share operations.
        /// </summary>
        private readonly object SHARE_OPERATION_LOCK = new object();

        #region Variable Users

        #region Variable Users CRUD

        /// <summary>
        /// The mapped entity is attached as Modified without loading the row first, so Entity
        /// Framework writes every mapped column from the DTO. If no row has that key,
        /// SaveChangesAsync throws a concurrency exception because it expects one affected row. On
        /// success an empty UpdateResult is returned and the context is disposed.
        /// </summary>
        public async Task<UpdateResult> UpdateVariableAsync(VariableModelUpdate item)
        {
            var entity = VariableDTOToEntity(item);

            using (var cx = GetDbNonProxyContext())
            {
                cx.Entry(entity).State = EntityState.Modified;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }


        /// <summary>
        /// Existence is checked first so that a missing id raises EntityNotFoundException naming
        /// VariableModel instead of a database error. The delete then uses a stub entity carrying
        /// only the Id, marked Deleted, so the row is removed without being loaded.
        /// </summary>
        public async Task<DeleteResult> DeleteVariableAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var exist = await cx.Variables.Where(a => a.Id == id).AnyAsync();

                if (!exist)
                {
                    throw new EntityNotFoundException(id, typeof(VariableModel));
                }

                cx.Entry<Variable>(new Variable() { Id = id }).State = EntityState.Deleted;

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        #endregion


        #endregion
    }
}
