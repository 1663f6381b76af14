/*
 * Holds a client machine's configuration as a settings object that raises a change notification
 * from most setters, and reads and writes a few machine-wide values in the Windows registry.
 * DataPath is the hub of the instance state. Setting it derives the Skins, Plugins, Cache,
 * Modules, Languages and Drivers folders through InitializePaths, and ExpandPaths later replaces
 * environment variables in all of them. SetDefaults and Initialize fill an instance either from
 * built-in values or by copying another instance, and Initialize sets IsInitialized only after the
 * paths are settled. The static helpers share one registry key, with a current-user fallback for
 * connection data, and SaveSettings stores DataPath there before the base class saves.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TransformLib.Encryption;
using Win32API.Headers.Shlobj.Defenitions;

namespace SharedLib.Configuration
{
    /// <summary>
    /// Binary formatters copy fields except those marked NonSerialized, and the data contract
    /// serializer copies only DataMember members. The XmlSerializer instead uses public read/write
    /// properties not marked XmlIgnore. So each property's attribute set decides which formats
    /// carry it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ClientSettings : SharedSettings
    {
        /// <summary>
        /// Left out of binary streams, so after binary deserialization this is null until the
        /// Connection getter creates an empty ConnectionSettings.
        /// </summary>
        [NonSerialized]
        private ConnectionSettings connectionSettings;
        /// <summary>
        /// Excluded from binary streams in the same way; the FileServer getter creates a new
        /// instance whenever this is null.
        /// </summary>
        [NonSerialized]
        private FileServerSettings fileServerSettings;

        // GizmoUI
        private bool shellEnabled = false;
        private string skinName;
        private string mstrMounterPath;
        private string mstrMounterOptions;
        private bool mboolCheckLoaderExitCode;
        private bool mboolRebootOnChange;
        /// <summary>
        /// Backing field for the obsolete NetworkLockTimeout, which data contracts still carry and
        /// Initialize still copies.
        /// </summary>
        private TimeSpan mspanNetworkLockTimeout;
        private bool mboolNetworkLock;

        // GizmoManager
        private string managerPassword;

        // GizmoCommon
        private string dataPath;
        private string cachePath;
        private string pluginsPath;
        private string languagePath;
        private string skinsPath;
        private string modulesPath;
        private bool isPersonalStorageEnabled;
        /// <summary>
        /// Newly constructed instances start with KnownFolderTypes.All.
        /// </summary>
        private KnownFolderTypes redirectedFolders = KnownFolderTypes.All;
        /// <summary>
        /// Stays null until the VirtualDesktopItems getter first runs, which fills in nine shell
        /// locations, each mapped to false.
        /// </summary>
        private Dictionary<CSIDL, bool> virtualDesktopItems;
        /// <summary>
        /// The default letter string includes the colon, in the form "U:".
        /// </summary>
        private string personalStorageLetter = "U:";
        private uint personalStorageSize = 1000;
        private int number;
        /// <summary>
        /// Never saved in binary form, so a deserialized instance reads false here until Initialize
        /// runs on it.
        /// </summary>
        [NonSerialized]
        private bool isInitialized;
        private bool isDesktopEnabled = true;
        private bool displayLogoutButton;
        private int turnOffTimeOut = 0;
        private string timeNotificationMessage = string.Empty;
        private bool confirmLogout = false;
        private bool allocateDiskSpace = true;
        private FreeSpaceAllocations diskAllocation;
        private bool isAgeRatingsEnabled;
        private string driversPath;

        /// <summary>
        /// A field marked OptionalField with a version number lets binary streams written before
        /// that version deserialize without it. Because OnDeserializing assigns nothing, such a
        /// missing field keeps its type default: 0, false, null or Guid.Empty.
        /// </summary>
        [OptionalField(VersionAdded = 3)]
        private int timeLeftWarning;

        [OptionalField(VersionAdded = 4)]
        private TimeLeftWarningType timeLeftWarningType;

        [OptionalField(VersionAdded = 5)]
        private bool disableStartMenu;
        [OptionalField(VersionAdded = 5)]
        private bool stickyShell;

        [OptionalField(VersionAdded = 6)]
        private bool turnOffIdleSleepEnable;

        [OptionalField(VersionAdded = 7)]
        private bool disableDesktopSwitching;

        [OptionalField(VersionAdded = 8)]
        private bool isOrderingEnabled;

        [OptionalField(VersionAdded = 9)]
        private bool isClientRegistrationEnabled;
        [OptionalField(VersionAdded = 9)]
        private RegistrationVerificationMethod registrationVerificationMethod;

        [OptionalField(VersionAdded = 10)]
        private bool isConcurrentExecutionLimitEnabled;

        /// <summary>
        /// These three identity fields were added together. Streams older than version 11 leave
        /// Name, HostGroupId and HostGroupName all null.
        /// </summary>
        [OptionalField(VersionAdded = 11)]
        private string name;
        [OptionalField(VersionAdded = 11)]
        private int? hostGroupId;
        [OptionalField(VersionAdded = 11)]
        private string hostGroupName;

        [OptionalField(VersionAdded = 12)]
        private List<TimeNotification> timeNotifications;

        [OptionalField(VersionAdded = 13)]
        private int? pendingSessionTimeout;

        [OptionalField(VersionAdded = 14)]
        private UserRecoveryMethod passwordRecoveryMethod;

        /// <summary>
        /// The HostId and HostGuid properties carry no DataMember, so data contracts skip them;
        /// binary streams still hold these fields, and older ones leave 0 and Guid.Empty.
        /// </summary>
        [OptionalField(VersionAdded = 15)]
        private int hostId;
        [OptionalField(VersionAdded = 15)]
        private Guid hostGuid;

        /// <summary>
        /// The four login block fields also have properties without DataMember, so only binary and
        /// XML serialization carry them.
        /// </summary>
        [OptionalField(VersionAdded = 16)]
        private bool enableLoginBlock;
        [OptionalField(VersionAdded = 16)]
        private int loginBlockTime;
        [OptionalField(VersionAdded = 16)]
        private bool enableLoginUnblock;
        [OptionalField(VersionAdded = 16)]
        private int loginUnblockTime;

        #region Backward Compability
        /// <summary>
        /// Kept for callers of the older API. XmlIgnore keeps it out of XML, and NonSerialized on
        /// the field keeps it out of binary streams.
        /// </summary>
        [XmlIgnore]
        [Obsolete]
        public FileServerSettings FileServer
        {
            get
            {
                // Lazy creation means the getter never hands out null, even after a caller assigns
                // null through the setter.
                if (fileServerSettings == null)
                {
                    fileServerSettings = new FileServerSettings();
                }
                return fileServerSettings;
            }
            set
            {
                fileServerSettings = value;
                RaisePropertyChanged("FileServer");
            }
        }
        #endregion
        #region "GizmoUI"
        /// <summary>
        /// Marked obsolete and XmlIgnore, but still a DataMember, so data contracts keep exchanging
        /// it.
        /// </summary>
        [DataMember]
        [Obsolete]
        [XmlIgnore]
        public TimeSpan NetworkLockTimeout
        {
            get { return mspanNetworkLockTimeout; }
            set
            {
                mspanNetworkLockTimeout = value;
                RaisePropertyChanged("NetworkLockTimeout");
            }
        }
        [DataMember]
        [Obsolete]
        [XmlIgnore]
        public bool NetworkLock
        {
            get { return mboolNetworkLock; }
            set
            {
                mboolNetworkLock = value;
                RaisePropertyChanged("NetworkLock");
            }
        }
        #endregion

        #region "GizmoManager"
        /// <summary>
        /// Stores the value without encoding it. Initialize uses this to copy an already encoded
        /// password, because going through ManagerPassword would encode the encoded string a second
        /// time.
        /// </summary>
        [Obsolete]
        private string ManagerPasswordInternal
        {
            get { return managerPassword; }
            set
            {
                managerPassword = value;
                RaisePropertyChanged("ManagerPassword");
            }
        }
        #endregion

        #region Bool Flags
        [Obsolete]
        [XmlIgnore]
        [DataMember]
        public bool RebootOnChange
        {
            get { return mboolRebootOnChange; }
            set
            {
                mboolRebootOnChange = value;
                RaisePropertyChanged("RebootOnChange");
            }
        }
        [DataMember]
        [Obsolete]
        [XmlIgnore]
        public bool CheckLoaderExitCode
        {
            get { return mboolCheckLoaderExitCode; }
            set
            {
                mboolCheckLoaderExitCode = value;
                RaisePropertyChanged("CheckLoaderExitCode");
            }
        }
        #endregion

        #region Paths
        /// <summary>
        /// Derived only from DataPath. XmlIgnore keeps it out of XML, and the protected setter
        /// leaves InitializePaths and ExpandPaths as the usual writers.
        /// </summary>
        [XmlIgnore]
        public string ModulesPath
        {
            get { return modulesPath; }
            protected set
            {
                modulesPath = value;
                RaisePropertyChanged("ModulesPath");
            }
        }
        [XmlIgnore]
        public string PluginsPath
        {
            get { return pluginsPath; }
            protected set
            {
                pluginsPath = value;
                RaisePropertyChanged("PluginsPath");
            }
        }
        [XmlIgnore]
        public string CachePath
        {
            get { return cachePath; }
            protected set
            {
                cachePath = value;
                RaisePropertyChanged("CachePath");
            }
        }
        [XmlIgnore]
        public string SkinsPath
        {
            get { return skinsPath; }
            protected set
            {
                skinsPath = value;
                RaisePropertyChanged("SkinsPath");
            }
        }

        [XmlIgnore]
        public string LanguagePath
        {
            get { return languagePath; }
            protected set
            {
                languagePath = value;
                RaisePropertyChanged("LanguagePath");
            }
        }
        /// <summary>
        /// Derived from DataPath in the same way as the other folder paths.
        /// </summary>
        [XmlIgnore]
        public string DriversPath {
            get { return driversPath; }
            protected set 
            {
                driversPath = value;
            }
        }
        /// <summary>
        /// Within this class, only the end of Initialize sets this to true.
        /// </summary>
        [XmlIgnore]
        public bool IsInitialized
        {
            get { return isInitialized; }
            protected set
            {
                isInitialized = value;
                RaisePropertyChanged("IsInitialized");
            }
        }
        #endregion
        #region Not Serializable Fields
        /// <summary>
        /// Checks that DataPath holds some non-whitespace text. Once the DataPath setter has run,
        /// this is true, because the setter replaces blank input with a default path.
        /// </summary>
        [XmlIgnore]
        public bool HasValidDataPath
        {
            get { return !string.IsNullOrWhiteSpace(DataPath); }
        }
        /// <summary>
        /// Initialize does not copy this property, so each instance keeps its own connection
        /// settings.
        /// </summary>
        [XmlIgnore]
        public ConnectionSettings Connection
        {
            get
            {
                if (connectionSettings == null)
                {
                    connectionSettings = new ConnectionSettings();
                }
                return connectionSettings;
            }
            set
            {
                connectionSettings = value;
                RaisePropertyChanged("Connection");
            }
        }
        #endregion
        #region Properties with SHA1 encoded password
        /// <summary>
        /// The getter returns the stored encoded form, not the text that was assigned.
        /// </summary>
        public string ManagerPassword
        {
            get { return managerPassword; }
            set
            {
                // Null or whitespace input is stored unchanged, so an empty password stays empty
                // rather than becoming an encoded empty string.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    value = SHA1.EncodeStringToBase64(value);
                }
                managerPassword = value;
                RaisePropertyChanged("ManagerPassword");
            }
        }
        #endregion

        #region "GizmoUI"
        /// <summary>
        /// SetDefaults assigns a default mounter executable path, and Initialize copies this from
        /// the source instance.
        /// </summary>
        [DataMember]
        public string MounterPath
        {
            get { return mstrMounterPath; }
            set
            {
                mstrMounterPath = value;
                RaisePropertyChanged("MounterPath");
            }
        }
        [DataMember]
        public string MounterOptions
        {
            get { return mstrMounterOptions; }
            set
            {
                mstrMounterOptions = value;
                RaisePropertyChanged("MounterOptions");
            }
        }
        /// <summary>
        /// When true then the shell will be enabled.
        /// </summary>
        [DataMember]
        public bool ShellEnabled
        {
            get { return shellEnabled; }
            set
            {
                shellEnabled = value;
                RaisePropertyChanged("ShellEnabled");
            }
        }
        [DataMember]
        public string SkinName
        {
            get { return skinName; }
            set
            {
                skinName = value;
                RaisePropertyChanged("SkinName");
            }
        }
        #endregion

        #region "GizmoCommon"
        /// <summary>
        /// Has no DataMember, so data contracts omit it. It is not XmlIgnore, however, so XML
        /// deserialization assigns it through this setter and every derived folder path is rebuilt.
        /// </summary>
        public string DataPath
        {
            get { return dataPath; }
            set
            {
                // Blank input falls back to the unexpanded default under %ALLUSERSPROFILE%, which
                // ExpandPaths resolves later.
                if (string.IsNullOrWhiteSpace(value))
                {
                    value = @"%ALLUSERSPROFILE%\Application Data\CyreLia\Gizmo Client\";
                }
                dataPath = value;
                // The field is stored before InitializePaths runs, because that method reads
                // DataPath and throws when it is empty.
                InitializePaths();
                RaisePropertyChanged("DataPath");
            }
        }
        [DataMember]
        public string PersonalStorageDriveLetter
        {
            get { return personalStorageLetter; }
            set
            {
                personalStorageLetter = value;
                RaisePropertyChanged("PersonalStorageDriveLetter");
            }
        }
        [DataMember]
        public bool IsPersonalStorageEnabled
        {
            get { return isPersonalStorageEnabled; }
            set
            {
                isPersonalStorageEnabled = value;
                RaisePropertyChanged("IsPersonalStorageEnabled");
            }
        }
        [DataMember]
        public uint PersonalStorageSize
        {
            get { return personalStorageSize; }
            set
            {
                personalStorageSize = value;
                RaisePropertyChanged("PersonalStorageSize");
            }
        }
        [DataMember]
        public KnownFolderTypes RedirectedFolders
        {
            get { return redirectedFolders; }
            set
            {
                redirectedFolders = value;
                RaisePropertyChanged("RedirectedFolders");
            }
        }
        [DataMember]
        public bool IsDesktopEnabled
        {
            get { return isDesktopEnabled; }
            set
            {
                isDesktopEnabled = value;
                RaisePropertyChanged("IsDesktopEnabled");
            }
        }
        /// <summary>
        /// Carried by data contracts but marked XmlIgnore, because the XmlSerializer cannot handle
        /// a Dictionary.
        /// </summary>
        [DataMember]        
        [XmlIgnore]
        public Dictionary<CSIDL, bool> VirtualDesktopItems
        {
            get 
            {
                // Built on first read, so callers never get null unless they assign null. A later
                // read after such an assignment rebuilds the nine default entries.
                if (virtualDesktopItems == null)
                {
                    virtualDesktopItems = new Dictionary<CSIDL, bool>()
                    {
                        {CSIDL.CSIDL_DRIVES, false},
                        {CSIDL.CSIDL_PERSONAL, false},
                        {CSIDL.CSIDL_INTERNET, false},
                        {CSIDL.CSIDL_NETWORK, false},
                        {CSIDL.CSIDL_BITBUCKET, false},
                        {CSIDL.CSIDL_CONTROLS, false},
                        {CSIDL.CSIDL_MYMUSIC, false},
                        {CSIDL.CSIDL_MYVIDEO, false},
                        {CSIDL.CSIDL_MYPICTURES, false}
                    };
                }
                return virtualDesktopItems;
            }
            set
            {
                virtualDesktopItems = value;
                RaisePropertyChanged("VirtualDesktopItems");
            }
        }
        /// <summary>
        /// Copied by Initialize and carried by all three serialization forms.
        /// </summary>
        [DataMember]
        public int Number
        {
            get { return number; }
            set
            {
                number = value;
                RaisePropertyChanged("Number");
            }
        }
        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                RaisePropertyChanged("Name");
            }
        }
        [DataMember]
        public int? HostGroupId
        {
            get { return hostGroupId; }
            set
            {
                hostGroupId = value;
                RaisePropertyChanged("HostGroupId");
            }
        }
        [DataMember]
        public string HostGroupName
        {
            get { return hostGroupName; }
            set
            {
                hostGroupName = value;
                RaisePropertyChanged("HostGroupName");
            }
        }
        /// <summary>
        /// A plain auto-property. SetDefaults sets it to LogoutAction.None, and Initialize copies
        /// it.
        /// </summary>
        [DataMember]
        /// <summary>
        /// Log out action.
        /// </summary>
        public LogoutAction LogoutAction {get; set;}
        /// <summary>
        /// Defaults to 0 in both the field initializer and SetDefaults.
        /// </summary>
        [DataMember]
        /// <summary>
        /// Turn off time out after logout.
        /// </summary>
        public int TurnOffTimeOut
        {
            get { return turnOffTimeOut; }
            set
            {
                turnOffTimeOut = value;
                RaisePropertyChanged("TurnOffTimeOut");
            }
        }
        [DataMember]
        /// <summary>
        /// Displays logout button of GUI.
        /// </summary>
        public bool DisplayLogoutButton
        {
            get { return displayLogoutButton; }
            set
            {
                displayLogoutButton = value;
                RaisePropertyChanged("DisplayLogoutButton");
            }
        }
        [DataMember]
        /// <summary>
        /// Message that is used when manager send the notification
        /// </summary>
        public string TimeNotificationMessage
        {
            get { return timeNotificationMessage; }
            set
            {
                timeNotificationMessage = value;
                RaisePropertyChanged("TimeNotificationMessage");
            }
        }
        [DataMember]
        public bool ConfirmLogout
        {
            get { return confirmLogout; }
            set
            {
                confirmLogout = value;
                RaisePropertyChanged("ConfirmLogout");
            }
        }
        [DataMember]
        public bool AllocateDiskSpace
        {
            get { return allocateDiskSpace; }
            set
            {
                allocateDiskSpace = value;
                RaisePropertyChanged("AllocateDiskSpace");
            }
        }
        [DataMember]
        /// <summary>
        /// Diskallocations.
        /// </summary>
        public FreeSpaceAllocations DiskAllocation
        {
            get { return diskAllocation; }
            set
            {
                diskAllocation = value;
                RaisePropertyChanged("DiskAllocation");
            }
        }
        [DataMember]
        public bool IsAgeRatingsEnabled
        {
            get { return isAgeRatingsEnabled; }
            set
            {
                isAgeRatingsEnabled = value;
                RaisePropertyChanged("IsAgeRatingsEnabled");
            }
        }
        /// <summary>
        /// Added in version 3, so older binary streams yield 0.
        /// </summary>
        [DataMember]
        /// <summary>
        /// Defines time before time left warning will be issued.
        /// </summary>
        public int TimeLeftWarning
        {
            get { return timeLeftWarning; }
            set
            {
                timeLeftWarning = value;
                RaisePropertyChanged("TimeLeftWarning");
            }
        }
        [DataMember]
        public TimeLeftWarningType TimeLeftWarningType
        {
            get { return timeLeftWarningType; }
            set
            {
                timeLeftWarningType = timeLeftWarningType = value;
                RaisePropertyChanged("TimeLeftWarningType");
            }
        }
        [DataMember]
        public bool DisableStartMenu
        {
            get { return disableStartMenu; }
            set
            {
                disableStartMenu = value;
                RaisePropertyChanged("DisableStartMenu");
            }
        }
        [DataMember]
        public bool StickyShell
        {
            get { return stickyShell; }
            set
            {
                stickyShell = value;
                RaisePropertyChanged("StickyShell");
            }
        }
        [DataMember]
        public bool TurnOffIdleSleepEnable
        {
            get { return turnOffIdleSleepEnable; }
            set
            {
                turnOffIdleSleepEnable = value;
                RaisePropertyChanged("TurnOffIdleSleepEnable");
            }
        }
        [DataMember]
        public bool DisableDesktopSwitching
        {
            get { return disableDesktopSwitching; }
            set
            {
                disableDesktopSwitching = value;
                RaisePropertyChanged("DisableDesktopSwitching");
            }
        }
        [DataMember]
        public bool IsOrderingEnabled
        {
            get { return isOrderingEnabled; }
            set
            {
                isOrderingEnabled = value;
                RaisePropertyChanged("IsOrderingEnabled");
            }
        }
        /// <summary>
        /// The XmlSerializer does not write a member whose value equals its DefaultValue, and a
        /// missing element on read leaves the field as it was, which is false for a new instance.
        /// </summary>
        [DefaultValue(false)]
        [DataMember]
        public bool IsClientRegistrationEnabled
        {
            get { return isClientRegistrationEnabled; }
            set
            {
                isClientRegistrationEnabled = value;
                RaisePropertyChanged("IsClientRegistrationEnabled");
            }
        }
        [DefaultValue(RegistrationVerificationMethod.None)]
        [DataMember]
        public RegistrationVerificationMethod RegistrationVerificationMethod
        {
            get { return registrationVerificationMethod; }
            set
            {
                registrationVerificationMethod = value;
                RaisePropertyChanged("RegistrationVerificationMethod");
            }
        }
        [DefaultValue(UserRecoveryMethod.None)]
        [DataMember]
        public UserRecoveryMethod PasswordRecoveryMethod
        {
            get { return passwordRecoveryMethod; }
            set
            {
                passwordRecoveryMethod = value;
                RaisePropertyChanged("PasswordRecoveryMethod");
            }
        }

        [DefaultValue(false)]
        [DataMember]
        public bool IsConcurrentExecutionLimitEnabled
        {
            get { return isConcurrentExecutionLimitEnabled; }
            set
            {
                isConcurrentExecutionLimitEnabled = value;
                RaisePropertyChanged("IsConcurrentExecutionLimitEnabled");
            }
        }
        /// <summary>
        /// Null is the declared default. Initialize assigns the source's list object, so both
        /// instances then refer to the same list.
        /// </summary>
        [DefaultValue(null)]
        [DataMember]
        public List<TimeNotification> TimeNotifications
        {
            get { return timeNotifications; }
            set
            {
                timeNotifications = value;
                RaisePropertyChanged("TimeNotifications");
            }
        }
        /// <summary>
        /// Nullable. Null is both the declared default and what streams older than version 13
        /// produce.
        /// </summary>
        [DefaultValue(null)]
        [DataMember]
        public int? PendingSessionTimeout
        {
            get { return pendingSessionTimeout; }
            set
            {
                pendingSessionTimeout = value;
                RaisePropertyChanged("PendingSessionTimeout");
            }
        }

        /// <summary>
        /// Without a DataMember this reaches only binary and XML output.
        /// </summary>
        public int HostId
        {
            get { return hostId; }
            set 
            {
                hostId = value;
                RaisePropertyChanged("HostId");
            }
        }

        public Guid HostGuid
        {
            get { return hostGuid; }
            set 
            {
                hostGuid = value;
                RaisePropertyChanged("HostGuid");
            }
        }

        /// <summary>
        /// The block flag and time, and the unblock flag and time, are stored independently;
        /// Initialize copies all four.
        /// </summary>
        public bool EnableLoginBlock
        {
            get { return enableLoginBlock; }
            set 
            {
                enableLoginBlock = value;
                RaisePropertyChanged("EnableLoginBlock");
            }
        }

        public int LoginBlockTime
        {
            get { return loginBlockTime; }
            set 
            {
                loginBlockTime = value;
                RaisePropertyChanged("LoginBlockTime");
            }
        }

        public bool EnableLoginUnblock
        {
            get { return enableLoginUnblock; }
            set 
            {
                enableLoginUnblock = value;
                RaisePropertyChanged("EnableLoginUnblock");
            }
        }

        public int LoginUnblockTime
        {
            get { return loginUnblockTime; }
            set
            {
                loginUnblockTime = value;
                RaisePropertyChanged("LoginUnblockTime");
            }
        }
        #endregion
        /// <summary>
        /// Rebuilds all six folder paths by joining DataPath with a fixed folder name. Environment
        /// variables are not expanded here. The method throws ArgumentException if DataPath is null
        /// or empty, but callers that go through the DataPath setter never reach that case.
        /// </summary>
        private void InitializePaths()
        {
            if (string.IsNullOrEmpty(DataPath))
            {
                throw new ArgumentException("Data path is not set.");
            }
            // With DataPath "D:\Data", Path.Combine gives "D:\Data\Skins". A trailing backslash on
            // DataPath does not cause a doubled separator.
            SkinsPath = Path.Combine(DataPath, "Skins");
            PluginsPath = Path.Combine(DataPath, "Plugins");
            CachePath = Path.Combine(DataPath, "Cache");
            ModulesPath = Path.Combine(DataPath, "Modules");
            LanguagePath = Path.Combine(DataPath, "Languages");
            DriversPath = Path.Combine(DataPath, "Drivers");
           
        }
        /// <summary>
        /// Sets default property values.
        /// </summary>
        /// <param name="expandPaths">
        /// Indicates whether or not environmental variables in paths are expanded.
        /// </param>
        public void SetDefaults(bool expandPaths = false)
        {
            // Assigns the built-in values through the public setters, so each one raises its
            // change notification. Properties not listed here keep their current values.
            MounterPath = @"C:\Program Files\DAEMON Tools Lite\daemon.exe";
            MounterOptions = "-mount";
            // The DataPath setter already runs InitializePaths, so the explicit call below repeats
            // that derivation with the same result.
            DataPath = @"%ALLUSERSPROFILE%\Application Data\CyreLia\Gizmo Client\";
            SkinName = "default";
            LogoutAction = LogoutAction.None;
            TurnOffTimeOut = 0;
            DisplayLogoutButton = true;
            InitializePaths();
            // Off by default here, so the default paths keep %ALLUSERSPROFILE% unresolved unless
            // the caller asks for expansion.
            if (expandPaths)
            {
                ExpandPaths();
            }
        }
        /// <summary>
        /// Initializes instance by copying values from another instance even if they are not part of this class.
        /// </summary>
        /// <param name="settings">
        /// <param name="expandPaths">
        /// Indicates whether or not environmental variables in paths are expanded.
        /// </param>
        /// </param>
        public void Initialize(ClientSettings settings, bool expandPaths = true)
        {
            // Copies every listed setting from the source through the setters, derives and
            // optionally expands the paths, and only then sets IsInitialized. The source is
            // checked first so that nothing is copied from a null instance.
            if (settings == null)
            {
                throw new ArgumentNullException("Settings", "Settings instance may not be null.");
            }

            #region Shared settings
            // These first members are declared by the SharedSettings base class and are copied
            // with the same plain assignments.
            Plugins = settings.Plugins;
            Tasks = settings.Tasks;
            Variables = settings.Variables;
            Mappings = settings.Mappings;
            // Reading the source's getter creates its default dictionary if it had none. The
            // assignment then makes both instances share that dictionary object.
            VirtualDesktopItems = settings.VirtualDesktopItems;
            // Reading FileServer on the source creates an empty FileServerSettings on it when none
            // existed.
            FileServer = settings.FileServer;
            NetworkLock = settings.NetworkLock;
            NetworkLockTimeout = settings.NetworkLockTimeout;
            // The source's stored value is already encoded, so the raw setter keeps it from being
            // encoded again.
            ManagerPasswordInternal = settings.ManagerPassword;
            Integration = settings.Integration;
            CheckLoaderExitCode = settings.CheckLoaderExitCode;
            RebootOnChange = settings.RebootOnChange;
            EnableKeepAlive = settings.EnableKeepAlive;
            KeepAlivePeriod = settings.KeepAlivePeriod;
            KeepAliveTimeout = settings.KeepAliveTimeout;
            MounterOptions = settings.MounterOptions;
            MounterPath = settings.MounterPath;
            ShellEnabled = settings.ShellEnabled;
            SkinName = settings.SkinName;
            RedirectedFolders = settings.RedirectedFolders;
            IsDesktopEnabled = settings.IsDesktopEnabled;
            DisableStartMenu = settings.DisableStartMenu;
            StickyShell = settings.StickyShell;
            DisableDesktopSwitching = settings.DisableDesktopSwitching;
            IsPersonalStorageEnabled = settings.IsPersonalStorageEnabled;
            PersonalStorageDriveLetter = settings.PersonalStorageDriveLetter;
            PersonalStorageSize = settings.PersonalStorageSize;
            // The DataPath setter derives all folder paths here. A blank source path becomes the
            // default path under %ALLUSERSPROFILE%.
            DataPath = settings.DataPath;
            Number = settings.Number;
            TimeNotificationMessage = settings.TimeNotificationMessage;
            TimeLeftWarning = settings.TimeLeftWarning;
            TimeLeftWarningType = settings.TimeLeftWarningType;
            AllocateDiskSpace = settings.AllocateDiskSpace;
            DiskAllocation = settings.DiskAllocation;
            IsAgeRatingsEnabled = settings.IsAgeRatingsEnabled;
            IsOrderingEnabled = settings.IsOrderingEnabled;
            IsClientRegistrationEnabled = settings.IsClientRegistrationEnabled;
            RegistrationVerificationMethod = settings.RegistrationVerificationMethod;
            PasswordRecoveryMethod = settings.PasswordRecoveryMethod;
            IsConcurrentExecutionLimitEnabled = settings.IsConcurrentExecutionLimitEnabled;
            Language = settings.Language;
            LogoutAction = settings.LogoutAction;
            DisplayLogoutButton = settings.DisplayLogoutButton;
            TurnOffTimeOut = settings.TurnOffTimeOut;
            TurnOffIdleSleepEnable = settings.TurnOffIdleSleepEnable;
            Name = settings.Name;
            HostGroupId = settings.HostGroupId;
            HostGroupName = settings.HostGroupName;
            TimeNotifications = settings.TimeNotifications;
            PendingSessionTimeout = settings.PendingSessionTimeout;
            HostGuid = settings.HostGuid;
            HostId = settings.HostId;
            EnableLoginBlock = settings.EnableLoginBlock;
            LoginBlockTime = settings.LoginBlockTime;
            EnableLoginUnblock = settings.EnableLoginUnblock;
            LoginUnblockTime = settings.LoginUnblockTime;
            #endregion

            // Derives the paths again from the final DataPath, so they match it even if a setter
            // above changed them.
            InitializePaths();
            if (expandPaths)
            {
                ExpandPaths();
            }
            // Set last, so listeners of its change notification see a fully copied instance with
            // settled paths.
            IsInitialized = true;
        }
        /// <summary>
        /// Replaces environment variables in DataPath and in every derived folder path. It throws
        /// ArgumentException when DataPath is null or empty.
        /// </summary>
        public void ExpandPaths()
        {
            if (string.IsNullOrEmpty(DataPath))
            {
                throw new ArgumentException(@"Data path is not set.", "DataPath");
            }
            // Expanding DataPath first makes its setter rebuild the folders from the expanded
            // value. For example, if ALLUSERSPROFILE is C:\ProgramData,
            // "%ALLUSERSPROFILE%\Application Data\..." becomes "C:\ProgramData\Application
            // Data\...".
            DataPath = Environment.ExpandEnvironmentVariables(DataPath);
            // Each folder is combined and expanded again. On an already expanded DataPath the
            // expansion only matters if the text still holds %...% tokens.
            SkinsPath = Environment.ExpandEnvironmentVariables(Path.Combine(DataPath, "Skins"));
            PluginsPath = Environment.ExpandEnvironmentVariables(Path.Combine(DataPath, "Plugins"));
            CachePath = Environment.ExpandEnvironmentVariables(Path.Combine(DataPath, "Cache"));
            LanguagePath = Environment.ExpandEnvironmentVariables(Path.Combine(DataPath, "Languages"));
            ModulesPath = Environment.ExpandEnvironmentVariables(Path.Combine(DataPath, "Modules"));
            DriversPath = Environment.ExpandEnvironmentVariables(Path.Combine(DataPath, "Drivers"));
        }
        /// <summary>
        /// Builds the cached settings file name under the data path stored in the registry. It
        /// returns false when that value is missing or blank, or when any exception occurs. The
        /// output is null whenever the result is false.
        /// </summary>
        public static bool TryGetCacheSettingsFileName(out string cacheSettingsFileName)
        {
            cacheSettingsFileName = null;
            try
            {
                // The registry value is used as stored, without environment expansion. A stored
                // "D:\Data" yields "D:\Data\Cache\Settings.gcf".
                string preferedDataPath = GetRegistryDataPath();
                if (!string.IsNullOrWhiteSpace(preferedDataPath))
                {
                    preferedDataPath = Path.Combine(preferedDataPath, "Cache");
                    preferedDataPath = Path.Combine(preferedDataPath, "Settings.gcf");
                    cacheSettingsFileName = preferedDataPath;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns null when the key does not exist or the value is missing or not a string.
        /// Exceptions from opening the key reach the caller.
        /// </summary>
        public static string GetRegistryDataPath()
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"Software\CyreLia\Gizmo\"))
            {
                // The "as" conversion turns a value of any other registry type into null instead
                // of throwing.
                return subKey?.GetValue("DataPath") as string;
            }
        }
        /// <summary>
        /// Stores DataPath as a string value under the local machine key, creating the key if
        /// needed. Blank input throws ArgumentNullException. If the key cannot be obtained, the
        /// method returns quietly.
        /// </summary>
        public static void SetRegistryDataPath(string dataPath)
        {
            if (string.IsNullOrWhiteSpace(dataPath))
            {
                throw new ArgumentNullException("DataPath", "Data path may not be null or empty.");
            }
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(@"Software\CyreLia\Gizmo\"))
            {
                if (subKey == null)
                {
                    return;
                }
                subKey.SetValue("DataPath", dataPath);
            }
        }
        /// <summary>
        /// Reads the preferred server host, port and connection type. The local machine key is
        /// tried first, and the current user key only when the first has no host. On a false result
        /// the out values may still hold whatever was read before the failure. Set throwOnFail to
        /// rethrow read errors instead of returning false.
        /// </summary>
        public static bool TryGetRegistryConnectionSettings(out string preferedIpOrHostName, out string preferedPort, out int connectionType, bool throwOnFail = false)
        {
            preferedIpOrHostName = null;
            preferedPort = null;
            connectionType = 0;
            try
            {
                #region Local machine first
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"Software\CyreLia\Gizmo\"))
                {
                    if (subKey != null)
                    {
                        // This cast sits outside the inner try blocks. A non-string host value
                        // therefore lands in the outer catch, and the current user key is not
                        // consulted.
                        preferedIpOrHostName = (string)subKey?.GetValue("PreferedIpOrHostName");
                        if (!string.IsNullOrWhiteSpace(preferedIpOrHostName))
                        {
                            try
                            {
                                // The port must be stored as a string. A numeric registry value
                                // makes this cast throw InvalidCastException, which returns false
                                // or rethrows depending on throwOnFail.
                                preferedPort = (string)subKey?.GetValue("PreferedPort");
                            }
                            catch (InvalidCastException)
                            {
                                if (throwOnFail)
                                {
                                    throw;
                                }
                                return false;
                            }

                            try
                            {
                                string connectionTypeStr = (string)subKey?.GetValue("Type");
                                // A missing, blank or unparsable Type leaves connectionType at 0,
                                // because int.TryParse writes 0 when it fails.
                                if (!string.IsNullOrWhiteSpace(connectionTypeStr) && int.TryParse(connectionTypeStr, out connectionType))
                                {
                                    // Only 0, 1 and 2 are kept. For example, a stored "5" or "-1"
                                    // becomes 0, while "2" stays 2.
                                    if (connectionType < 0 | connectionType > 2)
                                    {
                                        connectionType = 0;
                                    }
                                }
                            }
                            catch (InvalidCastException)
                            {
                                if (throwOnFail)
                                {
                                    throw;
                                }
                                return false;
                            }
                            // Reaching here means the host is set; the port may be null if it was
                            // absent.
                            return true;
                        }
                    }
                }
                #endregion

                #region Look into "HKCU\Software\CyreLia\Gizmo\"
                // The current user fallback reads only host and port, so connectionType stays 0 on
                // this path.
                using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(@"Software\CyreLia\Gizmo\"))
                {
                    if (subKey == null)
                    {
                        return false;
                    }
                    preferedIpOrHostName = (string)subKey?.GetValue("PreferedIpOrHostName");
                    if (string.IsNullOrWhiteSpace(preferedIpOrHostName))
                    {
                        return false;
                    }
                    try
                    {
                        preferedPort = (string)subKey?.GetValue("PreferedPort");
                    }
                    catch(InvalidCastException)
                    {
                        if (throwOnFail)
                        {
                            throw;
                        }
                        return false;
                    }
                    return true;
                }
                #endregion
            }
            catch
            {
                // Also catches the InvalidCastException rethrown above, which only happens when
                // throwOnFail is true, so this rethrow keeps that behaviour consistent.
                if (throwOnFail)
                {
                    throw;
                }
                return false;
            }
        }
        /// <summary>
        /// Writes the preferred host and, optionally, the port and connection type under the local
        /// machine key. A blank host throws ArgumentNullException. Registry errors, such as a lack
        /// of write access to HKEY_LOCAL_MACHINE, return false.
        /// </summary>
        public static bool TrySetRegistryConnectionSettings(string preferedIpOrHostName, int? preferedPort, int? connectionType = null)
        {
            if (string.IsNullOrWhiteSpace(preferedIpOrHostName))
            {
                throw new ArgumentNullException("preferedIpOrHostName");
            }
            if(preferedPort != null && preferedPort <= 0 && preferedPort > UInt16.MaxValue)
            {
                throw new ArgumentOutOfRangeException("preferedPort");
            }
            try
            {
                // Writes only to the local machine key, while TryGetRegistryConnectionSettings
                // also reads the current user key.
                using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(@"Software\CyreLia\Gizmo\", true))
                {
                    if (subKey == null)
                    {
                        return false;
                    }
                    subKey.SetValue("PreferedIpOrHostName", preferedIpOrHostName);
                    if (preferedPort != null)
                    {
                        // Stored as text, so the string casts in TryGetRegistryConnectionSettings
                        // succeed. For example, port 8080 is written as "8080".
                        subKey.SetValue("PreferedPort", preferedPort.ToString());
                    }
                    else
                    {
                        // A null port removes any earlier value. Passing false means no exception
                        // is raised when the value is already absent.
                        subKey.DeleteValue("PreferedPort", false);
                    }
                    if (connectionType != null)
                    {
                        // The type is written without range checks. The reader maps anything
                        // outside 0 to 2 back to 0.
                        subKey.SetValue("Type", connectionType.ToString());
                    }
                    else
                    {
                        subKey.DeleteValue("Type", false);
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the file filter flag as a number, 1 for disabled and 0 for enabled, and reports
        /// false on any registry error.
        /// </summary>
        public static bool TrySetFileFilterSettings(bool disabled)
        {
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(@"Software\CyreLia\Gizmo\", true))
                {
                    if (subKey == null)
                    {
                        return false;
                    }

                    int disabledSetting = disabled ? 1 : 0;

                    // An int passed to SetValue is stored as a DWORD, which matches the int cast
                    // in TryGetFileFilterSettings.
                    subKey.SetValue("FileFilterDisabled", disabledSetting);

                    return true;
                }
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Returns true whenever the key exists, even if the value is missing, which then reads as
        /// not disabled. A missing key or a read error returns false with disabled left false.
        /// </summary>
        public static bool TryGetFileFilterSettings(out bool disabled)
        {
            disabled = false;
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"Software\CyreLia\Gizmo\"))
                {
                    if (subKey != null)
                    {
                        // The default of 0 covers a missing value. A value stored as any non-DWORD
                        // type makes the cast throw, and the method returns false.
                        int disabledSetting = (int)subKey.GetValue("FileFilterDisabled", 0);

                        disabled = disabledSetting == 0 ? false : true;

                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Works like TryGetFileFilterSettings but reads RegistryFilterDisabled. Any nonzero DWORD
        /// means disabled.
        /// </summary>
        public static bool TryGetRegistryFilterSettings(out bool disabled)
        {
            disabled = false;
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"Software\CyreLia\Gizmo\"))
                {
                    if (subKey != null)
                    {
                        int disabledSetting = (int)subKey.GetValue("RegistryFilterDisabled", 0);

                        disabled = disabledSetting == 0 ? false : true;

                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// Deletes Gizmo related registry values.
        /// </summary>        
        /// <returns>true if success, false if fail.</returns>
        public static bool TryDeleteRegistrySettings()
        {
            // Removes the whole subtree holding the application key from both the local machine
            // and current user Software keys. A missing subtree is ignored. An error returns
            // false, possibly after the local machine deletion has already happened.
            try
            {
                using(RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"Software", true))
                {
                    // The null-conditional call skips machines where Software cannot be opened,
                    // and false makes a missing subtree a no-op.
                    subKey?.DeleteSubKeyTree("CyreLia", false);
                }
                using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(@"Software", true))
                {
                    subKey?.DeleteSubKeyTree("CyreLia", false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Saves settings to file and registry.
        /// </summary>
        public override void SaveSettings()
        {
            // Writes DataPath to the registry first so that GetRegistryDataPath and
            // TryGetCacheSettingsFileName can find it later. The blank check avoids the
            // ArgumentNullException that SetRegistryDataPath throws for blank input.
            if (!string.IsNullOrWhiteSpace(DataPath))
            {
                SetRegistryDataPath(DataPath);
            }
            base.SaveSettings();
        }

        /// <summary>
        /// Called by the formatter before it fills fields. With an empty body, fields that an older
        /// stream lacks keep their type defaults rather than the field initializers.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext sc)
        {
        }
    }
}
