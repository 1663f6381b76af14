using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Models;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    /// <summary>
    /// What the register drivers share: the current cashier, the sale settings and the check of a
    /// driver call's result code.
    /// </summary>
    public abstract class BaseFiscalPrinterDriver
    {
        protected readonly ILogger _logger;

        protected FiscalPrinterCashier _cashier;

        protected BaseFiscalPrinterDriver(ILogger logger)
        {
            _logger = logger;
        }

        protected string CashierName => _cashier?.Name;

        protected string CashierINN => _cashier?.INN;

        protected FiscalPrinterDriverSettings CurrentSettings { get; } = new FiscalPrinterDriverSettings();

        /// <summary>
        /// Only remembers the cashier; the driver sends it with the next document.
        /// </summary>
        public Task SetCashierAsync(FiscalPrinterCashier cashier)
        {
            _cashier = cashier;
            return Task.CompletedTask;
        }

        public abstract Task SendCashierDataAsync();

        public abstract Task<FiscalPrinterErrorMessage> GetErrorMessageAsync();

        /// <summary>
        /// Runs a driver call; a non-zero result becomes a FiscalPrinterDriverException with the
        /// driver's own error code and text.
        /// </summary>
        public virtual async Task CheckResultCodeAsync(Func<int> method)
        {
            int resultCode = method();
            if (resultCode == 0)
                return;

            var error = await GetErrorMessageAsync();
            _logger.LogError("Fiscal printer driver error {code}: {description}", error.ErrorCode, error.ErrorDescription);
            throw new FiscalPrinterDriverException(error.ErrorCode, error.ErrorDescription);
        }

        /// <summary>
        /// Tag 1199 value of a line: the ATOL VAT rate number.
        /// </summary>
        protected Task<int> GetPositionTaxAsync(POSReceiptItemEntry positionLine) => Task.FromResult((int)positionLine.TaxVatType.Type);

        /// <summary>
        /// Tag 1055 value of a tax system: its bit.
        /// </summary>
        protected static int GetTaxSystemTypeOrdinal(FiscalPrinterTaxSystemTypes taxSystemType) => (int)taxSystemType;
    }
}
