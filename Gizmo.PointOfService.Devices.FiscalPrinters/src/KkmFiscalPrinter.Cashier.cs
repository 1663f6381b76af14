using System.Threading;
using System.Threading.Tasks;
using Gizmo.Web.Api.Kkt.Models.Input;

namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    public partial class KkmFiscalPrinter
    {
        /// <summary>
        /// Prints the X report; the shift stays open.
        /// </summary>
        public async Task PrintXReportAsync(CancellationToken ct = default)
        {
            await GetValidatedResponse(_kkmServer.PrintXReport, new XReportRequest(_deviceFilter), ct);
        }

        /// <summary>
        /// A cash operation is made in the connected cashier's name, on the cashier's register;
        /// without a cashier the request goes without cashier fields.
        /// </summary>
        private void FillRequestFromCashier(PaymentCashRequest request)
        {
            if (_cashier is null)
                return;
            request.DeviceFilter.InnKkm = _cashier.KkmInn;
            request.CashierName = _cashier.Name;
            request.CashierVatIn = _cashier.INN;
        }

        private void FillRequestFromCashier(DepositingCashRequest request)
        {
            if (_cashier is null)
                return;
            request.DeviceFilter.InnKkm = _cashier.KkmInn;
            request.CashierName = _cashier.Name;
            request.CashierVatIn = _cashier.INN;
        }
    }
}
