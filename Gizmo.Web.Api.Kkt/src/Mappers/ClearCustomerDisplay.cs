/*
 * Converts a clear-customer-display request into its outgoing command and the command's reply back
 * into a response model. Only the device number is taken from the device filter, which must be
 * non-null.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class ClearCustomerDisplay
{
    public static Commands.ClearCustomerDisplayRequest ToCommand(this Models.ClearCustomerDisplayRequest model)
    {
        var result = new Commands.ClearCustomerDisplayRequest
        {
            Timeout = model.Timeout,
            NumDevice = model.DeviceFilter.DeviceNumber,
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.ClearCustomerDisplayResponse ToModel(this CommandsInput.ClearCustomerDisplayResponse command)
    {
        var result = new ModelsOutput.ClearCustomerDisplayResponse
        {
            Result = ResponseResult.ToResult(command, true)
        };

        return result;
    }
}
