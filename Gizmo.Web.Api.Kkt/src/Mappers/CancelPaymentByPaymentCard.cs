/*
 * Translates cancelling a card payment between API models and device commands, with ToCommand for
 * the outgoing request and ToModel for the device reply.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Input;
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class CancelPaymentByPaymentCard
{
    /// <summary>
    /// Field for field the same as the authorization-cancel mapping; a null DeviceFilter would
    /// throw when it is accessed.
    /// </summary>
    public static Commands.Output.CancelPaymentByPaymentCardRequest ToCommand(
        this Models.Input.CancelPaymentByPaymentCardRequest model)
    {
        return new Commands.Output.CancelPaymentByPaymentCardRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            UniversalID = model.UniversalId,
            Amount = model.Amount,
            KeySubLicensing = model.KeySubLicensing
        };
    }

    /// <summary>
    /// Slip, Amount and UniversalID are copied as they are; Result is produced by ToResult(true).
    /// </summary>
    public static CancelPaymentByPaymentCardResponse ToModel(
        this Commands.Input.CancelPaymentByPaymentCardResponse command)
    {
        return new CancelPaymentByPaymentCardResponse
        {
            Result = command.ToResult(true),
            Slip = command.Slip,
            Amount = command.Amount,
            UniversalId = command.UniversalID
        };
    }
}
