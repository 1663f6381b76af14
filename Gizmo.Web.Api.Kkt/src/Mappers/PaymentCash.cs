 using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    /// <summary>
    /// A cash payment sends the tax variant as well as the cashier's name and VATIN, and the result
    /// status and the document number come back.
    /// </summary>
    internal static class PaymentCash
    {
        public static Commands.Output.PaymentCashRequest ToCommand(this Models.Input.PaymentCashRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                InnKkm = model.DeviceFilter.InnKkm,
                NumDevice = model.DeviceFilter.DeviceNumber,
                TaxVariant = model.DeviceFilter.ToTaxVariantString(),
                Amount = model.Amount,
                CashierName = model.CashierName,
                CashierVATIN = model.CashierVatIn,
                KeySubLicensing = model.KeySubLicensing
            };

        public static PaymentCashResponse ToModel(this Commands.Input.PaymentCashResponse command) =>
            new()
            {
                Result = command.ToResult(true),
                CheckNumber = command.CheckNumber
            };
    }
}
