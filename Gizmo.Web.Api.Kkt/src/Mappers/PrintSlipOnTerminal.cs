/*
 * Maps the slip-on-terminal request, which, unlike the line-length and cash-drawer mappings, also
 * passes DeviceFilter.InnKkm. The reply is reduced to its common result.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class PrintSlipOnTerminal
{
    public static PrintSlipOnTerminalRequest ToCommand(this Models.Input.PrintSlipOnTerminalRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.PrintSlipOnTerminalResponse ToModel(this Commands.Input.PrintSlipOnTerminalResponse command) => new()
    {
        Result = command.ToResult()
    };
}
