/*
 * Maps a line-length request into its outgoing command and the reply into a response model.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class GetLineLength
{
    public static Commands.GetLineLengthRequest ToCommand(this Models.GetLineLengthRequest model)
    {
        // As in the other device requests, DeviceFilter must be non-null, and its tax variant goes
        // out as the string returned by ToTaxVariantString.
        var result = new Commands.GetLineLengthRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TaxVariant = model.DeviceFilter.ToTaxVariantString(),
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.GetLineLengthResponse ToModel(this CommandsInput.GetLineLengthResponse command)
    {
        var result = new ModelsOutput.GetLineLengthResponse
        {
            Result = ResponseResult.ToResult(command, true)
        };

        return result;
    }
}
