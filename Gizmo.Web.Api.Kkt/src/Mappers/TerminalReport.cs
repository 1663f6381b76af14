/*
 * Maps the terminal report request, passing IsDetailed through as the command's Detailed flag
 * along with the timeout, InnKkm, device number and licensing key. The reply keeps only the common
 * result.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class TerminalReport
{
    public static TerminalReportRequest ToCommand(this Models.Input.TerminalReportRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        Detailed = model.IsDetailed,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.TerminalReportResponse ToModel(this Commands.Input.TerminalReportResponse command) => new()
    {
        Result = command.ToResult()
    };
}
