/*
 * Maps the print-document input model to its outgoing command, and maps the reply to an output
 * model. The device number comes from DeviceFilter, and each check string goes through
 * CheckStrings.ToCommandItem into an array.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class PrintDocument
{
    public static PrintDocumentRequest ToCommand(this Models.Input.PrintDocumentRequest model) => new()
    {
        Timeout = model.Timeout,
        NumDevice = model.DeviceFilter.DeviceNumber,
        CheckStrings = model.CheckStrings
            .Select(x => CheckStrings.ToCommandItem(x))
            .ToArray(),
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.PrintDocumentResponse ToModel(this Commands.Input.PrintDocumentResponse command) => new()
    {
        Result = command.ToResult()
    };
}
