/*
 * Captures descriptive data about a process's main executable module, such as file path, module
 * name, version info, addresses, memory size and icon bytes, as a serializable snapshot with
 * read-only properties. The public constructor first probes whether the main module can be read.
 * If it can, the fields are copied from the ProcessModule; otherwise the constructor falls back to
 * a WMI lookup by process id, which fills only path, name, version info and icon. Any exception
 * during collection is swallowed, and fields that were not filled keep their defaults.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;

namespace CoreLib.Diagnostics
{
    [DataContract, Serializable]
    public partial class CoreProcessModule : ICoreProcessModule
    {
        protected string fileName;
        protected string moduleName;
        protected string companyName;
        protected string description;
        protected string fileVersion;
        private int moduleMemorySize;
        private long entryPointAddress;
        private long baseAddress;
        private byte[] icon;
        /// <summary>
        /// Starts true and only the internal parameterless constructor clears it, so instances
        /// built from a process report true even when collection failed and fields stayed unset.
        /// </summary>
        private bool obtained= true;
        internal CoreProcessModule() { Obtained = false; }

        public CoreProcessModule(Process process)
        {
            if (process == null) { throw new ArgumentNullException(nameof(process)); }
            try
            {
                // check whether main module can get accessed then extract
                // information from it otherwise use wmi to obtain process
                // information
                var proc_access = CheckModuleAccess(process);
                if(proc_access)
                    ParseInfo(process.MainModule);
                else 
                    this.ParseProcessInfoByWmi(process.Id);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Process.GetProcessById throws for an id with no running process before the chained
        /// constructor's try block is reached, so that exception goes to the caller.
        /// </summary>
        public CoreProcessModule(int processId) : this(Process.GetProcessById(processId)) { }
        [DataMember]
        public string FileName
        {
            get => this.fileName;
        }
        [DataMember]
        public string ModuleName
        {
            get => this.moduleName;
        }

        [DataMember]
        public string CompanyName
        {
            get => this.companyName;
        }

        [DataMember]
        public string Description
        {
            get => this.description;
        }

        [DataMember]
        public string FileVersion
        {
            get => this.fileVersion;
        }

        [DataMember]
        public long EntryPointAddress
        {
            get => this.entryPointAddress;
        }

        [DataMember]
        public int ModuleMemorySize
        {
            get => this.moduleMemorySize;
        }

        [DataMember]
        public long BaseAddress
        {
            get => this.baseAddress;
        }
        [DataMember]
        public byte[] IconData
        {
            get => this.icon;
        }

        public bool Obtained
        {
            get => this.obtained;
            protected set => this.obtained = value;
        }

        private void ParseInfo(ProcessModule process)
        {
            this.fileName = process.FileName;
            this.moduleName = process.ModuleName;
            // The IntPtr addresses are converted to long for storage in the contract.
            this.baseAddress = (long)process.BaseAddress;
            this.entryPointAddress = (long)process.EntryPointAddress;
            this.moduleMemorySize = process.ModuleMemorySize;
            this.description = process.FileVersionInfo.FileDescription;
            this.companyName = process.FileVersionInfo.CompanyName;
            this.fileVersion = process.FileVersionInfo.FileVersion;
            this.ParseFileIcon(this.fileName);
        }
        /// <summary>
        /// Some process have main module inaccessible, mostly windows specific processes;
        /// Try to obtain info from WMI
        /// </summary>
        private void ParseProcessInfoByWmi(int processId)
        {
            using var wmiObject = CoreProcess.GetWmiManagementObject(processId);
            if (wmiObject == null)
                return;
            // On EXE executables you obtain the path and name; for service you only get command line
            fileName = (string)wmiObject["ExecutablePath"];
            if (File.Exists(fileName))
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(fileName);
                // On this path the module name comes from the WMI Name property, and base address,
                // entry point and memory size are never set.
                var obj = wmiObject["Name"];
                moduleName = (string)obj;
                description = fileInfo.FileDescription;
                companyName = fileInfo.CompanyName;
                fileVersion = fileInfo.FileVersion;
                ParseFileIcon(fileName);
            }
        }

        /// <summary>
        /// Returns false instead of throwing when reading MainModule fails, for example when access
        /// is denied. A null process still throws ArgumentNullException.
        /// </summary>
        public static bool CheckModuleAccess(Process process)
        {
            if (process == null) { throw new ArgumentNullException(nameof(process)); }
            try
            {
                // accessing mainmodule on certain processes throws exception
                return process.MainModule != null;
            }
            catch { return false;  }
        }
    }
}
