using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetLib;

namespace NetLib.Tests;

public class SocketConnectionTests
{
    /// <summary>
    /// Upper bound for every wait on a message or event. A lost message then fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Listens on a loopback port and hands each accepted socket to the server side as the server does (AsyncSocketConnection).
    /// </summary>
    private static (SocketConnection listener, int port, BlockingCollection<AsyncSocketConnection> accepted) Listen()
    {
        var listener = new SocketConnection();
        var accepted = new BlockingCollection<AsyncSocketConnection>();
        var port = 0;
        // Port 0 lets the system pick a free port, and this handler records the chosen one. The
        // value is copied into the result at return, so EndpointBound has to be raised during
        // AcceptConnections, or the caller gets 0.
        listener.EndpointBound += (sender, endpoint) => port = ((IPEndPoint)endpoint).Port;
        // Each accepted socket is wrapped the way the server wraps it. It is then queued so the
        // test can take it with a timeout.
        listener.NewConnection += (sender, socket) => accepted.Add(new AsyncSocketConnection(socket));
        listener.AcceptConnections(IPAddress.Loopback, 0, 10);
        return (listener, port, accepted);
    }

    private static BlockingCollection<byte[]> Collect(ConnectionBase connection)
    {
        var messages = new BlockingCollection<byte[]>();
        connection.Received += (sender, e) =>
        {
            // Control messages are dropped, so the queue holds only payloads, in the order they
            // arrived.
            if (!e.Flags.HasFlag(DataFlags.ControlMessage))
                messages.Add(e.Buffer.AsSpan(e.Offset, e.Size).ToArray());
        };
        return messages;
    }

    private static byte[] Take(BlockingCollection<byte[]> messages)
    {
        // TryTake returns false once the timeout passes, which turns a missing message into a
        // failed assertion.
        Assert.True(messages.TryTake(out var message, Timeout), "no message received");
        return message;
    }

    [Fact]
    public void Tcp_FramedMessagesTravelBothWays()
    {
        var (listener, port, accepted) = Listen();
        // The using block closes the listener on every exit from the test, including a failed
        // assertion.
        using var _ = new DisposeAction(listener.Close);

        var client = new SocketConnection();
        var clientMessages = Collect(client);
        client.Connect(new Uri($"tcp://127.0.0.1:{port}"));
        client.Receive();

        Assert.True(accepted.TryTake(out var server, Timeout));
        var serverMessages = Collect(server);
        server.Receive();

        client.Send(Encoding.UTF8.GetBytes("hello"), 0, 5);
        // The 300,000 bytes cycle through 0 to 255 (for example, i = 256 gives 0). A chunk that is
        // lost or reordered during reassembly would show up in the comparison.
        var big = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        client.Send(big, 0, big.Length);
        // Each send must arrive as one whole message, in sending order.
        Assert.Equal("hello", Encoding.UTF8.GetString(Take(serverMessages)));
        Assert.Equal(big, Take(serverMessages));

        server.Send(Encoding.UTF8.GetBytes("world"), 0, 5);
        server.Send(big, 0, big.Length);
        Assert.Equal("world", Encoding.UTF8.GetString(Take(clientMessages)));
        Assert.Equal(big, Take(clientMessages));
        client.Close();
    }

    [Fact]
    public void Tcp_PeerClose_RaisesDisconnectedAndSendFails()
    {
        var (listener, port, accepted) = Listen();
        using var _ = new DisposeAction(listener.Close);

        var client = new SocketConnection();
        client.Connect(new Uri($"tcp://127.0.0.1:{port}"));
        Assert.True(accepted.TryTake(out var server, Timeout));
        var disconnected = new ManualResetEventSlim();
        server.EndpointDisconnected += (sender, e) => disconnected.Set();
        server.Receive();

        // The client ends its side and closes. The server's pending receive must see the end and
        // raise EndpointDisconnected.
        client.ShutDown();
        client.Close();

        Assert.True(disconnected.Wait(Timeout), "EndpointDisconnected not raised");
        Assert.False(server.IsConnected);
        // Once Close has run, Send on the same connection throws ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => client.Send(new byte[] { 1 }, 0, 1));
    }

