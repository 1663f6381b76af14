/*
 * Turns every HostEvent command into a ProcessEventOperation without reading any parameters; other
 * command types return false and leave cmd.Operation unset.
 */
using System.ComponentModel.Composition;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[Export(typeof(ICommandParser))]
public class ClientEventCommandParser : CommandParserBase
{
    public override bool TryParse(IDispatcherCommand cmd)
    {
        if (cmd.Type != CommandType.HostEvent)
        {
            return false;
        }

        cmd.Operation = new ProcessEventOperation(cmd);
        return true;
    }
}
