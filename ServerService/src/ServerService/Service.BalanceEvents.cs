using SharedLib;
using SharedLib.Commands;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Sends a serialized balance event to one connected manager.
        /// </summary>
        /// <param name="manager">Manager dispatcher.</param>
        /// <param name="eventBuffer">Serialized event.</param>
        private Task HandleManagerEvent(ManagerDispatcher manager, byte[] eventBuffer)
        {
            return DispatcherNotifyAsync(manager, CommandType.ManagerEvent, eventBuffer);
        }

        /// <summary>
        /// Sends a user's new balance to the client host the user is logged in on.
        /// </summary>
        /// <param name="args">Balance event of the user.</param>
        private Task HandleClientEvent(UserBalanceEventArgs args)
        {
            return NotifyUserOfEventAsync(args.UserId, ServiceToClientOpType.UserBalance, args);
        }
    }
}
