using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using SharedLib.Plugins;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using SharedLib;
using SharedLib.Management;
using SharedLib.Tasks;

namespace SharedLib.Configuration
{
    [DataContract]
    [Serializable]
    public class SharedSettings : PropertyChangedNotificator
    {
        [NonSerialized]
        string sFilePath;
        long mlongKeepAliveTimeout;
        [NonSerialized]
        bool firstRun = true;
        bool mboolEnableKeepAlive;
        long mlongKeepAlivePeroid;

        #region Global Collections
        protected ObservableCollection<Variable> variables;
        protected ObservableCollection<PluginConfiguration> plugins;
        protected ObservableCollection<ITask> tasks;
        protected ObservableCollection<IMappingsConfiguration> mappings;
        #endregion

        protected IntegrationSettings integrationSettings;

        /// <summary>
        /// Language
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        protected string language;

        #region Properties
        [DataMember]
        [XmlIgnore()]
        public virtual string FilePath
        {
            get { return sFilePath; }
            set
            {
                sFilePath = value;
                RaisePropertyChanged("FilePath");
            }
        }

        [DataMember]
        [XmlIgnore()]
        public bool FirstRun
        {
            get { return firstRun; }
            set
            {
                firstRun = value;
                RaisePropertyChanged("FirstRun");
            }
        }

        /// <summary>
        /// List containing service wide variables declared via the Manager.
        /// </summary>
        [DataMember]
        [XmlIgnore()]
        public virtual ObservableCollection<Variable> Variables
        {
            get
            {
                if (variables == null)
                    variables = new ObservableCollection<Variable>();

                return variables;
            }
            set
            {                
                variables = value;
                RaisePropertyChanged("Variables");
            }
        }

        /// <summary>
        /// List of static plug-ins that are always loaded when the service starts
        /// </summary>
        [DataMember]
        [XmlIgnore()]
        public virtual ObservableCollection<PluginConfiguration> Plugins
        {
            get
            {
                if (plugins == null)
                    plugins = new ObservableCollection<PluginConfiguration>();

                return plugins;
            }
            set
            {
                plugins = value;
                RaisePropertyChanged("Plugins");
            }
        }

        /// <summary>
        /// List of tasks that need to be executed when a client is connected
        /// </summary>
        [DataMember]
        [XmlIgnore()]
        public virtual ObservableCollection<ITask> Tasks
        {
            get
            {
                if (tasks == null)
                    tasks = new ObservableCollection<ITask>();

                return tasks;
            }
            set
            {
                tasks = value;
                RaisePropertyChanged("Tasks");
            }
        }

        /// <summary>
        /// List of mappings containing globalization drive mappings, that are to be terminated and restored on change
        /// of the overall mapping mode
        /// </summary>
        [DataMember]
        [XmlIgnore()]
        public virtual ObservableCollection<IMappingsConfiguration> Mappings
        {
            get
            {
                if (mappings == null)
                    mappings = new ObservableCollection<IMappingsConfiguration>();

                return mappings;
            }
            set
            {
                mappings = value;
                RaisePropertyChanged("Mappings");
            }
        }

