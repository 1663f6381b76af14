/*
 * Computes the seconds left on time invoice lines, converts between money and time for a user
 * through the bill profile methods, and exposes sections of the loaded configuration root.
 * OnConfigInit reads the JSON configuration file under _configFileLock and decrypts the
 * subscription password. It then checks the database settings, replaces null sections with new
 * objects and calls ResetInvalidProperties on each section. ConfigurationSet swaps in a new
 * configuration and writes it back to the same file under the same lock, encrypting the password
 * only while it is written, then raises SettingsChange. GetSettingsForHost builds client settings
 * from the client configuration, applies user group and host group overrides, and falls back to
 * the first listed skin.
 */
using BelvaZo.Core;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog.Events;
using SharedLib;
using SharedLib.Configuration;
using SharedLib.Management;
using SharedLib.Plugins;
using SharedLib.Tasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;

namespace ServerService
{
    public partial class Service : IGizmoService
    {
        #region Financial

        /// <summary>
        /// Returns the unused seconds on a time invoice line. It takes the purchased quantity times
        /// the product's minutes times 60 and subtracts the seconds recorded in UsageTime rows for
        /// that line. Example: quantity 2 of a 30-minute product gives 3600 seconds, and with 1000
        /// seconds used it returns 2600. No lower bound is applied to the difference.
        /// </summary>
        private double InvoiceLineTimeGetAvaliable(int invoiceLineTimeId, DefaultDbContext cx)
        {
            // The context belongs to the caller, and this method does not dispose it.
            ThrowIfContextIsNull(cx);

            var invoiceLineTime = cx.DemandFind<InvoiceLineTime>(invoiceLineTimeId);
            // The product is looked up before the status checks, so this lookup runs even when the
            // line then returns 0.
            var productTime = cx.DemandFind<ProductTime>(invoiceLineTime.ProductTimeId);

            //return 0 time if depleted or deleted
            if (invoiceLineTime.IsDepleted)
                return 0;

            if (invoiceLineTime.IsVoided)
                return 0;

            if (invoiceLineTime.IsDeleted)
                return 0;

            // Quantity is cast to int, which drops any fractional part, before it is scaled to
            // seconds: 2 × 30 minutes × 60 = 3600.
            var quantity = (int)invoiceLineTime.Quantity * productTime.Minutes * 60;
            // The query is read-only (AsNoTracking). DefaultIfEmpty supplies a single 0, so a line
            // with no usage rows sums to 0.
            var totalTimeUsed = cx.UsageTime.AsNoTracking().Where(x => x.InvoiceLineId == invoiceLineTimeId).Select(x => x.Seconds).DefaultIfEmpty().Sum();
            var diff = quantity - totalTimeUsed;

            return diff;
        }

        /// <summary>
        /// Same calculation for fixed-time lines, but no product is looked up because Quantity
        /// itself is in minutes. Example: quantity 90 gives 5400 seconds, minus the seconds
        /// recorded in UsageFixed rows for that line.
        /// </summary>
        private double InvoiceLineTimeFixedGetAvaliable(int invoiceLineTimeFixedId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            var invoiceLineTimeFixed = cx.DemandFind<InvoiceLineTimeFixed>(invoiceLineTimeFixedId);

            //return 0 time if depleted or deleted
            if (invoiceLineTimeFixed.IsDepleted)
                return 0;

            if (invoiceLineTimeFixed.IsVoided)
                return 0;

            if (invoiceLineTimeFixed.IsDeleted)
                return 0;

            var quantity = (int)invoiceLineTimeFixed.Quantity * 60;
            var totalTimeUsed = cx.UsageFixed.AsNoTracking().Where(x => x.InvoiceLineId == invoiceLineTimeFixedId).Select(x => x.Seconds).DefaultIfEmpty().Sum();
            var diff = quantity - totalTimeUsed;

            return diff;
        }

