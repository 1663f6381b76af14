/*
 * Maps a card payment return. The command takes the timeout, InnKkm, the device number from
 * DeviceFilter, the model's UniversalId as UniversalID, and the licensing key. The reply is
 * reduced to its common result.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class ReturnPaymentByPaymentCard
{
    public static ReturnPaymentByPaymentCardRequest ToCommand(this Models.Input.ReturnPaymentByPaymentCardRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        UniversalID = model.UniversalId,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.ReturnPaymentByPaymentCardResponse ToModel(this Commands.Input.ReturnPaymentByPaymentCardResponse command) => new()
    {
        Result = command.ToResult()
    };
}