    [Fact]
    public void Tcp_NegativeLengthHeader_RaisesExceptionAndDisconnects()
    {
        var (listener, port, accepted) = Listen();
        using var _ = new DisposeAction(listener.Close);

        using var raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        raw.Connect(IPAddress.Loopback, port);
        Assert.True(accepted.TryTake(out var server, Timeout));
        var exception = new ManualResetEventSlim();
        var disconnected = new ManualResetEventSlim();
        server.Exception += (sender, e) => exception.Set();
        server.EndpointDisconnected += (sender, e) => disconnected.Set();
        server.Receive();

        // A raw 4-byte length prefix of -5 with no payload. The server must raise Exception for it
        // and drop the connection.
        raw.Send(BitConverter.GetBytes(-5));

        Assert.True(exception.Wait(Timeout), "Exception not raised");
        Assert.True(disconnected.Wait(Timeout), "EndpointDisconnected not raised");
    }

    [Fact]
    public void Tcp_LengthPrefixInTwoSegments_KeepsFraming()
    {
        // Two bytes of the length prefix, a pause, then the rest with the message and one more message.
        static void SendSplit(Socket raw)
        {
            // NoDelay turns off Nagle's algorithm, so the first two bytes go out on their own
            // rather than being merged with the next send.
            raw.NoDelay = true;
            // Each frame is a 4-byte length followed by its payload: 4 + 5 + 4 + 2 = 15 bytes in
            // all.
            var frames = BitConverter.GetBytes(5).Concat(Encoding.UTF8.GetBytes("hello")).Concat(BitConverter.GetBytes(2)).Concat(Encoding.UTF8.GetBytes("ok")).ToArray();
            // Only half of the first length prefix is sent, so the receiver must hold those bytes
            // until the rest of the prefix arrives.
            raw.Send(frames, 0, 2, SocketFlags.None);
            // The pause lets the first two bytes arrive as a read of their own.
            Thread.Sleep(200);
            // The remaining 13 bytes carry the rest of the prefix, "hello" and the whole second
            // frame. A single read therefore holds more than one message.
            raw.Send(frames, 2, frames.Length - 2, SocketFlags.None);
        }

        // The server side (AsyncSocketConnection).
        var (listener, port, accepted) = Listen();
        using var _ = new DisposeAction(listener.Close);
        using var rawClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        rawClient.Connect(IPAddress.Loopback, port);
        Assert.True(accepted.TryTake(out var server, Timeout));
        var serverMessages = Collect(server);
        server.Receive();
        SendSplit(rawClient);
        Assert.Equal("hello", Encoding.UTF8.GetString(Take(serverMessages)));
        Assert.Equal("ok", Encoding.UTF8.GetString(Take(serverMessages)));

        // The client side (SocketConnection).
        var rawListener = new TcpListener(IPAddress.Loopback, 0);
        rawListener.Start();
        using var __ = new DisposeAction(rawListener.Stop);
        var client = new SocketConnection();
        using var ___ = new DisposeAction(client.Close);
        var clientMessages = Collect(client);
        client.Connect(new Uri($"tcp://127.0.0.1:{((IPEndPoint)rawListener.LocalEndpoint).Port}"));
        client.Receive();
        // The client connected before this call, and the pending connection waits in the
        // listener's backlog until it is accepted here.
        using var rawServer = rawListener.AcceptSocket();
        SendSplit(rawServer);
        Assert.Equal("hello", Encoding.UTF8.GetString(Take(clientMessages)));
        Assert.Equal("ok", Encoding.UTF8.GetString(Take(clientMessages)));
    }

    [Fact]
    public void Udp_DatagramIsReceived()
    {
        var receiver = new SocketConnection(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        using var _ = new DisposeAction(receiver.Close);
        var messages = Collect(receiver);
        receiver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        receiver.Receive();

        var sender = new SocketConnection(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // An empty datagram is received as an empty message, and receiving goes on.
        sender.SendTo(Array.Empty<byte>(), 0, 0, receiver.Socket.LocalEndPoint);
        // The empty datagram comes out as an empty array, and the later "ping" shows that
        // receiving went on.
        Assert.Empty(Take(messages));
        sender.SendTo(Encoding.UTF8.GetBytes("ping"), 0, 4, receiver.Socket.LocalEndPoint);

        Assert.Equal("ping", Encoding.UTF8.GetString(Take(messages)));
        sender.Close();
    }

    /// <summary>
    /// Wraps a cleanup call so that using runs it on every exit.
    /// </summary>
    private sealed class DisposeAction(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
