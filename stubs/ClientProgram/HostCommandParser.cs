// Stand-in for the client program of a host PC: its side of the server's requests (start-up, settings, notifications, remote files and processes).
namespace ClientProgram
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using BelvaZo.Core;
    using CoreLib.Diagnostics;
    using SharedLib;
    using SharedLib.Commands;
    using SharedLib.Dispatcher;

    internal sealed class HostCommandParser : CommandParserBase
    {
        private readonly HostClient host;

        public HostCommandParser(HostClient host)
        {
            this.host = host;
        }

        public override bool TryParse(IDispatcherCommand cmd)
        {
            var first = cmd.ParamsArray.FirstOrDefault();
            switch (cmd.Type)
            {
                case CommandType.Operation when first is ServiceToHostOpType:
                    cmd.Operation = new HostRequestOperation(cmd, host);
                    return true;
                case CommandType.Operation when first is FileOperations fileOperation && fileOperation == FileOperations.FileEnum:
                    cmd.Operation = new FileEnumerationOperation(cmd);
                    return true;
                case CommandType.Remote when first is FileOperations || first is ProcessOperations:
                    cmd.Operation = new RemoteOperation(cmd);
                    return true;
                case CommandType.User:
                case CommandType.ClientEvent:
                case CommandType.API:
                case CommandType.EntitySync:
                case CommandType.SettingsManagement:
                    cmd.Operation = new NotificationOperation(cmd, host);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Answers what the host is asked about itself and keeps what it is told.
    /// </summary>
    internal sealed class HostRequestOperation : IOperationBase
    {
        private readonly HostClient host;

        public HostRequestOperation(IDispatcherCommand cmd, HostClient host) : base(cmd)
        {
            this.host = host;
        }

        public override void Execute()
        {
            var operation = GetParameterAt<ServiceToHostOpType>(0);
            var arguments = Command.ParamsArray.Skip(1).ToArray();
            host.Requests[operation] = arguments;

            switch (operation)
            {
                case ServiceToHostOpType.GetMacAddress:
                    RaiseCompleted(host.MacAddress);
                    return;
                case ServiceToHostOpType.GetSystemName:
                    RaiseCompleted(host.SystemName);
                    return;
                case ServiceToHostOpType.GetMaintenanceState:
                    RaiseCompleted(host.MaintenanceState);
                    return;
                case ServiceToHostOpType.GetModuleInfo:
                    RaiseCompleted(host.ModuleInfo);
                    return;
                case ServiceToHostOpType.GetOsInfo:
                    RaiseCompleted(host.OsInfo);
                    return;
                case ServiceToHostOpType.GetSecurityState:
                    RaiseCompleted(host.SecurityState);
                    return;
                case ServiceToHostOpType.SetSecurityState when TryGetParameterAt(1, out bool securityState):
                    host.SecurityState = securityState;
                    break;
                case ServiceToHostOpType.SetMaintenanceState when TryGetParameterAt(1, out bool maintenanceState):
                    host.MaintenanceState = maintenanceState;
                    break;
                case ServiceToHostOpType.Rename when TryGetParameterAt(1, out string name):
                    host.SystemName = name;
                    break;
                case ServiceToHostOpType.DenyConnections:
                    host.IsDenied = true;
                    host.Ready.Set();
                    break;
                case ServiceToHostOpType.SetReady:
                    host.Ready.Set();
                    break;
            }
            RaiseCompleted();
        }
    }

    /// <summary>
    /// Takes a notification of the server, or its request about the user session at the host (CommandType.User).
    /// </summary>
    internal sealed class NotificationOperation : IOperationBase
    {
        private readonly HostClient host;

        public NotificationOperation(IDispatcherCommand cmd, HostClient host) : base(cmd)
        {
            this.host = host;
        }

        public override void Execute()
        {
            host.Events.Enqueue((Command.Type, Command.Params));
            RaiseCompleted();
        }
    }

    /// <summary>
    /// Files and processes of this machine for the server (CommandType.Remote).
    /// </summary>
    internal sealed class RemoteOperation : IOperationBase
    {
        public RemoteOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (Command.ParamsArray[0] is FileOperations)
                {
                    RaiseCompleted(HandleManager.Execute(Dispatcher, Command.ParamsArray));
                    return;
                }

                switch ((ProcessOperations)Command.ParamsArray[0])
                {
                    case ProcessOperations.GetProcesses:
                        RaiseCompleted(new object[] { Process.GetProcesses().Select(process => new RemoteCoreProcess(process)).ToArray() });
                        break;
                    case ProcessOperations.GetProcessById:
                        RaiseCompleted(new RemoteCoreProcess(Process.GetProcessById(GetParameterAt<int>(1))));
                        break;
                    case ProcessOperations.GetProcessesByName:
                        RaiseCompleted(new object[] { Process.GetProcessesByName(GetParameterAt<string>(1)).Select(process => new RemoteCoreProcess(process)).ToArray() });
                        break;
                    case ProcessOperations.Start:
                        var started = CoreProcess.Start(GetParameterAt<ICoreProcessStartInfo>(1));
                        RaiseCompleted(started == null ? null : new RemoteCoreProcess(Process.GetProcessById(started.Id)));
                        break;
                    case ProcessOperations.Kill:
                        if (TryGetParameterAt(1, out int processId))
                            CoreProcess.Kill(processId);
                        else
                            CoreProcess.Kill(GetParameterAt<ICoreProcessKillInfo>(1));
                        RaiseCompleted();
                        break;
                    case ProcessOperations.GetModuleInfo:
                        RaiseCompleted(CoreProcess.GetModuleInfo(GetParameterAt<int>(1)));
                        break;
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }

    /// <summary>
    /// A listing of a folder of this machine, stepped by the server's updates (FindFirst, FindNext, End).
    /// </summary>
    internal sealed class FileEnumerationOperation : IOperationBase, IUpdateOperation
    {
        private RemoteEnumerationHost enumeration;

        public FileEnumerationOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            if (!TryGetParameterAt(1, out string fileName))
            {
                RaiseInvalidParams("fileName");
                return;
            }
            enumeration = new RemoteEnumerationHost(fileName);
            RaiseStarted();
        }

        public void Update(object[] parameters)
        {
            RaiseOperationStateChangeWithParam(OperationState.Update, enumeration.Update((ContextEnumerationTypes)parameters[0]));
        }

        public void Release()
        {
            enumeration?.Dispose();
        }
    }
}
