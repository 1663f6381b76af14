using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Web;
using Gizmo.Server.Web.Hubs;

using HDMIDevice;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Serilog;

using SharedLib;
using SharedLib.Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ServerService
{
    public partial class Service
    {
        #region Constants

        internal static readonly string BASE_DIRECTORY = AppContext.BaseDirectory;

        /// <summary>
        /// The data folder under BASE_DIRECTORY in a container when MOUNT_POINT is not set.
        /// </summary>
        internal const string DEFAULT_MOUNT_POINT_NAME = "mount";

        /// <summary>
        /// Where settings, data and web content live; outside a container the program's own folder.
        /// </summary>
        public static readonly string MOUNT_PATH = BASE_DIRECTORY;

        internal const string WEB_ROOT_FOLDER_NAME = "wwwroot";

        public static readonly string WEB_ROOT_PATH = ProduceMountBasedPath(WEB_ROOT_FOLDER_NAME);

        /// <summary>
        /// Set by the .NET container images.
        /// </summary>
        public static readonly bool IS_IN_CONTAINER = string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase);

#if DEBUG
        public const bool IS_DEBUG_BUILD = true;
#else
        public const bool IS_DEBUG_BUILD = false;
#endif

        public static readonly Guid CONTAINER_ID;

        /// <summary>
        /// True unless the process runs as a Windows service.
        /// </summary>
        public static readonly bool INTERACTIVE_PROCESS = !WindowsServiceHelpers.IsWindowsService();

        internal const long MAX_LOG_FILE_SIZE = 10 * 1024 * 1024;

        internal const int MAX_LOG_RETAIN_FILES = 10;

        internal const string CLIENT_MUTEX_NAME = "Global\\GizmoClient";

        internal const string SERVER_MUTEX_NAME = "Global\\GizmoServer";

        public const string SETTINGS_CONFIGURATION_FILE_NAME = "service.json";

        /// <summary>
        /// Length in seconds of one billing cycle.
        /// </summary>
        public const int BILL_CYCLE_SECONDS = 60;

        /// <summary>
        /// Port of the web server when service.json does not name one (Service.Web.Port).
        /// </summary>
        public const int DEFAULT_WEB_PORT = ServiceWebConfig.DEFAULT_PORT;

        /// <summary>
        /// Address of the licence server when the configuration (LicenseServer:Url) names none: this machine.
        /// </summary>
        public const string DEFAULT_LICENSE_SERVER_URL = "http://127.0.0.1:44980/";

        #endregion

        #region Licence server

        private IConfiguration AppConfiguration => _serviceProvider.GetRequiredService<IConfiguration>();

        private string AUTH_URL_BASE => AppConfiguration["LicenseServer:Url"] ?? DEFAULT_LICENSE_SERVER_URL;

        private string SUBSCRIPTION_EVENT_HUB_URL => new Uri(new Uri(AUTH_URL_BASE), "hubs/subscription").ToString();

        /// <summary>
        /// The licence server's public keys come from the configuration; none ships with the program.
        /// </summary>
        private string SETTINGS_PUBLIC_KEY => AppConfiguration["LicenseServer:PublicKey"];

        private string SETTINGS_PUBLIC_KEY_V2 => AppConfiguration["LicenseServer:PublicKeyV2"];

        private readonly string CUSTOMER_TOKEN_PATH = ProduceMountBasedPath(new[] { "customer.token" });

        #endregion

        #region Fields

        private readonly ILogger<Service> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly EmailDeliveryService _emailDeliveryService;
        private readonly HDMIDeviceMessageExchangeService _hdmiMessageExchangeService;
        private readonly FileCacheService _fileCacheService;
        private readonly CompanionHubRequestHandler _companionHubRequestHandler;
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

        private ApplicationModule moduleInfo;
        private SystemStatus systemStatus;
        private string _assemblyVersion;
        private HashSet<Type> notifyTypes;
        private IOptionsMonitor<FinancialConfig> _financialConfig;

        private Timer SESSION_UPDATE_TIMER;
        private Timer WEB_EVENT_CONNECTION_TIMER;

        private Gizmo.License.License license;

        /// <summary>
        /// Options kept in the database, handed to the configuration once the database is open.
        /// </summary>
        private static readonly DatabaseOptionsConfigurationSource _databaseOptionsSource = new DatabaseOptionsConfigurationSource();

        #endregion

        #region Events

        public event EventHandler<StartUpEventArgs> Startup;
        public event EventHandler<ShutDownEventArgs> Shutdown;
        public event EventHandler<ConnectionChangedArgs> ConnectionChanged;
        public event EventHandler<SettingsChangedEventArgs> SettingsChange;
        public event EventHandler<LicenseReservationEventArgs> LicenseReservationChange;
        public event EventHandler<UserProfileChangeEventArgs> UserProfileChange;
        public event EventHandler<UserStateChangeEventArgs> UserStateChange;
        public event EventHandler<UserStateChangeEventArgs> UserStateChangeCompleted;
        public event EventHandler<UserSessionChangedEventArgs> UserSessionChange;
        public event EventHandler<UsageSessionChangedEventArgs> UsageSessionChanged;
        public event EventHandler<UserBalanceEventArgs> UserBalanceChange;
        public event EventHandler<UserBalanceCloseEventArgs> UserBalanceClose;
        public event EventHandler<HostIdEventArgs> HostEvent;
        public event EventHandler<HostPropertiesChangedEventArgs> HostPropertiesChange;
        public event EventHandler<ReservationEventArgs> ReservationChange;
        public event EventHandler<WaitingLineEventArgs> WaitingLineChange;

        #endregion

        /// <summary>
        /// The generic host: Serilog, service.json as configuration, the registered services, the
        /// server itself as the first hosted service and <see cref="WebStartup"/> on the web port.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                .UseContentRoot(BASE_DIRECTORY)
                .UseWindowsService()
                .UseSerilog()
                .ConfigureAppConfiguration(configuration =>
                {
                    configuration.AddJsonFile(ProduceMountBasedPath(SETTINGS_CONFIGURATION_FILE_NAME), optional: true, reloadOnChange: true);
                    configuration.Add(_databaseOptionsSource);
                })
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<IGizmoDbContextProviderConcrete, GizmoDbContextProvider>();
                    services.AddSingleton<HDMIDeviceMessageExchangeService>();

                    // The server is one instance, reached through itself and each contract it implements.
                    services.AddSingleton<Service>();
                    services.AddHostedService(provider => provider.GetRequiredService<Service>());
                    foreach (var contract in typeof(Service).GetInterfaces())
                    {
                        if (contract.Namespace != null && (contract.Namespace.StartsWith("ServerService") || contract.Namespace.StartsWith("Gizmo")))
                            services.TryAddSingleton(contract, provider => provider.GetRequiredService<Service>());
                    }

                    services.AddRegisteredServices(typeof(Service).Assembly);

                    IConfiguration configuration = context.Configuration;
                    services.Configure<FinancialConfig>(configuration.GetSection("Global:Financial"));
                    services.Configure<PaymentProvidersConfig>(configuration.GetSection("Global:PaymentProviders"));
                    services.Configure<ServiceWebConfig>(configuration.GetSection("Service:Web"));
                    services.Configure<SMTPConfig>(configuration.GetSection("Service:SMTP"));
                    services.Configure<SMSGatewayConfig>(configuration.GetSection("Service:SMSGateway"));
                    services.Configure<ClientGeneralConfig>(configuration.GetSection("Client:General"));
                })
                .ConfigureWebHostDefaults(web =>
                {
                    web.UseStartup<WebStartup>();
                    web.UseWebRoot(WEB_ROOT_PATH);
                    web.ConfigureKestrel((context, kestrel) =>
                        kestrel.ListenAnyIP(context.Configuration.GetValue("Service:Web:Port", DEFAULT_WEB_PORT)));
                });
        }
    }
}

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Sets the server's variables, in their order, as environment variables of the process, so the
        /// paths expanded later (shares, user data, deployments) can name them.
        /// </summary>
        private void OnExpandVariables()
        {
            foreach (var variable in VariableGet(ModuleScopes.Server).OrderBy(variable => variable.UseOrder))
            {
                if (string.IsNullOrWhiteSpace(variable.Name))
                    continue;

                Environment.SetEnvironmentVariable(variable.Name, Environment.ExpandEnvironmentVariables(variable.Value ?? string.Empty));
            }
        }
    }
}
