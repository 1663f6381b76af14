/*
 * Maps the slip-check request to a non-fiscal command, with IsFiscalCheck set to false. The
 * command carries the device number, NotPrintCheck as NotPrint, the mapped check strings, the
 * timeout and the licensing key. The reply keeps only the common result.
 */
using Gizmo.Web.Api.Kkt.Commands.Input;
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class RegisterSlipCheck
{
    public static RegisterSlipCheckRequest ToCommand(this Models.Input.RegisterSlipCheckRequest model) => new()
    {
        IsFiscalCheck = false,
        NumDevice = model.DeviceFilter.DeviceNumber,
        NotPrint = model.NotPrintCheck,
        CheckStrings = model.CheckStrings
            .Select(x => CheckStrings.ToCommandItem(x))
            .ToArray(),
        Timeout = model.Timeout,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.RegisterSlipCheckResponse ToModel(this Commands.Input.RegisterSlipCheckResponse command) => new()
    {
        Result = command.ToResult()
    };
}
