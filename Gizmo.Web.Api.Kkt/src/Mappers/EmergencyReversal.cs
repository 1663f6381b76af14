/*
 * Maps an emergency-reversal request to its outgoing command and the reply back to a response
 * model. Unlike the shift and cash mappers, this request takes no tax variant from the device
 * filter.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class EmergencyReversal
{
    public static Commands.EmergencyReversalRequest ToCommand(this Models.EmergencyReversalRequest model)
    {
        var result = new Commands.EmergencyReversalRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            UniversalID = model.UniversalId,
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.EmergencyReversalResponse ToModel(this CommandsInput.EmergencyReversalResponse command)
    {
        var result = new ModelsOutput.EmergencyReversalResponse
        {
            Result = ResponseResult.ToResult(command, true),
            Slip = command.Slip,
            Amount = command.Amount,
            UniversalId = command.UniversalID
        };

        return result;
    }
}
