/*
 * Describes one network destination as hostname, IP text and port, and derives an IPEndPoint from
 * them on demand. Each setter stores its value and raises PropertyChanged with the property's
 * name. Hostname, ServerPort and IpAddress are the persisted members. Type and IsInitialized hold
 * runtime state only and are kept out of both data-contract and binary serialization.
 */
using SharedLib;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;

namespace SharedLib.Configuration
{
    [DataContract]
    [Serializable]    
    public class ConnectionSettings : PropertyChangedNotificator
    {
        /// <summary>
        /// NonSerialized keeps this out of binary streams, so a deserialized object starts with
        /// false.
        /// </summary>
        [NonSerialized]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool mboolIsInitialized;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string hostname;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string ipAddress;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int port;
        /// <summary>
        /// Also runtime-only, so it reads 0 after binary deserialization.
        /// </summary>
        [NonSerialized]        
        private int type;

        public ConnectionSettings()
            : base()
        {
        }

        [DataMember]        
        public string Hostname
        {
            get { return hostname; }
            set
            {
                hostname = value;
                RaisePropertyChanged("Hostname");
            }
        }

        [DataMember]        
        public int ServerPort
        {
            get { return port; }
            set
            {
                port = value;
                RaisePropertyChanged("ServerPort");
            }
        }

        [DataMember]        
        public string IpAddress
        {
            get { return ipAddress; }
            set
            {
                ipAddress = value;
                RaisePropertyChanged("IpAddress");
            }
        }

        [IgnoreDataMember]        
        public int Type
        {
            get { return type; }
            set
            { 
                type = value;
                RaisePropertyChanged("Type");
            }
        }

        [IgnoreDataMember]        
        public bool IsInitialized
        {
            get { return mboolIsInitialized; }
            set 
            {
                mboolIsInitialized = value;
                RaisePropertyChanged("IsInitialized");
            }
        }

        [IgnoreDataMember] 
        public IPEndPoint Endpoint
        {
            get 
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(IpAddress) & string.IsNullOrWhiteSpace(Hostname))
                        return null;

                    IPAddress ip;
                    if (IPAddress.TryParse(IpAddress, out ip))
                    {
                        if (ip.Equals(IPAddress.Any))
                        {
                            if (string.IsNullOrEmpty(Hostname))
                                return null;

                            IPHostEntry he = Dns.GetHostEntry(Hostname);
                            foreach (IPAddress addr in he.AddressList)
                            {
                                if (addr.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ip = addr;
                                    break;
                                }
                            }
                        }
                        if (ip is object && ServerPort > 0 && ServerPort <= 65535)
                            return new IPEndPoint(ip, ServerPort);
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public bool IsValid
        {
            get 
            {
                if ((ServerPort <= 0) || (ServerPort >= 65536))
                    return false;

                if (string.IsNullOrWhiteSpace(Hostname ) && string.IsNullOrWhiteSpace(IpAddress))
                    return false;

                IPAddress ip;
                if (!IPAddress.TryParse(IpAddress, out ip))
                    return false; //Invalid IP

                return true;
            }
        }

        /// <summary>
        /// "Unset" appears only for a null hostname, giving "Unset:0" on a fresh object. An empty
        /// hostname gives ":0".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", Hostname ?? "Unset", ServerPort);
        }
    }
}
