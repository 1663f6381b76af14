/*
 * Listing contract returning one list of Command and one of HostCommand.
 */
using Gizmo.Web.Api.Model;
using SharedLib.Commands;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ServerService
{
    public interface IListCommands
    {
        List<Command> GetHostCommands();

        List<HostCommand> GetHostsCommands();
    }
}
