using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService
{
    /// <summary>
    /// A fiscal-printer rule was broken (shift state, receipt contents, connection); ErrorCode says
    /// which.
    /// </summary>
    public class FiscalPrinterException : Exception
    {
        public FiscalPrinterException(FiscalPrinterErrorCodes errorCode, FiscalPrinterExceptionLangs lang = FiscalPrinterExceptionLangs.English)
            : base($"Fiscal printer error: {errorCode}.")
        {
            ErrorCode = errorCode;
            Lang = lang;
        }

        public FiscalPrinterErrorCodes ErrorCode { get; }

        public FiscalPrinterExceptionLangs Lang { get; }
    }
}
