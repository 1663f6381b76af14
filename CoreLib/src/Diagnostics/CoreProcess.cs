using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;

namespace CoreLib.Diagnostics
{
    /// <summary>
    /// Operations on the processes of a remote host; parameter 0 of a CommandType.Remote command, the arguments follow it.
    /// The host answers with the result as the first reply item.
    /// </summary>
    public enum ProcessOperations
    {
        /// <summary>No arguments; replies the host's processes (RemoteCoreProcess[]).</summary>
        GetProcesses,
        /// <summary>Process id; replies the process (RemoteCoreProcess).</summary>
        GetProcessById,
        /// <summary>Process name; replies the processes (RemoteCoreProcess[]).</summary>
        GetProcessesByName,
        /// <summary>CoreProcessStartInfo; replies the started process (RemoteCoreProcess) or nothing.</summary>
        Start,
        /// <summary>Process id or CoreProcessKillInfo; no reply item.</summary>
        Kill,
        /// <summary>Process id; replies the main module (CoreProcessModule).</summary>
        GetModuleInfo,
    }

    /// <summary>
    /// Snapshot of a process of this machine; its static members start, find and kill processes here or, given a dispatcher, on a remote host.
    /// </summary>
    [DataContract, Serializable]
    public class CoreProcess : ICoreProcess
    {
        protected ICoreProcessModule mainModule;

        public CoreProcess(Process process) : this(process, false, -1) { }

        /// <summary>
        /// Reads the process. With getParent the parent id is looked up, otherwise parentId is taken as given.
        /// </summary>
        public CoreProcess(Process process, bool getParent, int parentId)
        {
            if (process == null)
                throw new ArgumentNullException(nameof(process));

            Id = process.Id;
            ParentId = getParent ? GetParentProcessId(process.Id) : parentId;
            try { ProcessName = process.ProcessName; } catch (InvalidOperationException) { }
            try { SessionId = process.SessionId; } catch (Exception) { }
            try { StartTime = process.StartTime; } catch (Exception) { }
            try
            {
                HasExited = process.HasExited;
                if (HasExited)
                {
                    ExitCode = process.ExitCode;
                    ExitTime = process.ExitTime;
                }
            }
            catch (Exception) { }
        }

        public CoreProcess(bool hasExited, int exitCode, int parentId, int id, string name, int sessionId, DateTime startTime, DateTime exitTime)
        {
            HasExited = hasExited;
            ExitCode = exitCode;
            ParentId = parentId;
            Id = id;
            ProcessName = name;
            SessionId = sessionId;
            StartTime = startTime;
            ExitTime = exitTime;
        }

        #region Properties

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int ParentId { get; set; }

        [DataMember]
        public string ProcessName { get; set; }

