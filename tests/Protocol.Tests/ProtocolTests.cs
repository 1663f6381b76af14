using BelvaZo.Core;
using ClientProgram;
using CoreLib.Diagnostics;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using SharedLib.Dispatcher.Exceptions;

namespace Protocol.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// A parser that takes only UsernameExist under CommandType.User and runs the given action
        /// for each such request.
        /// </summary>
        private static TestParser<UserOperations> UsernameExist(Action<TestOperation> execute) =>
            new TestParser<UserOperations>(CommandType.User, UserOperations.UsernameExist, cmd => new TestOperation(cmd, execute));

        [Fact]
        public void FailuresReachTheRequester()
        {
            using var server = new TestServer(
                UsernameExist(op =>
                {
                    // Parameter 0 is the operation code, so the name is parameter 1.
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
            // The message carries the parameter name that the operation passed to
            // RaiseInvalidParams.
            Assert.Contains("username", invalid.Message);
            // Parameters the server cannot read.
            Assert.Contains("could not be read", Assert.Throws<OperationException>(() => client.User(UserOperations.UsernameExist, new Unreadable())).Message);
            // An operation that throws.
            Assert.Equal("no alice", Assert.Throws<OperationException>(() => client.User(UserOperations.UsernameExist, "alice")).Message);
            // An exception thrown by an operation reaches the client and is also kept on the
            // server.
            Assert.Contains(server.Exceptions, ex => ex.Message == "no alice");
        }

        [Fact]
        public void LostConnectionEndsTheWait()
        {
            using var started = new ManualResetEventSlim();
            using var server = new TestServer(UsernameExist(op => started.Set()));
            using var client = HostClient.Connect("127.0.0.1", server.Port);
            // The server's end of this client's connection, closed below while the request is
            // still waiting.
            var serverEnd = server.Accepted();

            var wait = Task.Run(() => client.User(UserOperations.UsernameExist, "alice"));
            // The close must come after the operation has started, so the client is already
            // waiting for its answer.
            Assert.True(started.Wait(10000));
            serverEnd.Connection.Close();

            // A lost connection ends the wait with exactly ConnectionLostException rather than
            // leaving it blocked.
            Assert.IsType<ConnectionLostException>(Assert.ThrowsAny<Exception>(() => wait.GetAwaiter().GetResult()));
        }

        [Fact]
        public void HostFilesAndProcessesAreReadRemotely()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            // 5 bytes here plus 3 in "sub" make 8, so TotalSize must count files in subfolders.
            File.WriteAllText(Path.Combine(root, "a.txt"), "12345");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "123");
            using var client = HostClient.Loopback(out var serverEnd);
            using var host = new MessageDispatcherBase(serverEnd, Array.Empty<ICommandParser>());
            serverEnd.Receive();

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
        /// <summary>
        /// The getter lets the object be written. The setter throws, so reading it back on the
        /// server fails with "could not be read".
        /// </summary>
        public int Value
        {
            get => 1;
            set => throw new InvalidOperationException("unreadable");
        }
    }
}
