using System.Threading.Tasks;
using Gizmo.PointOfService.Enums;
using static Gizmo.PointOfService.Enums.FiscalPrinterCodesResources;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    public partial class AtolFiscalPrinterDriver
    {
        /// <summary>
        /// Reads the shift state from the register's status query.
        /// </summary>
        public Task<FiscalPrinterShiftStatus> GetShiftStatusAsync()
        {
            // Each call runs its own status query, which replaces any query results a caller has
            // not yet read.
            _driver.setParam(65587, 0);
            _driver.queryData();

            // Any state other than OPENED or EXPIRED, including an unknown code, reports Closed.
            return Task.FromResult(_driver.getParamInt(FPTR_LIBFPTR_PARAM_SHIFT_STATE) switch
            {
                FPTR_LIBFPTR_SS_OPENED => FiscalPrinterShiftStatus.Opened,
                FPTR_LIBFPTR_SS_EXPIRED => FiscalPrinterShiftStatus.Expired,
                _ => FiscalPrinterShiftStatus.Closed
            });
        }
    }
}
