/*
 * Represents a process whose main-module lookup and kill requests go through an IMessageDispatcher
 * by process id instead of locally, while construction is reused from CoreProcess. IsAccessible is
 * always false for this type.
 */
using SharedLib;
using SharedLib.Dispatcher;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace CoreLib.Diagnostics
{
    [DataContract, Serializable]
    public class RemoteCoreProcess : CoreProcess, IRemoteCoreProcess
    {
        public RemoteCoreProcess(Process process)
            : this(process, false, -1) { }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override ICoreProcessModule MainModule
        {
            get
            {
                // The module is fetched once and cached. While no valid dispatcher is set, null is
                // returned and the fetch is retried on later reads.
                if (this.mainModule == null && this.Dispatcher != null && this.Dispatcher.IsValid)
                    this.mainModule = CoreProcess.GetModuleInfo(this.Id, this.Dispatcher);
                return this.mainModule;
            }
        }

        internal RemoteCoreProcess(Process process, bool getParent = false, int parentId = -1)
            : base(process, getParent, parentId) { }

        /// <summary>
        /// Get or set Dispatcher associated with this process.
        /// </summary>
        public IMessageDispatcher Dispatcher
        {
            get => this.dispatcher;
            internal set => this.dispatcher = value;
        }


        public override bool IsAccessible => false;

        public override void Kill() => CoreProcess.Kill(this.Id, this.Dispatcher);

        /// <summary>
        /// Sends the same request as the parameterless Kill; the force flag is not passed on.
        /// </summary>
        public override void Kill(bool force) => CoreProcess.Kill(this.Id, this.Dispatcher);
        
        /// <summary>
        /// Excluded from serialization, so a deserialized instance has a null dispatcher until one
        /// is assigned internally.
        /// </summary>
        [NonSerialized] private IMessageDispatcher dispatcher;
    }
}
