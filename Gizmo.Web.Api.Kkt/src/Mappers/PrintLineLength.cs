/*
 * Copies the timeout, the licensing key and DeviceFilter's device number into the outgoing
 * command. The reply becomes an output model that holds only the common result from ToResult.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class PrintLineLength
{
    public static PrintLineLengthRequest ToCommand(this Models.Input.PrintLineLengthRequest model) => new()
    {
        Timeout = model.Timeout,
        NumDevice = model.DeviceFilter.DeviceNumber,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.PrintLineLengthResponse ToModel(this Commands.Input.PrintLineLengthResponse command) => new()
    {
        Result = command.ToResult()
    };
}
