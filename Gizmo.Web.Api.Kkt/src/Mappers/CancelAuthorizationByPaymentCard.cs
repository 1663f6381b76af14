/*
 * Translates cancelling a card authorization between API models and device commands: ToCommand
 * builds the outgoing request and ToModel turns the device reply into the API response.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Input;
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class CancelAuthorizationByPaymentCard
{
    /// <summary>
    /// UniversalId is renamed UniversalID on the way out, alongside InnKkm and NumDevice from the
    /// filter, which must not be null.
    /// </summary>
    public static Commands.Output.CancelAuthorizationByPaymentCardRequest ToCommand(
        this Models.Input.CancelAuthorizationByPaymentCardRequest model)
    {
        return new Commands.Output.CancelAuthorizationByPaymentCardRequest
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
    /// Result comes from ToResult(true); the other fields copy across unchanged.
    /// </summary>
    public static CancelAuthorizationByPaymentCardResponse ToModel(
        this Commands.Input.CancelAuthorizationByPaymentCardResponse command)
    {
        return new CancelAuthorizationByPaymentCardResponse
        {
            Result = command.ToResult(true),
            Slip = command.Slip,
            Amount = command.Amount,
            UniversalId = command.UniversalID
        };
    }
}
