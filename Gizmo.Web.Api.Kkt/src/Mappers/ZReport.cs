/*
 * Uses the same fields as the X report mapping: the timeout, InnKkm, device number, tax variant
 * string and licensing key go out, and only the ToResult summary comes back.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class ZReport
{
    public static ZReportRequest ToCommand(this Models.Input.ZReportRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        TaxVariant = model.DeviceFilter.ToTaxVariantString(),
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.ZReportResponse ToModel(this Commands.Input.ZReportResponse command) => new()
    {
        Result = command.ToResult()
    };
}
