namespace SharedLib.Configuration
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The server's settings file (service.json): service, global and client sections.
    /// </summary>
    public class ConfigurationRoot
    {
        public ServiceConfig Service { get; set; }
        public GlobalConfiguration Global { get; set; }
        public ClientConfig Client { get; set; }

        /// <summary>
        /// Creates every section with its defaults.
        /// </summary>
        public void SetDefaults()
        {
            // Each section is replaced with a new instance before its own defaults apply, so any
            // loaded values in these sections are discarded.
            Service = new ServiceConfig();
            Service.SetDefaults();
            Global = new GlobalConfiguration();
            Global.SetDefaults();
            Client = new ClientConfig();
            Client.SetDefaults();
        }
    }

    /// <summary>
    /// Base of the configuration sections.
    /// </summary>
    public abstract class ConfigBase
    {
        /// <summary>
        /// Puts the default back in place of every value the section cannot use.
        /// </summary>
        public virtual void ResetInvalidProperties()
        {
        }

        /// <summary>
        /// The base does nothing, so a section that does not override this keeps only its property
        /// initializers.
        /// </summary>
        public virtual void SetDefaults()
        {
        }
    }

    public class ServiceConfig : ConfigBase
    {
        public ServiceDatabaseConfig Database { get; set; }
        public ServiceNetworkConfig Network { get; set; }
        public ServiceGeneralConfig General { get; set; }
        public ServiceWebConfig Web { get; set; }
        public ServiceBackupConfig Backup { get; set; }
        public SMTPConfig SMTP { get; set; }
        public SMSGatewayConfig SMSGateway { get; set; }
        public ServiceFileSystemConfig FileSystem { get; set; }
        public FinancialConfig Finance { get; set; }
        public SchedulerConfig Scheduler { get; set; }

        /// <summary>
        /// Assigns new instances to the sub-sections, so sub-section values set earlier on this
        /// object are discarded.
        /// </summary>
        public override void SetDefaults()
        {
            Database = new ServiceDatabaseConfig();
            Database.SetDefaults();
            Network = new ServiceNetworkConfig();
            Network.SetDefaults();
            General = new ServiceGeneralConfig();
            Web = new ServiceWebConfig();
            Backup = new ServiceBackupConfig();
            SMTP = new SMTPConfig();
            SMSGateway = new SMSGatewayConfig();
            FileSystem = new ServiceFileSystemConfig();
            Finance = new FinancialConfig();
        }
    }

    public class ServiceDatabaseConfig : ConfigBase
    {
        public DatabaseType DbType { get; set; }
        public string DbConnectionString { get; set; }

        /// <summary>
        /// Seconds a database command may run; 0 or less means the provider's default.
        /// </summary>
        public int CommandTimeout { get; set; }

        public override void SetDefaults()
        {
            // CommandTimeout stays 0 here, which its own comment defines as the provider's
            // default.
            DbType = DatabaseType.MySQL;
        }
    }

    public class ServiceNetworkConfig : ConfigBase
    {
        public const int DEFAULT_BIND_PORT = 44966;
        public const int DEFAULT_MANAGER_BIND_PORT = 44967;
        public const int DEFAULT_BACKLOG = 50;

        /// <summary>
        /// Initializer default. ResetInvalidProperties writes the same value back when the text
        /// does not parse.
        /// </summary>
        public string BindIpAddress { get; set; } = "0.0.0.0";
        public int BindPort { get; set; } = DEFAULT_BIND_PORT;
        public int ManagerBindPort { get; set; } = DEFAULT_MANAGER_BIND_PORT;
        public int BackLog { get; set; } = DEFAULT_BACKLOG;
        public bool AutoDiscoverClients { get; set; }
        public bool RestoreHostnames { get; set; }
        public bool RegisteredOnly { get; set; }

        public override void ResetInvalidProperties()
        {
            if (!System.Net.IPAddress.TryParse(BindIpAddress, out _))
                BindIpAddress = "0.0.0.0";
            // Ports are 16 bit, so valid values are 1 to 65535. Zero is rejected too rather than
            // passed on. For example, 70000 or -1 becomes 44966.
            if (BindPort <= 0 || BindPort > ushort.MaxValue)
                BindPort = DEFAULT_BIND_PORT;
            // Checked on its own against the same 1 to 65535 range, so an invalid manager port
            // resets only itself and leaves BindPort untouched.
            if (ManagerBindPort <= 0 || ManagerBindPort > ushort.MaxValue)
                ManagerBindPort = DEFAULT_MANAGER_BIND_PORT;
            // Only zero or negative values are replaced, so any positive backlog is kept, however
            // large.
            if (BackLog <= 0)
                BackLog = DEFAULT_BACKLOG;
        }
    }

    public class ServiceGeneralConfig : ConfigBase
    {
        public bool AutoUpdateClient { get; set; }
        public bool AutoDowngradeClient { get; set; }
        public bool AutomaticReloginGuests { get; set; }
        public bool AutomaticReloginMembers { get; set; }
        public int BubbleTimeout { get; set; }
        public bool ExecuteBatchFilesOnComputers { get; set; }
        public AutoInvoiceConfig GuestAutoInvoice { get; set; }
        public AutoInvoiceConfig MemberAutoInvoice { get; set; }
        public bool LogoutDisconnectedClients { get; set; }
        public int PendingSessionTimeout { get; set; }
        public bool TerminatePendingSessions { get; set; }
        public bool WithholdUnpaidSessionDeposits { get; set; }
        public bool? StartTimerOnDestinationPCIfCarriedOverFromANonBillingPC { get; set; }
        public AgeHourRestrictionsConfig AgeHourRestrictions { get; set; }
        public bool ForceUserBalanceReprocess { get; set; }

        public override void ResetInvalidProperties()
        {
            // Negative values are clamped to 0, not reset to a separate default, and 0 itself is
            // kept.
            if (PendingSessionTimeout < 0)
                PendingSessionTimeout = 0;
            if (BubbleTimeout < 0)
                BubbleTimeout = 0;
        }
    }

    /// <summary>
    /// Automatic invoicing of ended usage sessions.
    /// </summary>
    public class AutoInvoiceConfig : ConfigBase
    {
        public bool AutoInvoice { get; set; }
        public bool AutoPay { get; set; }

        /// <summary>
        /// Minutes after the session end the invoice is made.
        /// </summary>
        public int AfterMinutes { get; set; }

        public override void ResetInvalidProperties()
        {
            // A negative delay becomes 0, meaning the invoice is made at the session end.
            if (AfterMinutes < 0)
                AfterMinutes = 0;
        }
    }

    public class AgeHourRestrictionsConfig
    {
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new instance holds no restrictions even when IsEnabled is
        /// true.
        /// </summary>
        public List<AgeHourRestrictionConfig> Restrictions { get; set; } = new List<AgeHourRestrictionConfig>();
    }

    public class AgeHourRestrictionConfig
    {
        public int MaximumAge { get; set; }
        public TimeSpan TimeFrom { get; set; }
        public TimeSpan TimeTo { get; set; }
    }

    public class ServiceWebConfig : ConfigBase
    {
        public const int DEFAULT_PORT = 8080;

        public string TokenSecret { get; set; }

        /// <summary>
        /// Port of the web server (API, pages, hubs, web sockets).
        /// </summary>
        public int Port { get; set; } = DEFAULT_PORT;

        public override void SetDefaults()
        {
            // Repeats the initializer so calling this on an existing instance also puts 8080 back.
            Port = DEFAULT_PORT;
        }

        public override void ResetInvalidProperties()
        {
            // Same 1 to 65535 rule as the other ports. For example, 0 or 65536 becomes 8080.
            if (Port <= 0 || Port > ushort.MaxValue)
                Port = DEFAULT_PORT;
        }
    }

    public class ServiceBackupConfig : ConfigBase
    {
        public const int DEFAULT_MAX_FILES = 10;

        /// <summary>
        /// Whether the daily backup runs.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Time of day the daily backup runs; none means no scheduled backup.
        /// </summary>
        public TimeSpan? Time { get; set; }

        /// <summary>
        /// Folder of the backups; blank means the Backup folder under the data path.
        /// </summary>
        public string BackupFolder { get; set; }

        public int MaxFiles { get; set; }

        /// <summary>
        /// MaxFiles has no initializer, so a new instance holds 0 until this runs.
        /// ResetInvalidProperties would also turn that 0 into 10.
        /// </summary>
        public override void SetDefaults()
        {
            MaxFiles = DEFAULT_MAX_FILES;
        }

        public override void ResetInvalidProperties()
        {
            if (MaxFiles <= 0)
                MaxFiles = DEFAULT_MAX_FILES;
        }
    }

    public class SMTPConfig : ConfigBase
    {
        public const int DEFAULT_PORT = 25;

        public bool IsEnabled { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public SMTPSecurity SMTPSecurity { get; set; }
        public bool EnableAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ReplyToAddress { get; set; }

        /// <summary>
        /// Port has no initializer, so a new instance holds 0 until this runs.
        /// ResetInvalidProperties maps 0, or anything above 65535, back to 25.
        /// </summary>
        public override void SetDefaults()
        {
            Port = DEFAULT_PORT;
        }

        public override void ResetInvalidProperties()
        {
            if (Port <= 0 || Port > ushort.MaxValue)
                Port = DEFAULT_PORT;
        }
    }

    public class SMSGatewayConfig : ConfigBase
    {
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Id of the SMS provider in use.
        /// </summary>
        public Guid? Current { get; set; }
    }

    /// <summary>
    /// Report mails sent on a schedule.
    /// </summary>
    public class SchedulerConfig
    {
        /// <summary>
        /// No initializer, unlike the lists on ReportScheduledTask, so Tasks is null until
        /// assigned.
        /// </summary>
        public List<ReportScheduledTask> Tasks { get; set; }
    }

    public class ReportScheduledTask
    {
        public string Name { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Time of day the reports are sent.
        /// </summary>
        public TimeSpan? Time { get; set; }

        public ReportPeriodTypes ReportPeriodType { get; set; }
        /// <summary>
        /// Initialized empty, so iterating a new task needs no null check.
        /// </summary>
        public List<ReportRecipient> Recipients { get; set; } = new List<ReportRecipient>();
        public List<ReportMailTask> ReportMailTasks { get; set; } = new List<ReportMailTask>();
    }

    public class ReportRecipient
    {
        public string Email { get; set; }
        public bool IsActive { get; set; }
    }

    public class ReportMailTask
    {
        public ReportTypes ReportType { get; set; }

        /// <summary>
        /// Comma separated report parameters.
        /// </summary>
        public string Parameters { get; set; }
    }

    /// <summary>
    /// Periods a scheduled report covers.
    /// </summary>
    [Flags]
    public enum ReportPeriodTypes
    {
        /// <summary>
        /// Powers of two so periods can be combined. For example, Daily | Monthly is 5 and still
        /// tests true for both flags.
        /// </summary>
        Daily = 1,
        Weekly = 2,
        Monthly = 4,
        Yearly = 8,
    }

    /// <summary>
    /// Reports a scheduled report mail can carry.
    /// </summary>
    public enum ReportTypes
    {
        /// <summary>
        /// Values come from position, 0 to 22. Inserting or reordering members changes the number
        /// of every later member, which matters wherever these are stored as numbers.
        /// </summary>
        ApplicationReport,
        ApplicationsReport,
        AssetsLogReport,
        BalanceReport,
        HostUsageReport,
        InvoiceReport,
        InvoicesLogReport,
        LicenseReport,
        LicensesReport,
        OverviewReport,
        ProductReport,
        ProductsReport,
        ProductsLogReport,
        SessionsLogReport,
        ShiftsLogReport,
        StockReport,
        TopUsersReport,
        TransactionsLogReport,
        UserReport,
        ZLogReport,
        ZReport,
        OrdersLogReport,
        OrdersStatisticsReport,
    }

    public class ServiceFileSystemConfig : ConfigBase
    {
        public string UsersDataPath { get; set; }
        public string DefaultsUserDataPath { get; set; }
    }

    public class GlobalConfiguration : ConfigBase
    {
        public GlobalNetworkConfig Network { get; set; } = new GlobalNetworkConfig();
        public GlobalSubscriptionConfig Subscription { get; set; }
        public FinancialConfig Financial { get; set; }
        public WaitingLineConfig WaitingLine { get; set; }
        public PaymentProvidersConfig PaymentProviders { get; set; }
        public ReservationConfig Reservation { get; set; }

        public override void SetDefaults()
        {
            // Replaces the instance created by the property initializer, so any values set on
            // Network before this call are lost.
            Network = new GlobalNetworkConfig();
            Subscription = new GlobalSubscriptionConfig();
            Financial = new FinancialConfig();
            WaitingLine = new WaitingLineConfig();
            PaymentProviders = new PaymentProvidersConfig();
            Reservation = new ReservationConfig();
            Reservation.SetDefaults();
        }
    }

    public class GlobalNetworkConfig : ConfigBase
    {
    }

    public class GlobalSubscriptionConfig : ConfigBase
    {
        public string SubscriptionUsername { get; set; }
        public string SubscriptionPassword { get; set; }
    }

    public class FinancialConfig : ConfigBase
    {
        public decimal TimeSaleVAT { get; set; }
        public bool EnableFiscalPrinter { get; set; }
        public GlobalTaxSystems GlobalTaxSystem { get; set; }

        /// <summary>
        /// Fiscal printer tax system of products and of services.
        /// </summary>
        public int ProductsTaxSystemType { get; set; }
        public int ServicesTaxSystemType { get; set; }

        public bool TreatDepositsAsService { get; set; }
        public string DepositServiceName { get; set; }
        public string BusinessVatId { get; set; }

        /// <summary>
        /// Only negatives are clamped to 0. There is no upper bound, so any non-negative rate is
        /// kept.
        /// </summary>
        public override void ResetInvalidProperties()
        {
            if (TimeSaleVAT < 0)
                TimeSaleVAT = 0;
        }
    }

    public class WaitingLineConfig : ConfigBase
    {
        public bool EnableLogoutGreacePeriod { get; set; }
        public int LogoutGracePeriod { get; set; }
        public int NextInLineTime { get; set; }
        public bool RemoveFromAllOnLogin { get; set; }
        public int RemoveTime { get; set; }
    }

    public class PaymentProvidersConfig : ConfigBase
    {
        public bool AllowCustomValue { get; set; }
        public decimal MinimumAmount { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a new instance holds no preset amounts.
        /// </summary>
        public List<decimal> Presets { get; set; } = new List<decimal>();
        public string PaymentSuccessUrl { get; set; }
        public string PaymentCancelUrl { get; set; }

        public override void ResetInvalidProperties()
        {
            // Negatives become 0. Positive minimums are never capped here.
            if (MinimumAmount < 0)
                MinimumAmount = 0;
        }
    }

    public class ReservationConfig : ConfigBase
    {
        public bool EnableLoginBlock { get; set; }
        public bool EnableLoginUnblock { get; set; }
        public int LoginBlockTime { get; set; }
        public int LoginUnblockTime { get; set; }
    }

    public class ClientConfig : ConfigBase
    {
        public ClientShellConfig Shell { get; set; }
        public ClientGeneralConfig General { get; set; }
        public string MounterPath { get; set; } = @"C:\Program Files\DAEMON Tools Lite\daemon.exe";
        public string MounterOptions { get; set; } = "-mount";
        public bool IsPersonalStorageEnabled { get; set; }
        public int PersonalStorageSize { get; set; }
        public string PersonalStorageDriveLetter { get; set; }
        public KnownFolderTypes RedirectedFolders { get; set; }
        public bool TurnOffIdleComputers { get; set; }
        public int TurnOffTimeOut { get; set; }
        public bool TurnOffIdleSleepEnable { get; set; }
        public bool AllocateDiskSpace { get; set; }
        public FreeSpaceAllocations DiskAllocation { get; set; }
        public bool ConfirmLogout { get; set; }

        public override void SetDefaults()
        {
            Shell = new ClientShellConfig();
            General = new ClientGeneralConfig();
        }

        public override void ResetInvalidProperties()
        {
            // Both values clamp at 0 rather than returning to a default. Positive values are kept
            // unchanged.
            if (PersonalStorageSize < 0)
                PersonalStorageSize = 0;
            if (TurnOffTimeOut < 0)
                TurnOffTimeOut = 0;
        }
    }

    public class ClientShellConfig : ConfigBase
    {
        public bool IsGracePeriodEnabled { get; set; }
        public int GracePeriodTime { get; set; }
        public string SkinName { get; set; } = "default";
        public bool IsDesktopEnabled { get; set; }
        public string Language { get; set; }
        public LogoutAction LogoutAction { get; set; }
        public string TimeNotificationMessage { get; set; }
        public TimeLeftWarningType TimeLeftWarningType { get; set; }
        public int TimeLeftWarning { get; set; }
        /// <summary>
        /// No initializer, so this list is null until assigned.
        /// </summary>
        public List<int> VirtualDesktopItems { get; set; }
        public bool DisableStarMenu { get; set; }
        public bool StickyShell { get; set; }
        public bool DisableDesktopSwitching { get; set; }
        /// <summary>
        /// No initializer, so this list is null until assigned.
        /// </summary>
        public List<TimeNotification> TimeNotifications { get; set; }
    }

    public class ClientGeneralConfig : ConfigBase
    {
        public string DataPath { get; set; } = @"%ALLUSERSPROFILE%\Application Data\CyreLia\Gizmo Client\";
        public string ManagerPassword { get; set; }
        public bool IsAgeRatingsEnabled { get; set; }
        public bool IsOrderingEnabled { get; set; }
        public bool IsClientRegistrationEnabled { get; set; }
        public bool IsWebRegistrationEnabled { get; set; }
        public bool IsConcurrentExecutionLimitEnabled { get; set; }
        public RegistrationVerificationMethod VerificationMethod { get; set; }
        public UserRecoveryMethod RecoveryMethod { get; set; }
        /// <summary>
        /// The constant is declared further down. Constants are compile-time values, so declaration
        /// order does not matter here.
        /// </summary>
        public int ConfirmationCodeLength { get; set; } = DEFAULT_CONFIRMATION_CODE_LENGTH;
        public KeyGenerationCharacters ConfirmationCodeCharacters { get; set; }

        public const int DEFAULT_CONFIRMATION_CODE_LENGTH = 6;

        public override void ResetInvalidProperties()
        {
            // Zero or negative lengths fall back to 6. There is no upper limit, so a length of 50
            // is kept.
            if (ConfirmationCodeLength <= 0)
                ConfirmationCodeLength = DEFAULT_CONFIRMATION_CODE_LENGTH;
        }
    }
}
