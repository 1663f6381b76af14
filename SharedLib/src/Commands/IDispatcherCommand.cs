namespace SharedLib.Commands
{
    using SharedLib.Dispatcher;

    /// <summary>
    /// A command exchanged through a message dispatcher: routing ids, type, parameters and state.
    /// </summary>
    public interface IDispatcherCommand
    {
        int Id { get; set; }
        int SourceID { get; set; }
        int DestinationID { get; set; }
        int RequestID { get; set; }
        CommandStates State { get; set; }
        CommandStates ResponseStates { get; set; }
        CommandType Type { get; set; }
        RequestsType RequestType { get; set; }
        OperationState OperationState { get; set; }
        object Params { get; set; }
        object[] ParamsArray { get; }
        bool NeedsResponse { get; }
        IOperation Operation { get; set; }
        IMessageDispatcher Dispatcher { get; set; }

        event StateChangeDelegate StateChange;

        T ParamsAs<T>();
        bool NeedsResponseToState(CommandStates newState);
        void UpdateState(CommandStates state, params object[] parameters);
    }

    /// <summary>
    /// Raised on every state change of a command, with the parameters that go with the new state.
    /// </summary>
    public delegate void StateChangeDelegate(IDispatcherCommand command, CommandStates state, object[] parameters);

    /// <summary>
    /// States of a command; used as a flag set in ResponseStates to say which states are answered.
    /// </summary>
    [System.Flags]
    public enum CommandStates
    {
        None = 0,
        Started = 1,
        Update = 2,
        Completed = 4,
        Failed = 8,
        Released = 16,
    }

    /// <summary>
    /// Whether a command starts an exchange or answers one. Authentication carries the credentials
    /// of the connection (a dictionary of headers) to the other end's authentication handler.
    /// </summary>
    public enum RequestsType
    {
        Request = 0,
        Response = 1,
        Authentication = 2,
    }

    /// <summary>
    /// Outcome an operation reports for its command.
    /// </summary>
    public enum OperationState
    {
        None = 0,
        Started = 1,
        Update = 2,
        Completed = 3,
        Failed = 4,
        InvalidParameters = 5,
        AccessDenied = 6,
    }
}
