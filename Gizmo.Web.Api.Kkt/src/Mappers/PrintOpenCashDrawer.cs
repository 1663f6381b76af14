/*
 * The request carries the timeout, licensing key and device number. The reply keeps only the
 * ToResult summary, so any exception from ToResult surfaces through ToModel.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class PrintOpenCashDrawer
{
    public static PrintOpenCashDrawerRequest ToCommand(this Models.Input.PrintOpenCashDrawerRequest model) => new()
    {
        Timeout = model.Timeout,
        NumDevice = model.DeviceFilter.DeviceNumber,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.PrintOpenCashDrawerResponse ToModel(this Commands.Input.PrintOpenCashDrawerResponse command) => new()
    {
        Result = command.ToResult()
    };
}
