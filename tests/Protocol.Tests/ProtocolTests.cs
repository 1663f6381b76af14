using System.Security.Claims;
using BelvaZo.Core;
using ClientProgram;
using CoreLib.Diagnostics;
using ManagerProgram;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using SharedLib.Dispatcher.Exceptions;

namespace Protocol.Tests
{
    public class ProtocolTests
    {
        private static TestParser<UserOperations> UsernameExist(Action<TestOperation> execute) =>
            new TestParser<UserOperations>(CommandType.User, UserOperations.UsernameExist, cmd => new TestOperation(cmd, execute));

        [Fact]
        public void ClientRequestRunsItsOperationAndGetsTheAnswer()
        {
            using var server = new TestServer(null, UsernameExist(op => op.RaiseCompletedWithParam(op.GetParameterAt<string>(1) == "alice")));
            using var client = HostClient.Connect("127.0.0.1", server.Port);

            Assert.Equal(new object[] { true }, client.User(UserOperations.UsernameExist, "alice"));
            Assert.Equal(new object[] { false }, client.User(UserOperations.UsernameExist, "bob"));
        }

        [Fact]
        public void FailuresReachTheRequester()
        {
            using var server = new TestServer(null,
                UsernameExist(op =>
                {
                    if (!op.TryGetParameterAt(1, out string name))
                        op.RaiseInvalidParams("username");
                    else
                        throw new InvalidOperationException($"no {name}");
                }));
            using var client = HostClient.Connect("127.0.0.1", server.Port);

            // No parser takes the code.
            Assert.Throws<OperationNotSupportedException>(() => client.User(UserOperations.MobileExist, "1"));
            // Parameter 0 that is no operation code: the parser's cast throws.
            Assert.IsType<InvalidCastException>(Assert.Throws<OperationException>(() => client.Request(CommandType.User, "UsernameExist")).InnerException);
            // Bad parameters.
            var invalid = Assert.IsType<ArgumentException>(Assert.Throws<OperationException>(() => client.User(UserOperations.UsernameExist)).InnerException);
            Assert.Contains("username", invalid.Message);
            // Parameters the server cannot read.
            Assert.Contains("could not be read", Assert.Throws<OperationException>(() => client.User(UserOperations.UsernameExist, new Unreadable())).Message);
            // An operation that throws.
            Assert.Equal("no alice", Assert.Throws<OperationException>(() => client.User(UserOperations.UsernameExist, "alice")).Message);
            Assert.Contains(server.Exceptions, ex => ex.Message == "no alice");
        }

        [Fact]
        public void LostConnectionEndsTheWait()
        {
            using var started = new ManualResetEventSlim();
            using var server = new TestServer(null, UsernameExist(op => started.Set()));
            using var client = HostClient.Connect("127.0.0.1", server.Port);
            var serverEnd = server.Accepted();

            var wait = Task.Run(() => client.User(UserOperations.UsernameExist, "alice"));
            Assert.True(started.Wait(10000));
            serverEnd.Connection.Close();

            Assert.IsType<ConnectionLostException>(Assert.ThrowsAny<Exception>(() => wait.GetAwaiter().GetResult()));
        }

        [Fact]
        public void ManagerOperationsRunOnlyAfterOperatorLogin()
        {
            AuthenticationHandler login = (headers, dispatcher) =>
            {
                if ((string)headers["PASSWORD"] != "secret")
                    return "WrongPassword";
                Thread.CurrentPrincipal = new DispatcherPrincipal(dispatcher, new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, (string)headers["USERNAME"]), new Claim("Manager", "*") }, "operator"));
                return "Success";
            };
            using var server = new TestServer(login, new TestParser<ManagerToServiceOpType>(CommandType.Manager, ManagerToServiceOpType.HostGet, cmd => new ManagerTestOperation(cmd)));
            using var manager = ManagerClient.Connect("127.0.0.1", server.Port);

            Assert.IsType<UnauthorizedAccessException>(Assert.Throws<OperationException>(() => manager.Request(ManagerToServiceOpType.HostGet)).InnerException);
            Assert.Equal("WrongPassword", manager.Login("admin", "wrong"));
            Assert.Throws<OperationException>(() => manager.Request(ManagerToServiceOpType.HostGet));
            Assert.Equal("Success", manager.Login("admin", "secret"));
            Assert.Equal(new object[] { "admin" }, manager.Request(ManagerToServiceOpType.HostGet));
        }

        [Fact]
        public void HostAnswersTheServersRequests()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(root, "a.txt"), "12345");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "123");
            using var client = HostClient.Loopback(out var serverEnd);
            using var host = new MessageDispatcherBase(serverEnd, Array.Empty<ICommandParser>());
            serverEnd.Receive();

            var mac = host.CreateSyncOperation(CommandType.Operation, ServiceToHostOpType.GetMacAddress);
            mac.StartEx();
            mac.WaitCompleteEx();
            Assert.Equal(client.MacAddress, ((object[])mac.Data)[0]);

            var ready = host.CreateSyncOperation(CommandType.Operation, ServiceToHostOpType.SetReady);
            ready.StartEx();
            ready.WaitCompleteEx();
            Assert.True(client.Ready.IsSet);

            // A remote listing: a file enumeration stepped by updates, and remote file requests.
            Assert.Equal(8, new cyRemoteDirectoryInfo(root, host, true).TotalSize);
            // A remote process.
            Assert.Equal(Environment.ProcessId, CoreProcess.GetProcessById(Environment.ProcessId, host).Id);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Written like any object, refused when read back.
    /// </summary>
    public class Unreadable
    {
        public int Value
        {
            get => 1;
            set => throw new InvalidOperationException("unreadable");
        }
    }
}
