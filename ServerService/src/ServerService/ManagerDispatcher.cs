using NetLib;
using SharedLib.Dispatcher;

namespace ServerService
{
    /// <summary>
    /// The server's end of a manager connection: the operator logs in through AuthHandler, then the
    /// manager operations (CommandType.Manager) run under the operator's principal.
    /// </summary>
    public class ManagerDispatcher : MessageDispatcherBase
    {
        public ManagerDispatcher(IConnection connection) : base(connection, typeof(ManagerDispatcher).Assembly)
        {
        }
    }
}
