using Gizmo.PointOfService.Devices.Interfaces;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    /// <summary>
    /// Common checks of the printers that drive a register through a driver.
    /// </summary>
    public abstract class BaseFiscalPrinter
    {
        /// <summary>
        /// A driver is created by the first connect; any other call before it is refused.
        /// </summary>
        protected static void CheckDriverInitialization(IPOSFiscalPrinterDriver driver, FiscalPrinterExceptionLangs lang)
        {
            if (driver == null)
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.DRIVER_NOT_INITIALIZED, lang);
        }
    }
}
