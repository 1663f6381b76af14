/*
 * Maps a cash-drawer request into its device command, taking INN, device number and the tax
 * variant string from the device filter, and maps the reply to a model that holds only the Result.
 */
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class OpenCashDrawer
    {
        public static Commands.Output.OpenCashDrawerRequest ToCommand(this Models.Input.OpenCashDrawerRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                InnKkm = model.DeviceFilter.InnKkm,
                NumDevice = model.DeviceFilter.DeviceNumber,
                TaxVariant = model.DeviceFilter.ToTaxVariantString(),
                KeySubLicensing = model.KeySubLicensing
            };

        public static OpenCashDrawerResponse ToModel(this Commands.Input.OpenCashDrawerResponse command) =>
            new()
            {
                Result = command.ToResult(true)
            };
    }
}
