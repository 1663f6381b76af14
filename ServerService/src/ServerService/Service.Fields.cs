using Microsoft.AspNetCore.SignalR.Client;
using NetLib;
using SharedLib;
using SharedLib.Dispatcher;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Client host connections and their dispatchers (created by ClientConnections).
        /// </summary>
        private Dictionary<NetLib.IConnection, ClientDispatcher> clientConnections;

        /// <summary>
        /// Manager connections and their dispatchers (created by ManagerConnections).
        /// </summary>
        private ConcurrentDictionary<NetLib.IConnection, ManagerDispatcher> managerConnections;

        /// <summary>
        /// The licence server refused the subscription credentials last used.
        /// </summary>
        private bool invalidCredentials;

        /// <summary>
        /// Bytes sent and received on all connections (DataTX, DataRX).
        /// </summary>
        private long datatx, datarx;

        /// <summary>
        /// Listeners: client hosts (stream), discovery (datagram), managers, local loop-back.
        /// </summary>
        private SocketConnection streamConnection, dataGramConnection, managerConnection, loopBackConnection;

        /// <summary>
        /// Timer of the client discovery broadcast.
        /// </summary>
        private System.Timers.Timer connectionTimer;

        /// <summary>
        /// Connection to the licence server's subscription event hub.
        /// </summary>
        private HubConnection webEventsConnection;

        /// <summary>
        /// Run-time properties of the hosts, by host id (created by PropertiesStore).
        /// </summary>
        private Dictionary<int, Dictionary<HostPropertyType, object>> _hostPropertiesStore;

        /// <summary>
        /// Licence key reservations: last reservation id, reservations by dispatcher, index of reservation to key,
        /// reserved keys by licence (created by Reservations, ReservationIndexes, LicenseKeyStates).
        /// </summary>
        private int reservationId;
        private Dictionary<IMessageDispatcher, Dictionary<int, LicenseReservation>> reservations;
        private ConcurrentDictionary<int, int> reservationIndexes;
        private ConcurrentDictionary<int, HashSet<int>> licenseKeyStaus;

        /// <summary>
        /// Names of the settings the service keeps about its own runs.
        /// </summary>
        private const string SETTINGS_START_TIME_KEY = "SERVICE_START_TIME";
        private const string SETTINGS_END_TIME_KEY = "SERVICE_END_TIME";
        private const string SETTINGS_LAST_UP_TIME_KEY = "SERVICE_LAST_UP_TIME";
        private const string SETTINGS_PRIVATE_KEY = "SERVICE_PRIVATE_KEY";

        /// <summary>
        /// Folder of a member's personal files inside the member's folder, and their file extension.
        /// </summary>
        private const string SETTINGS_USER_PROFILE_PREFIX = "profiles";
        private const string SETTINGS_PERSONAL_FILE_EXTENSION = ".zip";

        /// <summary>
        /// Folder of the client options inside a backup archive.
        /// </summary>
        private const string OPTIONS_FOLDER_NAME = "options/";
    }
}
