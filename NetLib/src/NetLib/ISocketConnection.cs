using System.Net.Sockets;

namespace NetLib
{
    /// <summary>
    /// Connection that runs over a socket.
    /// </summary>
    public interface ISocketConnection : IConnection
    {
        Socket Socket { get; }
    }
}
