/*
 * Translates the card authorization-confirmation exchange between API models and device commands:
 * ToCommand builds the outgoing request from the input model, and ToModel turns the returned
 * command into the API response, setting Result through ToResult(true).
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Input;
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class AuthConfirmationByPaymentCard
{
    /// <summary>
    /// Only the filter's InnKkm and DeviceNumber are carried over, the latter renamed NumDevice;
    /// the filter is read without a null check, so a null filter throws.
    /// </summary>
    public static Commands.Output.AuthConfirmationByPaymentCardRequest ToCommand(
        this Models.Input.AuthConfirmationByPaymentCardRequest model)
    {
        return new Commands.Output.AuthConfirmationByPaymentCardRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            Amount = model.Amount,
            UniversalID = model.UniversalId,
            KeySubLicensing = model.KeySubLicensing
        };
    }

    public static AuthConfirmationByPaymentCardResponse ToModel(
        this Commands.Input.AuthConfirmationByPaymentCardResponse command)
    {
        return new AuthConfirmationByPaymentCardResponse
        {
            Result = command.ToResult(true),
            Slip = command.Slip,
            Amount = command.Amount,
            UniversalId = command.UniversalID
        };
    }
}
