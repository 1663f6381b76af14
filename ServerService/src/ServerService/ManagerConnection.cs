using System.Net.Sockets;
using NetLib;

namespace ServerService
{
    /// <summary>
    /// Manager-side connection that adds nothing to the base socket connection behaviour.
    /// </summary>
    public class ManagerConnection : AsyncSocketConnection
    {
        public ManagerConnection(Socket socket) : base(socket)
        {
        }
    }
}
