/*
 * Defines a serializable command that carries a type, request type, parameters, a current state
 * and response flags, and can be sent through a message dispatcher. Setting State stores the value
 * and starts each StateChange subscriber on its own thread-pool task, so listeners run in no set
 * order and the setter does not wait for them. The operation is built lazily from the command
 * itself on first read. The operation, dispatcher and event subscribers are not serialized, so a
 * deserialized command needs its dispatcher set again.
 */
namespace SharedLib.Commands
{
	using System;
	using System.Threading.Tasks;
	using SharedLib.Dispatcher;
	using System.Runtime.Serialization;

	[Serializable]
    public class Command : CommandBase, IDispatcherCommand
    {
		private CommandStates state;
        private CommandStates responseStates;
        private CommandType pcType;
        private RequestsType prType;
        private object pParams;
        private int requestId;
        [NonSerialized]
        private IOperation operation;
		[NonSerialized]
		private IMessageDispatcher dispatcher;
		/// <summary>
		/// When older serialized data lacks this field, it stays at its default value instead of
		/// making deserialization fail.
		/// </summary>
		[OptionalField(VersionAdded = 1)]
		private OperationState operationState;

        #region Ctor
        internal Command()
        {
            
        }

        /// <summary>
        /// Fails before anything is stored if the dispatcher check rejects the argument, so a
        /// command built this way always starts with a dispatcher.
        /// </summary>
        public Command(IMessageDispatcher dispatcher) : this()
		{
            DispatcherExtensions.ThrowDispatcherNull(dispatcher);
			Dispatcher = dispatcher;
        }

        /// <summary>
        /// Copies every shared member except Operation and the StateChange subscribers, so the copy
        /// builds its own operation on first access.
        /// </summary>
        public Command(IDispatcherCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }

            this.Id = cmd.Id;
            this.DestinationID = cmd.DestinationID;
            this.Dispatcher = cmd.Dispatcher;
            this.Params = cmd.Params;
            this.RequestID = cmd.RequestID;
            this.RequestType = cmd.RequestType;
            this.ResponseStates = cmd.ResponseStates;
            this.SourceID = cmd.SourceID;
            // Going through the setter calls UpdateState, but a new instance has no subscribers
            // yet, so no notification fires here.
            this.State = cmd.State;
            this.Type = cmd.Type;
			this.OperationState = cmd.OperationState;
        }
        #endregion

        #region Properties

        #region Public
        public CommandStates State
        {
            get { return this.state; }
            set { this.state = value; this.UpdateState(value); }
        }
        public int RequestID
        {
            get { return this.requestId; }
            set { this.requestId = value; }
        }
        public CommandStates ResponseStates
        {
            get { return this.responseStates; }
            set { this.responseStates = value; }
        }
		public CommandType Type
        {
            get { return this.pcType; }
            set { this.pcType = value; }
        }
        public RequestsType RequestType
        {
            get { return this.prType; }
            set { this.prType = value; }
        }
        public OperationState OperationState
        {
            get { return this.operationState; }
            set { this.operationState = value; }
        }
        public object Params
        {
            get { return this.pParams; }
            set { this.pParams = value; }
        }
        public IOperation Operation
        {
            get
            {
                // The default operation is bound to this command, and a later Operation assignment
                // replaces it.
                if (this.operation == null)
                {
					this.operation = new IOperationBase(this);
                }
                return this.operation;
            }
            set { operation = value; }
        }
		public IMessageDispatcher Dispatcher
        {
            get { return this.dispatcher; }
            set { this.dispatcher = value; }
        }
        public object[] ParamsArray
        {
            get
            {
                // Returns an empty array when Params is null or is not an object array. For
                // example, a single boxed int gives length 0, not 1.
                return Params as object[] ?? new object[0];
            }
        }
        /// <summary>
        /// Enum.HasFlag is true when all bits of State are set in ResponseStates. A zero State
        /// always gives true.
        /// </summary>
        public bool NeedsResponse
        {
            get { return ResponseStates.HasFlag(State); }
        }
        #endregion

        #region Events
		/// <summary>
		/// Subscribers are not written with the command, so after deserialization nobody is
		/// listening until handlers subscribe again.
		/// </summary>
		[field: NonSerialized]
		public event StateChangeDelegate StateChange;
        #endregion

        #endregion

        #region Methods

        #region Public
        public T ParamsAs<T>()
        {
            // A plain cast, so a mismatched type throws instead of returning a default.
            return (T)Params;
        }

        public bool NeedsResponseToState(CommandStates newState)
        {
            return ResponseStates.HasFlag(newState);
        }

        /// <summary>
        /// Also serves as the State setter. The extra parameters go unchanged to each listener.
        /// </summary>
        public void UpdateState(CommandStates state, params object[] parameters)
		{
            this.state = state;
            // Copies the delegate once, so subscribers added or removed during notification do not
            // change this round.
            var hander = StateChange;
            if (hander != null)
            {
                // Each listener is started on its own, so one slow or throwing handler does not
                // hold back the others.
                var listeners = hander.GetInvocationList();
                foreach (var l in listeners)
                {
                    var listener = (StateChangeDelegate)l;

                    Async(listener, state, parameters);
                }
            }
        }

        public override string ToString()
        {
            return String.Format("Command Type {0} Request Type {1}.", Type.ToString(), RequestType.ToString());
        }

        #endregion

        #region Private
        /// <summary>
        /// The call returns at once. The continuation runs only on a fault and reads IsFaulted so
        /// the task's exception is observed and then dropped.
        /// </summary>
        private void Async(StateChangeDelegate listener, CommandStates state, object[] parameters) => _ = Task.Run(() => listener.Invoke(this, state, parameters)).ContinueWith(t => { var ex = t.IsFaulted; }, 
                TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);
		#endregion

		#endregion //Methods
	}
}
