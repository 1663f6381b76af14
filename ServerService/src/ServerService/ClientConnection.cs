/*
 * Wraps a socket in the asynchronous connection base class without adding any members or behavior
 * of its own.
 */
using System.Net.Sockets;
using NetLib;

namespace ServerService
{
    public class ClientConnection : AsyncSocketConnection
    {
        public ClientConnection(Socket socket) : base(socket)
        {
        }
    }
}
