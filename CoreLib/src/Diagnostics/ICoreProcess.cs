using System;
using System.Diagnostics;
using SharedLib.Dispatcher;

namespace CoreLib.Diagnostics
{
    /// <summary>
    /// Handler of a process event.
    /// </summary>
    public delegate void ProcessEventDelegate(object sender, ICoreProcess process);

    /// <summary>
    /// Shared view of a process; IRemoteCoreProcess adds the dispatcher that reaches the remote
    /// host.
    /// </summary>
    public interface ICoreProcess
    {
        int Id { get; }

        int ParentId { get; }

        string ProcessName { get; }

        int SessionId { get; }

        DateTime StartTime { get; }

        DateTime ExitTime { get; }

        bool HasExited { get; }

        int ExitCode { get; }

        ICoreProcessModule MainModule { get; }

        bool IsAccessible { get; }

        void Kill();

        void Kill(bool force);
    }

    /// <summary>
    /// A process of a remote host, reached through its dispatcher.
    /// </summary>
    public interface IRemoteCoreProcess : ICoreProcess
    {
        IMessageDispatcher Dispatcher { get; }
    }

    public interface ICoreProcessModule
    {
        string FileName { get; }

        string ModuleName { get; }

        string CompanyName { get; }

        string Description { get; }

        string FileVersion { get; }

        /// <summary>
        /// Addresses are long so that 64-bit values fit.
        /// </summary>
        long EntryPointAddress { get; }

        int ModuleMemorySize { get; }

        long BaseAddress { get; }

        byte[] IconData { get; }
    }

    /// <summary>
    /// WaitForTermination and WaitTimeout have no counterpart in ProcessStartInfo, so ToStartInfo
    /// cannot carry them.
    /// </summary>
    public interface ICoreProcessStartInfo
    {
        string FileName { get; set; }

        string Arguments { get; set; }

        string WorkingDirectory { get; set; }

        bool CreateNoWindow { get; set; }

        bool UseShellExecute { get; set; }

        string Username { get; set; }

        string Password { get; set; }

        bool WaitForTermination { get; set; }

        int WaitTimeout { get; set; }

        /// <summary>
        /// Builds a System.Diagnostics.ProcessStartInfo from the settings above.
        /// </summary>
        ProcessStartInfo ToStartInfo();
    }

    public interface ICoreProcessKillInfo
    {
        int ProcessId { get; set; }

        string ProcessName { get; set; }

        string ModulePath { get; set; }

        bool Tree { get; set; }

        bool Recurse { get; set; }

        bool RespectPath { get; set; }
    }
}
