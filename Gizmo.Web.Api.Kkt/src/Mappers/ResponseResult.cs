/*
 * Turns any CommandResponse into the shared ResponseResult that the ToModel mappers embed. It
 * checks the command name and id, replaces whitespace-only messages and errors with their default,
 * and turns the numeric status into ResponseStatus. It throws on anything it cannot map.
 */
using Gizmo.Web.Api.Kkt.Commands.Input.Common;
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using Gizmo.Web.Api.Kkt.Models.Output.Common.Enums;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class ResponseResult
{
    /// <summary>
    /// commandIdRequired defaults to true. Passing false makes a blank IdCommand become Guid.Empty
    /// instead of raising an exception.
    /// </summary>
    public static Models.Output.Common.ResponseResult ToResult<T>(this T command, bool commandIdRequired = true)
        where T : CommandResponse => new()
        {
            // The initializer runs top to bottom, so a blank Command throws before IdCommand is
            // parsed. Guid.Parse throws FormatException on text that is not a GUID. Statuses 0 to
            // 4 map to Ok, Run, Error, NotFound and NotRun; a status of 5, for example, throws
            // NotSupportedException.
            Command = !string.IsNullOrWhiteSpace(command.Command)
            ? command.Command
            : throw new InvalidOperationException("KKM command is required for the response result."),

            CommandId = !string.IsNullOrWhiteSpace(command.IdCommand)
            ? Guid.Parse(command.IdCommand)
            : commandIdRequired
            ? throw new InvalidOperationException($"KKM command: '{command.Command}'. IdCommand is required for the response result.")
            : Guid.Empty,

            NumDevice = command.NumDevice,
            Message = string.IsNullOrWhiteSpace(command.Message) ? default : command.Message,
            Error = string.IsNullOrWhiteSpace(command.Error) ? default : command.Error,

            Status = command.Status switch
            {
                0 => ResponseStatus.Ok,
                1 => ResponseStatus.Run,
                2 => ResponseStatus.Error,
                3 => ResponseStatus.NotFound,
                4 => ResponseStatus.NotRun,
                _ => throw new NotSupportedException($"KKM command: '{command.Command}'. Unknown response status '{command.Status}.")
            },
        };
}
