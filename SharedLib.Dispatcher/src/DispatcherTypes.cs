namespace SharedLib.Dispatcher
{
    using System;
    using System.Collections;
    using System.Security.Claims;
    using System.Security.Principal;

    /// <summary>
    /// Checks the credentials a connection sends (RequestsType.Authentication) and gives the result
    /// that goes back to it. A handler that accepts them sets Thread.CurrentPrincipal, which becomes
    /// the principal of the dispatcher.
    /// </summary>
    public delegate object AuthenticationHandler(IDictionary headers, IMessageDispatcher dispatcher);

    public class DispatcherExceptionEventArgs : EventArgs
    {
        public DispatcherExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// The user of a connection; operations of the connection run under it.
    /// </summary>
    public class DispatcherPrincipal : ClaimsPrincipal
    {
        public DispatcherPrincipal(IMessageDispatcher dispatcher, IIdentity identity) : base(identity)
        {
            Dispatcher = dispatcher;
        }

        public IMessageDispatcher Dispatcher { get; }
    }

    /// <summary>
    /// An operation that stays open after its start and answers the updates its requester sends
    /// (ISyncOperation.SendUpdate) until the requester releases it.
    /// </summary>
    public interface IUpdateOperation : IOperation
    {
        void Update(object[] parameters);

        void Release();
    }

    /// <summary>
    /// Requests of the server to a host's client program: CommandType.Operation, this code at
    /// parameter 0, its arguments after it; the reply's first item is the result.
    /// </summary>
    public enum ServiceToHostOpType
    {
        GetMacAddress,
        GetSystemName,
        GetMaintenanceState,
        GetModuleInfo,
        GetOsInfo,
        GetSecurityState,
        SetProtocolVersion,
        SetNumber,
        SetOutOfOrder,
        SetLockState,
        SetSecurityState,
        SetMaintenanceState,
        SetSettings,
        LoadPlugins,
        SetAppProfileList,
        SetSecurityProfileList,
        NotifyGroupConfigurationChange,
        SetReady,
        Rename,
        UpdateModule,
        DenyConnections,
        SetPowerState,
        SetModuleState,
        SmartCardReaderSettingsSet,
        SmartCardInstantLoginSettingsSet,
        ScreenRecordingSettingSet,
        DispatchMessage,
    }
}
