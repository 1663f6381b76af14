/*
 * Log provider exported through MEF, with a new instance for each import. It forwards each message
 * through a message dispatcher as a Log command whose parameters are LogManagement.Add and the
 * message, then blocks until that operation finishes.
 */
namespace SharedLib.Logging
{
    using System;
    using System.ComponentModel.Composition;
    using SharedLib.Commands;
    using SharedLib.Dispatcher;

    [Export(typeof(ILogProvider))]
	[PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class NTierLogProvider : LogProviderBase
    {
        private IMessageDispatcher messageDispatcher;
        public NTierLogProvider(IMessageDispatcher dispatcher)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException("Dispatcher instance may not be null");
            }
            this.MessageDispatcher = dispatcher;
        }

        public IMessageDispatcher MessageDispatcher
        {
            get { return this.messageDispatcher; }
            protected set
            {
                this.messageDispatcher = value;
                this.RaisePropertyChanged("MessageDispatcher");
            }
        }

		/// <summary>
		/// Reports available only when a dispatcher is set and the dispatcher reports itself valid.
		/// </summary>
		public override bool IsAvailable { get { return (MessageDispatcher != null && MessageDispatcher.IsValid); } }

		/// <summary>
		/// Does not check IsOpened. The calling thread waits for the dispatcher operation to
		/// complete.
		/// </summary>
		public override void AddMessage(ILogMessage message)
		{
            var operation = MessageDispatcher.CreateSyncOperation(CommandType.Log, new object[] { LogManagement.Add, message });
            operation.StartEx();
            operation.WaitCompleteEx();
		}
    }
}
