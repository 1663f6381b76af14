namespace SharedLib.Dispatcher
{
    using SharedLib.Commands;

    /// <summary>
    /// Work a command parser assigns to a command.
    /// </summary>
    public interface IOperation
    {
        IDispatcherCommand Command { get; }

        void Execute();
    }
}
