namespace SharedLib.Commands
{
    /// <summary>
    /// Recognises a command and assigns the operation that executes it.
    /// </summary>
    public interface ICommandParser
    {
        bool TryParse(IDispatcherCommand cmd);
    }

    public abstract class CommandParserBase : ICommandParser
    {
        public abstract bool TryParse(IDispatcherCommand cmd);
    }
}
