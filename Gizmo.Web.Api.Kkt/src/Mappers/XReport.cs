/*
 * Maps the X report request, adding the tax variant string from DeviceFilter.ToTaxVariantString to
 * the timeout, InnKkm, device number and licensing key. The reply keeps only the common result.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class XReport
{
    public static XReportRequest ToCommand(this Models.Input.XReportRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        TaxVariant = model.DeviceFilter.ToTaxVariantString(),
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.XReportResponse ToModel(this Commands.Input.XReportResponse command) => new()
    {
        Result = command.ToResult()
    };
}
