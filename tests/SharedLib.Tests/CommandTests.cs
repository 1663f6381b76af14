using System.Collections.Concurrent;
using SharedLib.Commands;
using SharedLib.Dispatcher;

public class CommandTests
{
    /// <summary>
    /// The tested command is built from an inner one that carries the fake source and the
    /// parameters.
    /// </summary>
    private static Command NewCommand(params object[] parameters)
    {
        return new Command(new Command(new FakeCommandSource()) { Params = parameters });
    }

    [Fact]
    public void NeedsResponseFollowsResponseStateFlags()
    {
        var cmd = NewCommand();
        // NeedsResponse is true only while State is among these flags, as Completed and Failed
        // show.
        cmd.ResponseStates = CommandStates.Started | CommandStates.Completed;

        cmd.State = CommandStates.Completed;
        Assert.True(cmd.NeedsResponse);
        cmd.State = CommandStates.Failed;
        Assert.False(cmd.NeedsResponse);
        // A Params value that is not an object array reads back as an empty ParamsArray.
        Assert.Empty(new Command(cmd) { Params = "x" }.ParamsArray);
    }

    [Fact]
    public void OperationCompletionReachesStateListenersWithItsParameters()
    {
        var cmd = NewCommand(UserOperations.UsernameExist, "alice");
        var seen = new BlockingCollection<(CommandStates, object[])>();
        cmd.StateChange += (sender, state, parameters) => seen.Add((state, parameters));

        // Index 0 holds the operation and index 1 the username. Index 2 is out of range and
        // answers false.
        var op = new IOperationBase(cmd);
        Assert.True(op.TryGetParameterAt(1, out string name));
        Assert.False(op.TryGetParameterAt(2, out string _));
        op.RaiseCompleted(name);

        // The listener may run on another thread, so the take waits up to five seconds.
        Assert.True(seen.TryTake(out var change, 5000));
        Assert.Equal(CommandStates.Completed, change.Item1);
        Assert.Equal(new object[] { "alice" }, change.Item2);
        Assert.Equal(OperationState.Completed, cmd.OperationState);
    }

    [Fact]
    public void AnUnparsedCommandFailsAsNotSupported()
    {
        var cmd = NewCommand();

        // Without operation parameters, Execute fails the command instead of throwing.
        cmd.Operation.Execute();

        Assert.Equal(CommandStates.Failed, cmd.State);
        Assert.Equal(OperationState.Failed, cmd.OperationState);
    }

    private sealed class FakeCommandSource : IMessageDispatcher
    {
        public int Id => 1;
        public bool IsValid => true;
        public string Hostname => "host";
        public ISyncOperation CreateSyncOperation(CommandType type, params object[] parameters) => throw new System.NotSupportedException();
        public ISyncOperation CreateSyncOperationWithParam(CommandType type, int timeout, object param) => throw new System.NotSupportedException();
    }
}
