/*
 * Stores the settings for one integration link: an on/off flag, a contract name, and a server IP
 * and port. Each setter raises PropertyChanged. The DefaultValue attributes declare false, null,
 * null and 0, which are also the values a new object's fields start with. None of the values is
 * checked here.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace SharedLib.Configuration
{
    [DataContract]
    [Serializable]
    public class IntegrationSettings : PropertyChangedNotificator
    {
        private bool isEnabled;
        private string contractName;
        private string serverIp;
        private int serverPort;

        /// <summary>
        /// Always the negation of IsEnabled, with no field or setter of its own. XmlIgnore keeps it
        /// out of XML output.
        /// </summary>
        [XmlIgnore]
        [Obsolete]
        public bool IsDisabled
        { 
            get { return !IsEnabled; }
        }

        [DefaultValue(false)]
        [DataMember]
        public bool IsEnabled
        { 
            // Raising "IsDisabled" as well makes anything bound to the derived property refresh
            // whenever IsEnabled changes.
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
                RaisePropertyChanged("IsDisabled");
            }
        }

        [DefaultValue(null)]
        [DataMember]
        public string ContractName
        { 
            get { return contractName; }
            set
            {
                contractName = value;
                RaisePropertyChanged("ContractName");
            }
        }

        [DefaultValue(null)]
        [DataMember]
        public string ServerIp
        {
            get { return serverIp; }
            set
            {
                serverIp = value;
                RaisePropertyChanged("ServerIp");
            }
        }

        [DefaultValue(0)]
        [DataMember]
        public int ServerPort
        {
            get { return serverPort; }
            set
            {
                serverPort = value;
                RaisePropertyChanged("ServerPort");
            }
        }
    }
}
