/*
 * Maps a request to show content on a customer display into its command: the QR code (sent as
 * CodeQR) and the top and bottom strings pass through with the timeout, device number and
 * sublicensing key. The reply keeps only the Result.
 */
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class OutputOnCustomerDisplay
    {
        public static Commands.Output.OutputOnCustomerDisplayRequest ToCommand(
            this Models.Input.OutputOnCustomerDisplayRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                NumDevice = model.DeviceFilter.DeviceNumber,
                CodeQR = model.QrCode,
                TopString = model.TopString,
                BottomString = model.BottomString,
                KeySubLicensing = model.KeySubLicensing
            };

        public static OutputOnCustomerDisplayResponse ToModel(
            this Commands.Input.OutputOnCustomerDisplayResponse command) =>
            new()
            {
                Result = command.ToResult(true)
            };
    }
}
