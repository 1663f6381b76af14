/*
 * Holds the service's own configuration on top of the shared settings: network binding, multicast,
 * license credentials, file paths, database choice, web API and pending-session options. Legacy
 * database fields are kept so older files still load. Setters store the value and raise
 * PropertyChanged under the property name. DbConnectionString's setter raises nothing, and
 * BindAddress's setter acts only on valid input. Defaults come from three places: the constructor
 * for objects built in code, OnDeserializing for binary loads, which skip the constructor, and
 * SetDefaults for an explicit reset. IsNetworkSettingsValid and the BindAddress setter both depend
 * on the inherited dotted-quad IPv4 check.
 */
using SharedLib.Management;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace SharedLib.Configuration
{
    [DataContract]
    [Serializable]
    public class ServiceSettings : SharedSettings
    {
        /// <summary>
        /// Kept as a parsed IPAddress; BindAddress converts it to and from text. Its initial value
        /// is IPAddress.Any.
        /// </summary>
        IPAddress mipServiceBindIp;

        string bindInterfaceID;
        int mintServiceBindPort;
        bool mbollRegisteredOnly;
        int mintBackLog;
        bool mintResolveHostnames;
        bool restoreHostnames;
        string multicastIp;
        int multicastTTL;
        int multicastPort;
        string licenseUsername;
        string licensePassword;
        ClientSettings clientSettings;
        string userDataPath;
        bool autoUpdateClietnt;
        string defaultsUsersDataPath;

        /// <summary>
        /// Specifies whether the API Enabled/Disabled
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        bool enableApi;

        /// <summary>
        /// Specifies the port on which the API runs
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        int apiPort;

        /// <summary>
        /// Added in format version 3. Files written earlier lack these fields and still load: such
        /// a file leaves terminatePendingSessions false, while pendingSessionTimeout gets 180 from
        /// OnDeserializing.
        /// </summary>
        [OptionalField(VersionAdded = 3)]
        bool terminatePendingSessions;

        /// <summary>
        /// Read and written only through PendingSessionTimeout, which applies no range check.
        /// </summary>
        [OptionalField(VersionAdded = 3)]
        int pendingSessionTimeout;

        /// <summary>
        /// Manager listener port
        /// </summary>
        [OptionalField(VersionAdded = 4)]
        int managerBindPort;

        /// <summary>
        /// NonSerialized keeps this out of binary files, so SaveSettings never writes it and a
        /// loaded file leaves it null. The DataMember on DbConnectionString still carries it
        /// through data-contract serialization.
        /// </summary>
        [NonSerialized]
        [OptionalField(VersionAdded = 5)]
        string dbConnectionString;

        #region Db Settings Used before the x64 version has been introduced, kept for backwards compatibility
        /// <summary>
        /// Database fields from the older layout. They stay declared so binary files containing
        /// them still deserialize, and the obsolete properties below expose them.
        /// </summary>
        string pstrDatabaseHost;
        int pintDatabasePort;        
        string pstrDatabaseUsername;        
        string pstrDatabasePassword;
        string pstrDatbaseName;
        bool useIntegartedAuthentication;
        #endregion

        /// <summary>
        /// SetDefaults uses this to choose the legacy DatabasePort.
        /// </summary>
        int databaseType;

        /// <summary>
        /// Runs only for objects created in code; BinaryFormatter does not call it, which is why
        /// OnDeserializing repeats most of these values. multicastTTL is left at its type default
        /// of 0. The base constructor sets the keep-alive values and Language.
        /// </summary>
        public ServiceSettings()
        {
            mintServiceBindPort = ServiceNetworkConfig.DEFAULT_BIND_PORT;
            managerBindPort = ServiceNetworkConfig.DEFAULT_MANAGER_BIND_PORT;
            mipServiceBindIp = IPAddress.Any;
            mintBackLog = ServiceNetworkConfig.DEFAULT_BACKLOG;
            multicastIp = "224.0.0.0";
            multicastPort = 47874;
            apiPort = ServiceWebConfig.DEFAULT_PORT;
            autoUpdateClietnt = true;
            terminatePendingSessions = true;
            pendingSessionTimeout = 180;
        }

        #region Deprecated Database Settings (Kept for backwards compatibility)
        /// <summary>
        /// Obsolete and XmlIgnore keep these members out of XML output. DataMember still includes
        /// them in data-contract serialization, and binary saves carry the backing fields
        /// regardless.
        /// </summary>
        [Obsolete]        
        [XmlIgnore()]
        [DataMember]
        public string DatabaseHost
        {
            get { return pstrDatabaseHost; }
            set
            {
                pstrDatabaseHost = value;
                RaisePropertyChanged("DatabaseHost");
            }
        }

        [Obsolete]
        [XmlIgnore()]
        [DataMember]        
        public int DatabasePort
        {
            get { return pintDatabasePort; }
            set
            {
                pintDatabasePort = value;
                RaisePropertyChanged("DatabasePort");
            }
        }

        [Obsolete]
        [XmlIgnore()]
        [DataMember]        
        public string DatabaseUsername
        {
            get { return pstrDatabaseUsername; }
            set
            {
                pstrDatabaseUsername = value;
                RaisePropertyChanged("DatabaseUsername");
            }
        }

        [Obsolete]
        [XmlIgnore()]
        [DataMember]        
        public string DatabasePassword
        {
            get { return pstrDatabasePassword; }
            set
            {
                pstrDatabasePassword = value;
                RaisePropertyChanged("DatabasePassword");
            }
        }

        /// <summary>
        /// Non-null names are lower-cased on assignment, so "Main" is stored as "main"; null is
        /// stored unchanged.
        /// </summary>
        [Obsolete]
        [XmlIgnore()]
        [DataMember]        
        public string DatabaseName
        {
            get { return pstrDatbaseName; }
            set
            {
                if (value != null)
                    value = value.ToLower();

                pstrDatbaseName = value;
                RaisePropertyChanged("DatabaseName");
            }
        }

        [Obsolete]
        [XmlIgnore()]
        [DataMember]        
        public bool UseIntegratedAuthentication
        {
            get { return useIntegartedAuthentication; }
            set
            {
                useIntegartedAuthentication = value;
                RaisePropertyChanged("UseIntegratedAuthentication");
            }
        }
        #endregion

        #region Get properties
        [XmlIgnore()]        
        public bool IsNetworkSettingsValid
        {
            get
            {
                return IsValidIPAddress(BindAddress) && (BindPort > 0) && (ManagerPort > 0) && (BindPort < 65536) && (ManagerPort < 65536);
            }
        }
        #endregion

        /// <summary>
        /// Never returns null. A missing object, as after loading a file without one, is replaced
        /// on first read by a new ClientSettings without raising PropertyChanged.
        /// </summary>
        [DataMember]
        [XmlIgnore()]        
        public ClientSettings Client
        {
            get
            {
                if (clientSettings == null)
                    clientSettings = new ClientSettings();

                return clientSettings;
            }
            set
            {
                clientSettings = value;
                RaisePropertyChanged("Client");
            }
        }

        /// <summary>
        /// Must stay within 1–65535 for IsNetworkSettingsValid to hold; the setter itself accepts
        /// any value.
        /// </summary>
        [Category("Network")]
        [DefaultValue(ServiceNetworkConfig.DEFAULT_MANAGER_BIND_PORT)]
        [DataMember]
        public int ManagerPort
        {
            get { return managerBindPort; }
            set
            {
                managerBindPort = value;
                RaisePropertyChanged("ManagerPort");
            }
        }

        [Category("Network")]
        [DefaultValue("0.0.0.0")]
        [DataMember]
        public string BindAddress
        {
            get
            {
                if (mipServiceBindIp != null)
                    return mipServiceBindIp.ToString();

                return string.Empty;
            }
            set
            {
                if (IsValidIPAddress(value))
                {
                    mipServiceBindIp = IPAddress.Parse(value);
                    RaisePropertyChanged("BindAddress");
                }
            }
        }

        [Category("Network")]
        [DefaultValue(null)]
        [DataMember]
        public string BindInterfaceID
        {
            get { return bindInterfaceID; }
            set
            {
                bindInterfaceID = value;
                RaisePropertyChanged("BindInterfaceID");
            }
        }
        
        /// <summary>
        /// Accepts any value; IsNetworkSettingsValid is where the 1–65535 range is checked.
        /// </summary>
        [Category("Network")]
        [DefaultValue(ServiceNetworkConfig.DEFAULT_BIND_PORT)]
        [DataMember]
        public int BindPort
        {
            get { return mintServiceBindPort; }
            set
            {
                mintServiceBindPort = value;
                RaisePropertyChanged("BindPort");
            }
        }

        [Category("Network")]
        [DefaultValue(ServiceNetworkConfig.DEFAULT_BACKLOG)]
        [DataMember]
        public int BackLog
        {
            get { return mintBackLog; }
            set
            {
                mintBackLog = value;
                RaisePropertyChanged("BackLog");
            }
        }

        [DefaultValue(false)]
        [Category("Network")]
        [DataMember]
        public bool RegisteredOnly
        {
            get { return mbollRegisteredOnly; }
            set
            {
                mbollRegisteredOnly = value;
                RaisePropertyChanged("RegisteredOnly");
            }
        }

        [Category("Network")]
        [DefaultValue(false)]
        [DataMember]
        public bool ResolveHostnames
        {
            get { return mintResolveHostnames; }
            set
            {
                mintResolveHostnames = value;
                RaisePropertyChanged("ResolveHostnames");
            }
        }

        [Category("Network")]
        [DefaultValue(false)]
        [DataMember]
        public bool RestoreHostnames
        {
            get { return restoreHostnames; }
            set
            {
                restoreHostnames = value;
                RaisePropertyChanged("RestoreHostnames");
            }
        }

        [Category("Network")]
        [DefaultValue("224.0.0.0")]
        [DataMember]
        public string MulticastIp
        {
            get { return multicastIp; }
            set 
            {
                multicastIp = value;
                RaisePropertyChanged("MulticastIp");
            }
        }

        [Category("Network")]
        [DefaultValue(47874)]
        [DataMember]
        public int MulticastPort
        {
            get { return multicastPort; }
            set
            {
                multicastPort = value;
                RaisePropertyChanged("MulticastPort");
            }
        }

        /// <summary>
        /// Starts at 0 from the field default, and both SetDefaults and OnDeserializing set it back
        /// to 0.
        /// </summary>
        [Category("Network")]
        [DefaultValue(0)]
        [DataMember]
        public int MulticastTtl
        {
            get { return multicastTTL; }
            set
            {
                multicastTTL = value;
                RaisePropertyChanged("MulticastTtl");
            }
        }

        [Category("Subscription")]
        [DefaultValue(false)]
        [DataMember]
        public string LicenseUsername
        {
            get { return licenseUsername; }
            set
            {
                licenseUsername = value;
                RaisePropertyChanged("LicenseUsername");
            }
        }

        [Category("Subscription")]
        [DefaultValue(false)]
        [DataMember]
        public string LicensePassword
        {
            get { return licensePassword; }
            set
            {
                licensePassword = value;
                RaisePropertyChanged("LicensePassword");
            }
        }

        /// <summary>
        /// A null or blank value is replaced on read by the current directory plus \UsersData\, and
        /// that result is stored. It therefore stays fixed even if the current directory changes
        /// later; for example, C:\Svc gives C:\Svc\UsersData\. This fill-in raises no
        /// PropertyChanged.
        /// </summary>
        [DefaultValue("UserData")]
        [Category("File System")]
        [DataMember]
        public string UsersDataPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(userDataPath))
                    userDataPath = Environment.CurrentDirectory + "\\UsersData\\";

                return userDataPath;
            }
            set
            {
                userDataPath = value;
                RaisePropertyChanged("UsersDataPath");
            }
        }

        /// <summary>
        /// Follows the same fill-in rule as UsersDataPath, using \UsersDefaults\ under the current
        /// directory.
        /// </summary>
        [DefaultValue("DefaultUserFiles")]
        [Category("File System")]
        [DataMember]
        public string DefaultsUserDataPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(defaultsUsersDataPath))
                    defaultsUsersDataPath = Environment.CurrentDirectory + "\\UsersDefaults\\";

                return defaultsUsersDataPath;
            }
            set
            {
                defaultsUsersDataPath = value;
                RaisePropertyChanged("DefaultsUserDataPath");
            }
        }

        /// <summary>
        /// SetDefaults reads this to pick the legacy DatabasePort: 0 gives 3306, and any other
        /// value gives 1433.
        /// </summary>
        [Category("Database")]
        [DefaultValue(0)]
        [DataMember]
        public int DatabaseType
        {
            get
            {
                return databaseType;
            }
            set
            {
                databaseType = value;
                RaisePropertyChanged("DatabaseType");
            }
        }

        /// <summary>
        /// Connection string to database.
        /// </summary>
        [Category("Database")]
        [DefaultValue(null)]
        [DataMember]
        public string DbConnectionString
        {
            get
            {
                return dbConnectionString;
            }
            // Unlike the other setters, assignment here raises no PropertyChanged.
            set
            {
                dbConnectionString = value;
            }
        }

        /// <summary>
        /// Enables the API
        /// </summary>
        [Category("Web API")]
        [DefaultValue(false)]
        [DataMember]
        public bool EnableAPI
        {
            get
            {
                return enableApi;
            }
            set
            {
                enableApi = value;
                RaisePropertyChanged("EnableAPI");
            }
        }

        /// <summary>
        /// Gets or sets the port on which the API is configured to listen
        /// </summary>
        [Category("Web API")]
        [DefaultValue(ServiceWebConfig.DEFAULT_PORT)]
        [DataMember]
        public int APIPort
        {
            get
            {
                return apiPort;
            }
            set
            {
                apiPort = value;
                RaisePropertyChanged("APIPort");
            }
        }

        /// <summary>
        /// The constructor starts this as true, but neither SetDefaults nor OnDeserializing touches
        /// it.
        /// </summary>
        [DefaultValue(true)]
        [Category("General")]
        [DataMember]
        public bool AutoUpdateClient
        {
            get
            {
                return autoUpdateClietnt;
            }
            set
            {
                autoUpdateClietnt = value;
                RaisePropertyChanged("AutoUpdateClient");
            }
        }

        [DefaultValue(true)]
        [Category("General")]
        [DataMember]
        public bool TerminatePendingSessions
        {
            get
            {
                return terminatePendingSessions;
            }
            set
            {
                terminatePendingSessions = value;
                RaisePropertyChanged("TerminatePendingSessions");
            }
        }

        /// <summary>
        /// Set to 180 by the constructor, SetDefaults and OnDeserializing alike.
        /// </summary>
        [DefaultValue(180)]
        [Category("General")]
        [DataMember]
        public int PendingSessionTimeout
        {
            get
            {
                return pendingSessionTimeout;
            }
            set
            {
                pendingSessionTimeout = value;
                RaisePropertyChanged("PendingSessionTimeout");
            }
        }

        /// <summary>
        /// Sets the default settings
        /// </summary>
        public void SetDefaults()
        {
            //Database Defaults
            if (DatabaseType == 0)
                DatabasePort = 3306;
            else
                DatabasePort = 1433;

            //Local Network Interface Defaults
            BindPort = ServiceNetworkConfig.DEFAULT_BIND_PORT;
            // These resets go through the property setters, so each one raises PropertyChanged.
            // License credentials, paths, Client, EnableAPI, AutoUpdateClient and
            // TerminatePendingSessions are left as they were.
            ManagerPort = ServiceNetworkConfig.DEFAULT_MANAGER_BIND_PORT;
            BindAddress = IPAddress.Any.ToString();
            BackLog = ServiceNetworkConfig.DEFAULT_BACKLOG;
            APIPort = ServiceWebConfig.DEFAULT_PORT;

            //Multicast Defaults
            MulticastIp = "224.0.0.0";
            MulticastTtl = 0;
            MulticastPort = 47874;
            // EnableKeepAlive is inherited from SharedSettings; KeepAliveTimeout and
            // KeepAlivePeriod are not reset here.
            EnableKeepAlive = true;

            ResolveHostnames = false;
            RegisteredOnly = false;

            PendingSessionTimeout = 180;
        }

        /// <summary>
        /// BinaryFormatter calls this before it fills fields from the stream and without running
        /// the constructor. These values therefore last only for fields the file lacks, such as
        /// managerBindPort or apiPort in older files; fields present in the stream overwrite them.
        /// The base class's OnDeserializing runs as well and sets Language. Unlike SetDefaults, the
        /// database port is not touched.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext sc)
        {
            //Local Network Interface Defaults
            BindPort = ServiceNetworkConfig.DEFAULT_BIND_PORT;
            ManagerPort = ServiceNetworkConfig.DEFAULT_MANAGER_BIND_PORT;
            BindAddress = IPAddress.Any.ToString();
            BackLog = ServiceNetworkConfig.DEFAULT_BACKLOG;
            APIPort = ServiceWebConfig.DEFAULT_PORT;

            //Multicast Defaults
            MulticastIp = "224.0.0.0";
            MulticastTtl = 0;
            MulticastPort = 47874;
            EnableKeepAlive = true;

            ResolveHostnames = false;
            RegisteredOnly = false;

            PendingSessionTimeout = 180;            
        }
    }
}