        /// <summary>
        /// Turns a count and a unit into a span. For example, Hours with 5 gives 5 hours and
        /// Minutes with 90 gives 1 hour 30 minutes. Any other enum value gives a zero span.
        /// </summary>
        private static TimeSpan GetExpirationSpan(ExpireAfterType expireAfterType, int value)
        {
            switch (expireAfterType)
            {
                case ExpireAfterType.Days:
                    return new TimeSpan(value, 0, 0, 0);
                case ExpireAfterType.Hours:
                    return new TimeSpan(value, 0, 0);
                case ExpireAfterType.Minutes:
                    return new TimeSpan(0, value, 0);
                default:
                    return new TimeSpan();
            }
        }

        #endregion Financial

        /// <summary>
        /// Reads the balance for the user, optionally for a host group. A null
        /// AvailableCreditedTime counts as having time. Otherwise at least 1 is needed, so 0.5
        /// returns false.
        /// </summary>
        public bool UserHasTime(int userId, int? hostGroupId)
        {
            var userBalance = UserBalanceGet(userId, hostGroupId);
            if (userBalance.AvailableCreditedTime is null || userBalance.AvailableCreditedTime >= 1)
                return true;
            
            return false;
        }

        /// <summary>
        /// Opens a short-lived context for each call and prices the given minutes at the current
        /// InternalDate.Now. The bill profile result is returned as is, including null.
        /// </summary>
        public decimal? GetMoneyForTime(int userId, int minutes)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return BillProfileGetMoneyForUser(userId: userId, minutes, InternalDate.Now, cx, true);
            }
        }
        /// <summary>
        /// Mirror of GetMoneyForTime: converts an amount of money into time for the user at the
        /// current InternalDate.Now, using its own context.
        /// </summary>
        public double? GetTimeForMoney(int userId, decimal money)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return BillProfileGetTimeForUser(userId, money, InternalDate.Now, cx, true);
            }
        }

        /// <summary>
        /// General network configuration
        /// </summary>
        public SharedLib.Configuration.ConfigurationRoot Configuration { get; protected set; }

        /// <summary>
        /// Like the other section getters, this returns null when Configuration or the intermediate
        /// Service section is null, for example before OnConfigInit has run.
        /// </summary>
        public ServiceNetworkConfig NetworkConfiguration
        {
            get
            {
                return Configuration?.Service?.Network;
            }
        }

        public ServiceGeneralConfig GeneralConfiguration
        {
            get
            {
                return Configuration?.Service?.General;
            }
        }

        public GlobalSubscriptionConfig SubscriptionConfiguration
        {
            get
            {
                return Configuration?.Global?.Subscription;
            }
        }

        /// <summary>
        /// Database configuration
        /// </summary>
        public ServiceDatabaseConfig DatabaseConfiguration
        {
            get
            {
                return Configuration?.Service?.Database;
            }
        }

        public ServiceBackupConfig BackupConfiguration
        {
            get
            {
                return Configuration?.Service?.Backup;
            }
        }

        /// <summary>
        /// Unlike the other getters, financial settings do not come from
        /// Configuration.Global.Financial. They come from an IOptionsMonitor that is resolved from
        /// ServiceProvider on first access and cached in _financialConfig. Each read returns
        /// CurrentValue, so later changes to the options are seen.
        /// </summary>
        public FinancialConfig FinancialConfiguration
        {
            get
            {
                if (_financialConfig == null)
                    _financialConfig = ServiceProvider.GetRequiredService<IOptionsMonitor<FinancialConfig>>();

                return _financialConfig.CurrentValue;
            }
        }

        public SMSGatewayConfig SMSGatewayConfig
        {
            get
            {
                return Configuration?.Service?.SMSGateway;
            }
        }

        /// <summary>
        /// Lists the skin folder names. A folder is skipped when it holds neither a Config.xml nor a
        /// config.json, so only folders with one of those files are returned. An empty list is returned
        /// if the skins folder is missing.
        /// </summary>
        public IEnumerable<string> Skins
        {
            get
            {
                var lst = new List<string>();
                if (Directory.Exists(SETTINGS_SKINS_FOLDER_PATH))
                {
                    var directories = Directory.GetDirectories(SETTINGS_SKINS_FOLDER_PATH);
                    foreach (var skinPath in directories)
                    {
                        if (!File.Exists(Path.Combine(skinPath, "Config.xml")) && !File.Exists(Path.Combine(skinPath, "config.json")))
                            continue;

                        // On a folder path, GetFileNameWithoutExtension returns the last segment
                        // with anything after its final dot removed.
                        var skinName = Path.GetFileNameWithoutExtension(skinPath);
                        lst.Add(skinName);
                    }
                }
                return lst;
            }
        }

        /// <summary>
        /// Exposes the _clientCultures field directly.
        /// </summary>
        public IEnumerable<System.Globalization.CultureInfo> ClientCultures => _clientCultures;
        #region private methods

        /// <summary>
        /// Must be invoked by OnInit
        /// Because the service may not be Initialized yet if the server service is not running
        /// This service may still provide configurations without the need for the service to be initialized
        /// </summary>
        private void OnConfigInit()
        {
            // A defaulted instance is set first. If the file is missing, the exception below
            // leaves this instance in Configuration; otherwise the deserialized object replaces
            // it.
            Configuration = new SharedLib.Configuration.ConfigurationRoot();
            Configuration.SetDefaults();

            if (File.Exists(SETTINGS_CONFIGURATION_FILE_PATH))
            {
                // ConfigurationSet takes the same lock while it writes, so a read never overlaps a
                // write of the file.
                lock (_configFileLock)
                {
                    using (var stream = new FileStream(SETTINGS_CONFIGURATION_FILE_PATH, FileMode.Open, FileAccess.Read))
                    using (var reader = new StreamReader(stream))
                    using (JsonReader jsonReader = new JsonTextReader(reader))
                    {
                        // Unknown JSON members are ignored, and null JSON values do not overwrite
                        // anything. IgnoreAndPopulate fills members that are absent from the JSON
                        // with their DefaultValue attribute values.
                        JsonSerializer jsonSerializer = new JsonSerializer();
                        jsonSerializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                        jsonSerializer.NullValueHandling = NullValueHandling.Ignore;
                        jsonSerializer.DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate;
                        Configuration = jsonSerializer.Deserialize<SharedLib.Configuration.ConfigurationRoot>(jsonReader);

                        try
                        {
                            // The password is stored encrypted in the file. If decryption fails,
                            // the error is logged and the stored value stays in place, so
                            // initialization carries on.
                            Configuration.Global.Subscription.SubscriptionPassword = Encryption.Decrypt(Configuration.Global.Subscription.SubscriptionPassword);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Failed to decrypt subscription password configuration.");
                        }
                    }
                }
            }
            else
                throw new FileNotFoundException("Configuration file not found at " + SETTINGS_CONFIGURATION_FILE_PATH + ".\nRun configuration wizard to create a new configuration file.", SETTINGS_CONFIGURATION_FILE_PATH);

            //validate configurations
            var database = Configuration.Service.Database;
            // The database settings are checked before any section is fixed up. Either exception
            // stops initialization before the database object is created.
            if (string.IsNullOrWhiteSpace(database.DbConnectionString))
                throw new ArgumentNullException("Database connection string is invalid");
            if (!Enum.IsDefined(typeof(DatabaseType), database.DbType))
                throw new ArgumentException("Database Type is invalid");
            // Contexts opened before OnDbInitialize (the options-folder pass of the start) use the configured database, created on first start.
            new GizmoDatabase(database.DbType, database.DbConnectionString, database.CommandTimeout);
            // Each section follows the same pattern: replace it with a new object if it is null,
            // then call ResetInvalidProperties. Web, Backup, SMTP, SMSGateway, Reservation and
            // both auto-invoice sections also get SetDefaults, but only when they are newly
            // created.
            if (Configuration.Global == null)
                Configuration.Global = new GlobalConfiguration();
            Configuration.Global.ResetInvalidProperties();
            if (Configuration.Service == null)
                Configuration.Service = new ServiceConfig();
            Configuration.Service.ResetInvalidProperties();
            if (Configuration.Global.Network == null)
                Configuration.Global.Network = new();
            // Global.Network is recreated when null before it is reset.
            Configuration.Global.Network.ResetInvalidProperties();
            if (Configuration.Service.Network == null)
                Configuration.Service.Network = new ServiceNetworkConfig();
            Configuration.Service.Network.ResetInvalidProperties();
            if (Configuration.Global.Subscription == null)
                Configuration.Global.Subscription = new GlobalSubscriptionConfig();
            Configuration.Global.Subscription.ResetInvalidProperties();
            if (Configuration.Global.Financial == null)
                Configuration.Global.Financial = new FinancialConfig();
            Configuration.Global.Financial.ResetInvalidProperties();
            if (Configuration.Global.WaitingLine == null)
                Configuration.Global.WaitingLine = new WaitingLineConfig();
            Configuration.Global.WaitingLine.ResetInvalidProperties();
            if (Configuration.Service.General == null)
                Configuration.Service.General = new ServiceGeneralConfig();
            Configuration.Service.General.ResetInvalidProperties();
            // Web is created here, but its ResetInvalidProperties call runs after the
            // PaymentProviders fix-up below.
            if (Configuration.Service.Web == null)
            {
                Configuration.Service.Web = new ServiceWebConfig();
                Configuration.Service.Web.SetDefaults();
            }
            if (Configuration.Global.PaymentProviders == null)
                Configuration.Global.PaymentProviders = new PaymentProvidersConfig();
            Configuration.Global.PaymentProviders.ResetInvalidProperties();
            Configuration.Service.Web.ResetInvalidProperties();
            if (Configuration.Service.Backup == null)
            {
                Configuration.Service.Backup = new ServiceBackupConfig();
                Configuration.Service.Backup.SetDefaults();
            }
            Configuration.Service.Backup.ResetInvalidProperties();
            if (Configuration.Service.SMTP == null)
            {
                Configuration.Service.SMTP = new SMTPConfig();
                Configuration.Service.SMTP.SetDefaults();
            }
            if (Configuration.Service.SMSGateway == null)
            {
                Configuration.Service.SMSGateway = new SMSGatewayConfig();
                Configuration.Service.SMSGateway.SetDefaults();
            }
            Configuration.Service.SMTP.ResetInvalidProperties();
            if (Configuration.Service.SMSGateway == null)
            {
                Configuration.Service.SMSGateway = new SMSGatewayConfig();
                Configuration.Service.SMSGateway.SetDefaults();
            }
            Configuration.Service.SMSGateway.ResetInvalidProperties();
            if (Configuration.Global.Reservation == null)
            {
                Configuration.Global.Reservation = new ReservationConfig();
                Configuration.Global.Reservation.SetDefaults();
            }
            Configuration.Global.Reservation.ResetInvalidProperties();
            if (Configuration.Service.FileSystem == null)
                Configuration.Service.FileSystem = new ServiceFileSystemConfig();
            Configuration.Service.FileSystem.ResetInvalidProperties();
            if (Configuration.Client == null)
                Configuration.Client = new ClientConfig();
            Configuration.Client.ResetInvalidProperties();
            if (Configuration.Client.Shell == null)
                Configuration.Client.Shell = new ClientShellConfig();
            Configuration.Client.Shell.ResetInvalidProperties();
            if (Configuration.Client.General == null)
                Configuration.Client.General = new ClientGeneralConfig();
            Configuration.Client.General.ResetInvalidProperties();
            // The auto-invoice settings live inside Service.General, which the check above has
            // already made non-null.
            if (Configuration.Service.General.GuestAutoInvoice == null)
            {
                Configuration.Service.General.GuestAutoInvoice = new AutoInvoiceConfig();
                Configuration.Service.General.GuestAutoInvoice.SetDefaults();
            }
            Configuration.Service.General.GuestAutoInvoice.ResetInvalidProperties();
            if (Configuration.Service.General.MemberAutoInvoice == null)
            {
                Configuration.Service.General.MemberAutoInvoice = new AutoInvoiceConfig();
                Configuration.Service.General.MemberAutoInvoice.SetDefaults();
            }
            Configuration.Service.General.MemberAutoInvoice.ResetInvalidProperties();

            //this must be present always
            if (!Directory.Exists(SETTINGS_DATA_PATH))
                Directory.CreateDirectory(SETTINGS_DATA_PATH);

            //ensure built-in skins has config files
            try
            {
                // Makes sure the skins folder exists. Then every top-level skin folder that has
                // neither composition.json nor config.json gets a default config.json. Because the
                // Skins property accepts a folder holding config.json, a folder given a file here
                // then appears in Skins.
                if (!Directory.Exists(SETTINGS_SKINS_FOLDER_PATH))
                    Directory.CreateDirectory(SETTINGS_SKINS_FOLDER_PATH);

                var skinDirectories = Directory.GetDirectories(SETTINGS_SKINS_FOLDER_PATH, "*.*", SearchOption.TopDirectoryOnly);
                foreach (var skinPath in skinDirectories)
                {
                    //old config file
                    try
                    {
                        // The try inside the loop keeps a failure in one folder from stopping the
                        // others. The outer catch covers creating and listing the skins folder.
                        // Both only log the error.
                        var configFilePath = System.IO.Path.Combine(skinPath, "config.json");
                        var compositionFilePath = System.IO.Path.Combine(skinPath, "composition.json");
                        if (!System.IO.File.Exists(compositionFilePath) && !System.IO.File.Exists(configFilePath))
                        {
                            // The Rotator object is assigned before either SetDefaults call, so
                            // the rotator is never null when it is defaulted and serialized.
                            var config = new MaterialDesignSkin.Source.MaterialConfig
                            {
                                Rotator = new Configuration.RotatorConfig()
                            };

                            config.Rotator.SetDefaults();
                            config.SetDefaults();

                            var jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
                            System.IO.File.WriteAllText(configFilePath, jsonContent);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Logger.LogError(ex, "Failed to generate default skin configuration.");
                    }
                }
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex, "Failed to initialize skins directory.");
            }
        }

        #endregion private methods

        #region IConfigurableService

        /// <summary>
        /// Returns the live object held by Configuration, not a copy.
        /// </summary>
        public SharedLib.Configuration.ConfigurationRoot ConfigurationGet()
        {
            return Configuration;
        }

        /// <summary>
        /// A null argument throws before anything changes. The assignment happens before the lock,
        /// so readers see the new configuration even if the file write then fails.
        /// </summary>
        public void ConfigurationSet(SharedLib.Configuration.ConfigurationRoot configuration)
        {
            Configuration = configuration ?? throw new ArgumentNullException("configuration");

            lock (_configFileLock)
            {
                //change password to encrypted string to save to hard drive
                var oldPassword = Configuration.Global.Subscription.SubscriptionPassword;

                try
                {
                    try
                    {
                        // If encryption fails, the error is logged and the save continues.
                        Configuration.Global.Subscription.SubscriptionPassword = Encryption.Encrypt(Configuration.Global.Subscription.SubscriptionPassword);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Failed to encrypt subscription password configuration.");
                    }

                    //create file if it doesnt exist
                    using (var stream = new FileStream(SETTINGS_CONFIGURATION_FILE_PATH, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        // With the openOrCreate the file wont get over written, so I set it to 0
                        stream.SetLength(0);

                        // DefaultValueHandling.Include writes members that hold default values,
                        // and nulls are left out. Loading uses IgnoreAndPopulate, so the omitted
                        // nulls come back as default values.
                        using (var writer = new StreamWriter(stream))
                        using (JsonWriter jsonWriter = new JsonTextWriter(writer))
                        {
                            JsonSerializer jsonSerializer = new JsonSerializer();
                            jsonSerializer.Formatting = Formatting.Indented;
                            jsonSerializer.DefaultValueHandling = DefaultValueHandling.Include;
                            jsonSerializer.NullValueHandling = NullValueHandling.Ignore;
                            jsonSerializer.Serialize(jsonWriter, Configuration);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Write errors are logged and not rethrown, so the caller is not told that the
                    // save failed.
                    Logger.LogError(ex, "Failed to save server configuration to json file.");
                }
                finally
                {
                    //restore password
                    Configuration.Global.Subscription.SubscriptionPassword = oldPassword;
                }
            }

            // Raised after the lock is released, and also when the save failed.
            SettingsChange?.Invoke(this, new SettingsChangedEventArgs());
        }

        #endregion IConfigurable Service

        #region private methods

        /// <summary>
        /// Builds the settings sent to one host. Plugins include only enabled client-scope
        /// libraries, and integration is always disabled. TurnOffTimeOut is 0 unless
        /// TurnOffIdleComputers is on, and PendingSessionTimeout is null unless
        /// LogoutDisconnectedClients is on. User group and host group overrides are applied
        /// afterwards.
        /// </summary>
        private ClientSettings GetSettingsForHost(HostComputer hostComputer)
        {
            if (hostComputer == null)
                throw new ArgumentNullException("hostComputer");

            // Here global refers to the Client section itself, not to Configuration.Global.
            var global = Configuration.Client;
            var general = this.Configuration.Client.General;
            var shell = this.Configuration.Client.Shell;

            var settings = new ClientSettings
            {
                Plugins = new System.Collections.ObjectModel.ObservableCollection<PluginConfiguration>(PluginLibGet(ModuleScopes.Client).Where(lib => lib.IsEnabled).Select(x => Convert(x))),
                Variables = new System.Collections.ObjectModel.ObservableCollection<SharedLib.Management.Variable>(VariableGet(ModuleScopes.Client).Select(x => Convert(x))),
                Tasks = new System.Collections.ObjectModel.ObservableCollection<ITask>(ClientTaskGet().Select(x => Convert(x))),
                Mappings = new System.Collections.ObjectModel.ObservableCollection<IMappingsConfiguration>(MappingGet().Select(x => Convert(x))),
                Integration = new IntegrationSettings
                {
                    ContractName = null,
                    IsEnabled = false,
                    ServerIp = null,
                    ServerPort = 0
                },

                //File system
                MounterPath = global.MounterPath,
                MounterOptions = global.MounterOptions,
                IsPersonalStorageEnabled = global.IsPersonalStorageEnabled,
                PersonalStorageSize = (uint)global.PersonalStorageSize,
                PersonalStorageDriveLetter = global.PersonalStorageDriveLetter,
                RedirectedFolders = global.RedirectedFolders,
                TurnOffTimeOut = global.TurnOffIdleComputers ? global.TurnOffTimeOut : 0,
                TurnOffIdleSleepEnable = global.TurnOffIdleSleepEnable,
                AllocateDiskSpace = global.AllocateDiskSpace,
                DiskAllocation = global.DiskAllocation,
                ConfirmLogout = global.ConfirmLogout,

                //General
                DataPath = general.DataPath,
                ManagerPassword = general.ManagerPassword,
                IsAgeRatingsEnabled = general.IsAgeRatingsEnabled,
                IsOrderingEnabled = general.IsOrderingEnabled,
                IsClientRegistrationEnabled = general.IsClientRegistrationEnabled,
                IsConcurrentExecutionLimitEnabled = general.IsConcurrentExecutionLimitEnabled,
                RegistrationVerificationMethod = general.VerificationMethod,
                PasswordRecoveryMethod = general.RecoveryMethod,

                //Shell
                ShellEnabled = true,
                SkinName = shell.SkinName,
                IsDesktopEnabled = shell.IsDesktopEnabled,
                Language = shell.Language,
                LogoutAction = shell.LogoutAction,
                TimeNotificationMessage = shell.TimeNotificationMessage,
                TimeLeftWarningType = shell.TimeLeftWarningType,
                TimeLeftWarning = shell.TimeLeftWarning,
                VirtualDesktopItems = shell.VirtualDesktopItems?.ToDictionary(x => (Win32API.Headers.Shlobj.Defenitions.CSIDL)x, y => true),
                DisableStartMenu = shell.DisableStarMenu,
                StickyShell = shell.StickyShell,
                DisableDesktopSwitching = shell.DisableDesktopSwitching,
                DisplayLogoutButton = true,
                Number = hostComputer.Number,
                Name = hostComputer.Name,
                HostGroupId = hostComputer.HostGroupId,
                HostGuid = hostComputer.Guid,
                HostId = hostComputer.Id,
                TimeNotifications = shell.TimeNotifications,

                PendingSessionTimeout = this.Configuration.Service.General.LogoutDisconnectedClients
                ? (int?)this.Configuration.Service.General.PendingSessionTimeout : null,

                EnableLoginBlock = this.Configuration.Global.Reservation.EnableLoginBlock,
                LoginBlockTime = this.Configuration.Global.Reservation.LoginBlockTime,

                EnableLoginUnblock = this.Configuration.Global.Reservation.EnableLoginUnblock,
                LoginUnblockTime = this.Configuration.Global.Reservation.LoginUnblockTime
            };

            // A user group is applied only when the host has a dispatcher and a current session
            // user can be read from it.
            var hostDispatcher = this.HostGetDispatcher(hostComputer.Id);

            UserGroup userGroup = null;
            if (hostDispatcher is not null && TryGetCurrentSessionUserId(hostDispatcher, out var userId))
                userGroup = UserGroupGetByUserId(userId);

            if (userGroup is not null)
            {
                //override client settings with user group configuration
                settings.DisplayLogoutButton = !userGroup.Options.HasFlag(UserGroupOptionType.HideLogoutButton);

                // Personal storage needs both the client-wide switch and the group's
                // PersonalStorageEnabled option. If either is off, storage is disabled.
                settings.IsPersonalStorageEnabled = global.IsPersonalStorageEnabled && userGroup.Options.HasFlag(UserGroupOptionType.PersonalStorageEnabled);

                // The group's age rating setting is used only when its OverrideAgeRating flag is
                // set. Otherwise the client-wide value stays.
                if (userGroup.Overrides.HasFlag(GroupOverrides.OverrideAgeRating))
                    settings.IsAgeRatingsEnabled = userGroup.IsAgeRatingEnabled;
            }

            // A host group skin replaces the shell skin only when it is not blank. The group name
            // is copied whenever the group is found.
            var hostGroup = hostComputer.HostGroupId is null ? null : this.HostGroupGet(hostComputer.HostGroupId.Value);
            if (hostGroup is not null)
            {
                if (!string.IsNullOrWhiteSpace(hostGroup.SkinName))
                    settings.SkinName = hostGroup.SkinName;

                settings.HostGroupName = hostGroup.Name;
            }

            // Falls back when the chosen skin is blank or SkinExist rejects it. FirstOrDefault
            // gives null when no skin folder qualifies.
            if (string.IsNullOrWhiteSpace(settings.SkinName) || !SkinExist(settings.SkinName))
            {
                //fallback to first client skin
                settings.SkinName = this.Skins.FirstOrDefault();
            }

            return settings;
        }
        #endregion private methods
    }
}
