/*
 * Describes which process a kill request targets and how it is carried out, as a serializable data
 * contract whose properties raise change notifications through SetProperty. A target is given
 * either by process id or by a non-blank process name with an optional module path. Unset fields
 * default to id -1 and an empty name and path.
 */
using System;
using System.Runtime.Serialization;

namespace CoreLib.Diagnostics
{
    [DataContract, Serializable]
    public class CoreProcessKillInfo : SharedLib.PropertyChangedBase, ICoreProcessKillInfo
    {
        public CoreProcessKillInfo() { }
        
        /// <summary>
        /// Name-less tree constructor: it delegates with id -1 and leaves the name and module path
        /// empty.
        /// </summary>
        public CoreProcessKillInfo(bool tree) : this(tree, -1) { }
        public CoreProcessKillInfo(bool tree, int processId)
        {
            this.Tree = tree;
            // Recurse starts out equal to tree; the setters can change either one afterwards.
            this.Recurse = tree;
            this.ProcessId = processId;
        }
        
        /// <summary>
        /// Chains to the id constructor first, so ProcessId is -1 and Tree and Recurse are set
        /// before the name check runs. A null, empty or whitespace name throws
        /// ArgumentNullException. The module path is stored as given, null included.
        /// </summary>
        public CoreProcessKillInfo(bool tree, string processName, string processModulePath) : this(tree, -1)
        {
            if (string.IsNullOrWhiteSpace(processName))
                throw new ArgumentNullException("ProcesName", "Process Name may not be null or empty.");
            this.ProcessName = processName;
            ModulePath = processModulePath;
        }
        [DataMember]
        public bool Recurse
        {
            get => this.recurse;
            set => this.SetProperty(ref this.recurse, value, "Recurse");
        }
        [DataMember]
        public bool Tree
        {
            get => this.tree;
            set => this.SetProperty(ref this.tree, value, "Tree");
        }
        [DataMember]
        public bool RespectPath
        {
            get => this.respectPath;
            set => this.SetProperty(ref this.respectPath, value, nameof(this.RespectPath));
        }
        [DataMember]
        public string ModulePath
        {
            get => this.modulePath;
            set => this.SetProperty(ref this.modulePath, value, nameof(this.ModulePath));
        }
        [DataMember]
        public int ProcessId
        {
            get => this.processId;
            set => this.SetProperty(ref this.processId, value, "ProcessId");
        }
        [DataMember]
        public string ProcessName
        {
            get => this.processName;
            set => this.SetProperty(ref this.processName, value, "ProcessName");
        }
        private bool tree;
        private string modulePath = string.Empty;
        private string processName = string.Empty;
        private int processId = -1;
        private bool recurse;
        private bool respectPath;

        /// <summary>
        /// Returns the process name, which is empty for targets built by id only.
        /// </summary>
        public override string ToString() => this.ProcessName;
    }
}
