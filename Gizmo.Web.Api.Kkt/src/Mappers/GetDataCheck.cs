/*
 * Maps a get-data-check request, with its fiscal number and number of copies, into its outgoing
 * command and maps the reply into a response model.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class GetDataCheck
{
    public static Commands.GetDataCheckRequest ToCommand(this Models.GetDataCheckRequest model)
    {
        // DeviceFilter must be non-null, since three of its values are read here.
        var result = new Commands.GetDataCheckRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TaxVariant = model.DeviceFilter.ToTaxVariantString(),
            FiscalNumber = model.FiscalNumber,
            NumberCopies = model.NumberCopies,
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.GetDataCheckResponse ToModel(this CommandsInput.GetDataCheckResponse command)
    {
        var result = new ModelsOutput.GetDataCheckResponse
        {
            Result = ResponseResult.ToResult(command, true)
        };

        return result;
    }
}
