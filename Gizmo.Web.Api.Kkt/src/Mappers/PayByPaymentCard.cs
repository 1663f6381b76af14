/*
 * Maps a card payment request into its command, sending the amount with INN and device number from
 * the filter but no tax variant. It maps the reply to a model holding the Result, slip, amount and
 * UniversalId.
 */
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class PayByPaymentCard
    {
        public static Commands.Output.PayByPaymentCardRequest ToCommand(this Models.Input.PayByPaymentCardRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                InnKkm = model.DeviceFilter.InnKkm,
                NumDevice = model.DeviceFilter.DeviceNumber,
                Amount = model.Amount,
                KeySubLicensing = model.KeySubLicensing
            };

        public static PayByPaymentCardResponse ToModel(this Commands.Input.PayByPaymentCardResponse command) =>
            new()
            {
                Result = command.ToResult(true),
                Slip = command.Slip,
                Amount = command.Amount,
                UniversalId = command.UniversalID
            };
    }
}