        [DataMember]
        public int SessionId { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime ExitTime { get; set; }

        [DataMember]
        public bool HasExited { get; set; }

        [DataMember]
        public int ExitCode { get; set; }

        /// <summary>
        /// Main module of the process, read on first access; null when the process cannot be read.
        /// </summary>
        public virtual ICoreProcessModule MainModule
        {
            get
            {
                if (mainModule == null && !HasExited)
                {
                    try { mainModule = GetModuleInfo(Id); } catch (Exception) { }
                }
                return mainModule;
            }
        }

        /// <summary>
        /// Whether the process still runs here and its main module can be read.
        /// </summary>
        public virtual bool IsAccessible
        {
            get
            {
                try
                {
                    using var process = Process.GetProcessById(Id);
                    return CoreProcessModule.CheckModuleAccess(process);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        #endregion

        public virtual void Kill() => Kill(Id);

        public virtual void Kill(bool force) => Kill(Id);

        public override string ToString() => ProcessName;

        #region Static (this machine)

        public static ICoreProcess[] GetProcesses() => Process.GetProcesses().Select(p => (ICoreProcess)new CoreProcess(p)).ToArray();

        public static ICoreProcess GetProcessById(int processId) => new CoreProcess(Process.GetProcessById(processId));

        public static ICoreProcess[] GetProcessesByName(string processName) => Process.GetProcessesByName(processName).Select(p => (ICoreProcess)new CoreProcess(p)).ToArray();

        public static ICoreProcessModule GetModuleInfo(int processId) => new CoreProcessModule(processId);

        /// <summary>
        /// Starts the process. Username and Password apply on Windows only. With WaitForTermination the call waits up to WaitTimeout milliseconds (-1 without limit) for the process to exit.
        /// </summary>
        /// <returns>The started process, or null when no new process was started.</returns>
        public static ICoreProcess Start(ICoreProcessStartInfo startInfo)
        {
            if (startInfo == null)
                throw new ArgumentNullException(nameof(startInfo));

            var psi = startInfo.ToStartInfo();
            if (!string.IsNullOrEmpty(startInfo.Username) && OperatingSystem.IsWindows())
            {
                psi.UserName = startInfo.Username;
                psi.PasswordInClearText = startInfo.Password;
            }

            using var process = Process.Start(psi);
            if (process == null)
                return null;

            if (startInfo.WaitForTermination)
                process.WaitForExit(startInfo.WaitTimeout);

            return new CoreProcess(process);
        }

        public static void Kill(int processId)
        {
            using var process = Process.GetProcessById(processId);
            process.Kill();
        }

        /// <summary>
        /// Kills the process of ProcessId (when above 0), else every process named ProcessName, with RespectPath only those whose main module is ModulePath.
        /// With Tree the children are killed first, with Recurse their children too.
        /// </summary>
        public static void Kill(ICoreProcessKillInfo killInfo)
        {
            if (killInfo == null)
                throw new ArgumentNullException(nameof(killInfo));

            var targets = killInfo.ProcessId > 0
                ? new[] { Process.GetProcessById(killInfo.ProcessId) }
                : Process.GetProcessesByName(killInfo.ProcessName);

            foreach (var process in targets)
            {
                using (process)
                {
                    if (killInfo.RespectPath && !IsModulePath(process, killInfo.ModulePath))
                        continue;

                    if (killInfo.Tree)
                        KillChildren(process.Id, killInfo.Recurse);

                    try { process.Kill(); } catch (InvalidOperationException) { /* already exited */ }
                }
            }
        }

        /// <summary>
        /// Writes the exception to the error output and ends the current process with exit code 1.
        /// </summary>
        public static void CrashExitCurrent(Exception ex)
        {
            try
            {
                Trace.WriteLine(ex);
                Console.Error.WriteLine(ex);
            }
            finally
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Gets the WMI Win32_Process object of the process, or null when there is none (Windows only).
        /// </summary>
        public static ManagementObject GetWmiManagementObject(int processId)
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + processId);
            using var results = searcher.Get();
            return results.OfType<ManagementObject>().FirstOrDefault();
        }

        private static bool IsModulePath(Process process, string modulePath)
        {
            try
            {
                return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? string.Empty), Path.GetFullPath(modulePath ?? string.Empty),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void KillChildren(int parentId, bool recurse)
        {
            foreach (var child in Process.GetProcesses())
            {
                using (child)
                {
                    if (GetParentProcessId(child.Id) != parentId)
                        continue;

                    if (recurse)
                        KillChildren(child.Id, true);

                    try { child.Kill(); } catch (InvalidOperationException) { }
                }
            }
        }

        /// <summary>
        /// Gets the parent process id (Linux /proc, Windows WMI), -1 when unknown.
        /// </summary>
        private static int GetParentProcessId(int processId)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var wmiObject = GetWmiManagementObject(processId);
                    return wmiObject == null ? -1 : Convert.ToInt32(wmiObject["ParentProcessId"]);
                }

                // /proc/<pid>/stat: "pid (comm) state ppid ..."; comm may hold spaces, so fields are read after its closing ')'.
                var stat = File.ReadAllText($"/proc/{processId}/stat");
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return int.Parse(fields[1]);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #endregion

        #region Static (remote host)

        public static IEnumerable<ICoreProcess> GetProcesses(IMessageDispatcher dispatcher) =>
            Attach((IEnumerable<RemoteCoreProcess>)RemoteCall(dispatcher, ProcessOperations.GetProcesses), dispatcher);

        public static ICoreProcess GetProcessById(int processId, IMessageDispatcher dispatcher) =>
            Attach((RemoteCoreProcess)RemoteCall(dispatcher, ProcessOperations.GetProcessById, processId), dispatcher);

        public static IEnumerable<ICoreProcess> GetProcessesByName(string processName, IMessageDispatcher dispatcher) =>
            Attach((IEnumerable<RemoteCoreProcess>)RemoteCall(dispatcher, ProcessOperations.GetProcessesByName, processName), dispatcher);

        public static ICoreProcess Start(ICoreProcessStartInfo startInfo, IMessageDispatcher dispatcher) =>
            Attach((RemoteCoreProcess)RemoteCall(dispatcher, ProcessOperations.Start, startInfo), dispatcher);

        public static void Kill(int processId, IMessageDispatcher dispatcher) =>
            RemoteCall(dispatcher, ProcessOperations.Kill, processId);

        public static void Kill(ICoreProcessKillInfo killInfo, IMessageDispatcher dispatcher) =>
            RemoteCall(dispatcher, ProcessOperations.Kill, killInfo);

        public static ICoreProcessModule GetModuleInfo(int processId, IMessageDispatcher dispatcher) =>
            (ICoreProcessModule)RemoteCall(dispatcher, ProcessOperations.GetModuleInfo, processId);

        /// <summary>
        /// Runs the operation on the dispatcher's host and returns the first reply item, or null when the reply is empty.
        /// </summary>
        private static object RemoteCall(IMessageDispatcher dispatcher, ProcessOperations operation, params object[] args)
        {
            dispatcher.ThrowIfInvalidDispatcher();
            var parameters = new object[args.Length + 1];
            parameters[0] = operation;
            Array.Copy(args, 0, parameters, 1, args.Length);

            var op = dispatcher.CreateSyncOperation(CommandType.Remote, parameters);
            op.StartEx();
            op.WaitCompleteEx();

            return op.Data is object[] reply && reply.Length > 0 ? reply[0] : null;
        }

        private static RemoteCoreProcess Attach(RemoteCoreProcess process, IMessageDispatcher dispatcher)
        {
            // The dispatcher is not serialized with the process, so it is attached on arrival.
            if (process != null)
                process.Dispatcher = dispatcher;
            return process;
        }

        private static IEnumerable<ICoreProcess> Attach(IEnumerable<RemoteCoreProcess> processes, IMessageDispatcher dispatcher) =>
            (processes ?? Enumerable.Empty<RemoteCoreProcess>()).Select(p => (ICoreProcess)Attach(p, dispatcher)).ToList();

        #endregion
    }
}
