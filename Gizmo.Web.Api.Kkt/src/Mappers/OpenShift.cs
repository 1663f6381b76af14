/*
 * Maps an open-shift request into its device command and the reply back into an output model.
 * Besides INN, device number and the tax variant string from the filter, it sends the device id,
 * cashier name and VATIN, and the no-print flag. The reply model keeps the QR code, check number
 * and session number next to the Result.
 */
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class OpenShift
    {
        public static Commands.Output.OpenShiftRequest ToCommand(this Models.Input.OpenShiftRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                InnKkm = model.DeviceFilter.InnKkm,
                NumDevice = model.DeviceFilter.DeviceNumber,
                TaxVariant = model.DeviceFilter.ToTaxVariantString(),
                IdDevice = model.DeviceId,
                CashierName = model.CashierName,
                CashierVATIN = model.CashierVatIn,
                NotPrint = model.NotPrintCheck,
                KeySubLicensing = model.KeySubLicensing
            };

        public static OpenShiftResponse ToModel(this Commands.Input.OpenShiftResponse command) =>
            new()
            {
                Result = command.ToResult(true),
                QrCode = command.QRCode,
                CheckNumber = command.CheckNumber,
                SessionNumber = command.SessionNumber
            };
    }
}
