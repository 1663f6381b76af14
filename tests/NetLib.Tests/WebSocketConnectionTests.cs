using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetLib;

namespace NetLib.Tests;

public class WebSocketConnectionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// HttpListener needs a fixed port in its prefix, so a free one is found and released. Another
    /// process could take it before Start.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static BlockingCollection<string> Collect(ConnectionBase connection)
    {
        var messages = new BlockingCollection<string>();
        // Unlike the socket tests, every Received message is taken and decoded as UTF-8.
        connection.Received += (sender, e) => messages.Add(Encoding.UTF8.GetString(e.Buffer, e.Offset, e.Size));
        return messages;
    }

    [Fact]
    public async Task WebSocket_MessagesTravelBothWaysAndCloseEndsReceive()
    {
        var port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();

        // Server side as the server hands an accepted web socket in: ServerWebSocketConnection, then ReceiveAsync until closed.
        var serverReady = new TaskCompletionSource<ServerWebSocketConnection>();
        var serverMessages = new BlockingCollection<string>();
        var serverDisconnected = new ManualResetEventSlim();
        var serverLoop = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            var ws = await context.AcceptWebSocketAsync(null);
            var server = new ServerWebSocketConnection(ws.WebSocket);
            server.Received += (sender, e) => serverMessages.Add(Encoding.UTF8.GetString(e.Buffer, e.Offset, e.Size));
            server.EndpointDisconnected += (sender, e) => serverDisconnected.Set();
            serverReady.SetResult(server);
            // ReceiveAsync returns only once the connection closes. serverLoop finishing therefore
            // shows that the close reached the server.
            await server.ReceiveAsync(CancellationToken.None);
        });

        var client = new ClientWebSocketConnection();
        var clientMessages = Collect(client);
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
        client.Receive();
        // serverReady is set before the receive loop starts, so the server object is available
        // here while the server is already receiving.
        var server = await serverReady.Task.WaitAsync(Timeout);
        Assert.True(server.IsConnected);

        // 200,000 characters sent with SendAsync. They must come out on the server as one message.
        var big = new string('x', 200_000);
        client.Send(Encoding.UTF8.GetBytes("hello"), 0, 5);
        var bigBytes = Encoding.UTF8.GetBytes(big);
        await client.SendAsync(bigBytes, 0, bigBytes.Length, CancellationToken.None);
        Assert.True(serverMessages.TryTake(out var first, Timeout));
        Assert.Equal("hello", first);
        Assert.True(serverMessages.TryTake(out var second, Timeout));
        Assert.Equal(big, second);

        server.Send(Encoding.UTF8.GetBytes("world"), 0, 5);
        Assert.True(clientMessages.TryTake(out var reply, Timeout));
        Assert.Equal("world", reply);

        // The client's ShutDown has to end the server's receive loop, raise EndpointDisconnected
        // and clear IsConnected.
        client.ShutDown();
        await serverLoop.WaitAsync(Timeout);
        Assert.True(serverDisconnected.Wait(Timeout));
        Assert.False(server.IsConnected);
    }
}
