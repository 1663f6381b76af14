/*
 * Maps a customer-display options request into its command with only the timeout, device number
 * and sublicensing key, and maps the reply to a model that holds just the Result.
 */
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class OptionsCustomerDisplay
    {
        public static Commands.Output.OptionsCustomerDisplayRequest ToCommand(
            this Models.Input.OptionsCustomerDisplayRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                NumDevice = model.DeviceFilter.DeviceNumber,
                KeySubLicensing = model.KeySubLicensing
            };

        public static OptionsCustomerDisplayResponse ToModel(
            this Commands.Input.OptionsCustomerDisplayResponse command) =>
            new()
            {
                Result = command.ToResult(true)
            };
    }
}
