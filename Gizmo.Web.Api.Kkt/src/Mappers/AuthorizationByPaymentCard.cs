/*
 * Translates the card authorization exchange between API models and device commands: ToCommand
 * builds the outgoing request, and ToModel copies the device's reply into the API response.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Input;
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class AuthorizationByPaymentCard
{
    /// <summary>
    /// No UniversalId is sent here, whereas ToModel reads one back from the reply; the filter is
    /// dereferenced, so it must not be null.
    /// </summary>
    public static Commands.Output.AuthorizationByPaymentCardRequest ToCommand(
        this Models.Input.AuthorizationByPaymentCardRequest model)
    {
        return new Commands.Output.AuthorizationByPaymentCardRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            Amount = model.Amount,
            KeySubLicensing = model.KeySubLicensing
        };
    }

    public static AuthorizationByPaymentCardResponse ToModel(
        this Commands.Input.AuthorizationByPaymentCardResponse command)
    {
        return new AuthorizationByPaymentCardResponse
        {
            Result = command.ToResult(true),
            Slip = command.Slip,
            Amount = command.Amount,
            UniversalId = command.UniversalID
        };
    }
}
