using System;
using System.Collections.Generic;
using System.Linq;
using NetLib;
using SharedLib;
using SharedLib.Applications;
using SharedLib.Commands;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using SharedLib.Management;

namespace ServerService
{
    /// <summary>
    /// The server's end of a host's client connection: the client's requests run through the server's
    /// parsers, and the server's requests to the host go as CommandType.Operation with a
    /// ServiceToHostOpType at parameter 0; each waits for the host's answer, whose first item is the result.
    /// </summary>
    public class ClientDispatcher : MessageDispatcherBase
    {
        /// <summary>
        /// The dispatcher's own assembly is passed so the base can find the server-side request
        /// parsers in it.
        /// </summary>
        public ClientDispatcher(IConnection connection) : base(connection, typeof(ClientDispatcher).Assembly)
        {
        }

        #region Host information

        public string GetMacAddress() => (string)Call(ServiceToHostOpType.GetMacAddress);

        /// <summary>
        /// Also stores the reported name in Hostname, so later code reading Hostname sees what the
        /// host last reported.
        /// </summary>
        public string GetSystemName() => Hostname = (string)Call(ServiceToHostOpType.GetSystemName);

        public bool GetMaintenanceState() => (bool)Call(ServiceToHostOpType.GetMaintenanceState);

        public IApplicationModule GetModuleInfo() => (IApplicationModule)Call(ServiceToHostOpType.GetModuleInfo);

        public object GetOsInfo() => Call(ServiceToHostOpType.GetOsInfo);

        public bool GetSecurityState() => (bool)Call(ServiceToHostOpType.GetSecurityState);

        #endregion

        #region Host set-up

        public void SetProtocolVersion(int version) => Call(ServiceToHostOpType.SetProtocolVersion, version);

        public void SetNumber(int number) => Call(ServiceToHostOpType.SetNumber, number);

        public void SetOutOfOrder(bool outOfOrder) => Call(ServiceToHostOpType.SetOutOfOrder, outOfOrder);

        public void SetLockState(bool locked) => Call(ServiceToHostOpType.SetLockState, locked);

        public void SetSecurityState(bool enabled) => Call(ServiceToHostOpType.SetSecurityState, enabled);

        public void SetMaintenanceState(bool enabled) => Call(ServiceToHostOpType.SetMaintenanceState, enabled);

        public void SetSettings(ClientSettings settings) => Call(ServiceToHostOpType.SetSettings, settings);

        public void LoadPlugins() => Call(ServiceToHostOpType.LoadPlugins);

        public void SetAppProfileList(List<IAppProfile> profiles, bool reset) => Call(ServiceToHostOpType.SetAppProfileList, profiles, reset);

        public void SetSecurityProfileList(List<ISecurityProfile> profiles, bool reset) => Call(ServiceToHostOpType.SetSecurityProfileList, profiles, reset);

        public void NotifyGroupConfigurationChange(bool reset) => Call(ServiceToHostOpType.NotifyGroupConfigurationChange, reset);

        public void SetReady() => Call(ServiceToHostOpType.SetReady);

        public void Rename(string hostname)
        {
            Call(ServiceToHostOpType.Rename, hostname);
            // Hostname is updated only after the host has answered, so if Call throws the old name
            // is kept.
            Hostname = hostname;
        }

        public void UpdateModule(byte[] installer, byte[] updater) => Call(ServiceToHostOpType.UpdateModule, installer, updater);

        /// <summary>
        /// Tells the host that the server refuses its connection, without waiting for an answer (the
        /// connection is closed next and was never read); a host that cannot be told is ignored.
        /// </summary>
        public bool TryDenyConnections()
        {
            try
            {
                // Only StartEx is called, not WaitCompleteEx. Any exception from sending is turned
                // into false instead of being passed on.
                CreateSyncOperation(CommandType.Operation, ServiceToHostOpType.DenyConnections).StartEx();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Host control

        public void SetPowerState(PowerStates state, bool force, bool wait) => Call(ServiceToHostOpType.SetPowerState, state, force, wait);

        public void SetModuleState(ModuleManagement state, bool wait) => Call(ServiceToHostOpType.SetModuleState, state, wait);

        public void SmartCardReaderSettingsSet(string smartCardUid) => Call(ServiceToHostOpType.SmartCardReaderSettingsSet, smartCardUid);

        public void SmartCardInstantLoginSettingsSet(bool enabled, string smartCardUid, string username) => Call(ServiceToHostOpType.SmartCardInstantLoginSettingsSet, enabled, smartCardUid, username);

        public void ScreenRecordingSettingSet(bool enabled) => Call(ServiceToHostOpType.ScreenRecordingSettingSet, enabled);

        public void DispatchMessage(string message, object param) => Call(ServiceToHostOpType.DispatchMessage, message, param);

        #endregion

        private object Call(ServiceToHostOpType operation, params object[] arguments)
        {
            // The operation id goes first and the arguments after it, so the host reads the
            // operation at parameter 0. SetNumber(5) sends [SetNumber, 5].
            var sync = CreateSyncOperation(CommandType.Operation, new object[] { operation }.Concat(arguments).ToArray());
            sync.StartEx();
            sync.WaitCompleteEx();
            // A reply that is not an object array, or is empty, gives null. The setters ignore
            // this value, and the getters cast it to their own type.
            return sync.Data is object[] reply && reply.Length > 0 ? reply[0] : null;
        }
    }
}