        [DataMember]
        [XmlIgnore()]
        [Obsolete]
        public virtual IntegrationSettings Integration
        {
            get
            {
                if (integrationSettings == null)
                    integrationSettings = new IntegrationSettings();
                return integrationSettings;
            }
            set
            {
                integrationSettings = value;
                RaisePropertyChanged("Integration");
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the Settings object
        /// </summary>
        public SharedSettings()
            : base()
        {
            mlongKeepAliveTimeout = 1000;
            mboolEnableKeepAlive = true;
            mlongKeepAlivePeroid = 1000;
            language = "English";
        }

        #region Methods

        /// <summary>
        /// Gets all static plugin configurations as outlined for the specified plugin file
        /// </summary>
        /// <param name="dllFileName">Full file name of the plugin DLL file name</param>
        /// <returns>Collection of plugin configurations</returns>
        [Obsolete]
        public IEnumerable<IPluginConfiguration> GetPluginConfigurations(string dllFileName)
        {
            if (string.IsNullOrWhiteSpace(dllFileName))
                throw new ArgumentException("File name may not be null or empty", "DllFileName");

            return Plugins.Where(cfg => string.Compare(cfg.FileName, dllFileName, true) == 0);
        }

        [Category("Network")]
        [DefaultValue(1000)]
        [DataMember]
        public virtual long KeepAliveTimeout
        {
            get { return mlongKeepAliveTimeout; }
            set
            {
                mlongKeepAliveTimeout = value;
                RaisePropertyChanged("KeepAliveTimeout");
            }
        }

        [Category("Network")]
        [DefaultValue(true)]
        [DataMember]
        public virtual bool EnableKeepAlive
        {
            get { return mboolEnableKeepAlive; }
            set
            {
                mboolEnableKeepAlive = value;
                RaisePropertyChanged("EnableKeepAlive");
            }
        }

        [Category("Network")]
        [DefaultValue(1000)]
        [DataMember]
        public virtual long KeepAlivePeriod
        {
            get { return mlongKeepAlivePeroid; }
            set
            {
                mlongKeepAlivePeroid = value;
                RaisePropertyChanged("KeepAlivePeriod");
            }
        }

        /// <summary>
        /// Service Language
        /// </summary>
        [DataMember]
        [Category("Shell")]
        [DefaultValue("English")]
        public string Language
        {
            get
            {
                return language;
            }
            set
            {
                language = value;
                RaisePropertyChanged("Language");
            }
        }

        [OnDeserializing]
        void OnDeserializing(StreamingContext sc)
        {
            Language = "English";
        }

        public virtual void SaveSettings()
        {
            if (FilePath == null)
                throw new ArgumentException("Settings file path not specified", "FilePath");

            FirstRun = false;

            string strDirPath = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(strDirPath))
                Directory.CreateDirectory(strDirPath);

            //Binary Formater Implementation
            BinaryFormatter formatter = new BinaryFormatter();
            using (FileStream stream = new FileStream(sFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                formatter.Serialize(stream, this);
            }
        }

        /// <summary>
        /// Validates an IP Address passed as a string
        /// </summary>
        /// <param name="strIP">IP Address to validate</param>
        /// <returns></returns>
        public bool IsValidIPAddress(string strIP)
        {
            if (strIP == null)
                return false;

            string strPattern = @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
            return MatchString(strIP, strPattern);
        }

        private bool MatchString(string str, string regexstr)
        {
            str = str.Trim();
            Regex regex = new Regex(regexstr);
            return regex.IsMatch(str);
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Writes a settings value into the property of specified name
        /// </summary>
        /// <param name="name">Name of property to be affected</param>
        /// <param name="value">Value to be written into the property</param>
        public void Set(string name, string value, bool notify = false)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Invalid property name sepecified", "Name");

            PropertyInfo item = GetType().GetProperty(name);
            if (item != null)
            {
                if (typeof(Enum).IsAssignableFrom(item.PropertyType))
                {
                    //Value must be converted to enum type
                    object v = Enum.Parse(item.PropertyType, value);
                    item.SetValue(this, v, null);
                }
                else
                {
                    object v = Convert.ChangeType(value, item.PropertyType);
                    item.SetValue(this, v, null);
                }

                if (notify)
                    RaisePropertyChanged(name);
            }            
        }

        /// <summary>
        /// Sets value for a specific setting
        /// </summary>
        /// <param name="name">Name of settings property</param>
        /// <param name="value">Value to set</param>
        public void Set(string name, object value, bool notify = false)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Invalid property name sepecified", "Name");

            PropertyInfo item = GetType().GetProperty(name);
            if (item != null)
            {
                if (typeof(Enum).IsAssignableFrom(item.PropertyType))
                {
                    //Value must be converted to enum type
                    object v = Enum.Parse(item.PropertyType, value.ToString());
                    item.SetValue(this, v, null);
                }
                else
                {
                    object v = Convert.ChangeType(value, item.PropertyType);
                    item.SetValue(this, v, null);
                }

                if (notify)
                    RaisePropertyChanged(name);
            }
        }

        /// <summary>
        /// Gets the value for a specific field
        /// </summary>
        /// <typeparam name="T">Destination object type</typeparam>
        /// <param name="propertyName">Name of property to be read</param>
        /// <returns></returns>
        public T Get<T>(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                throw new ArgumentException("Invalid property name sepecified", "PropertyName");

            PropertyInfo item = GetType().GetProperty(propertyName);
            if (item != null)
                return (T)item.GetValue(this, null);

            throw new ArgumentException(propertyName, "Specified property not found");
        }

        /// <summary>
        /// Creates Settings object from a settings file
        /// </summary>
        /// <param name="fileName">Settings file to read from</param>
        /// <returns>Pre-initialized settings object</returns>
        public static T FromFile<T>(string fileName) where T : SharedSettings
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Settings file path not specified");

            if (!File.Exists(fileName))
                throw new FileNotFoundException("Settings file not found.", fileName);

            BinaryFormatter formatter = new BinaryFormatter();
            //Use Custom Binder in order to resolve conflicts between previous versions of settings file format
            formatter.Binder = new SerializationBinder();

            using (FileStream inStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                T settings = (T)formatter.Deserialize(inStream);
                settings.FilePath = fileName;

                return settings;
            }
        }
        #endregion
    }
}
