using Gizmo.PointOfService;
using Gizmo.PointOfService.Enums;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reply carrying a FiscalPrinterException raised on the companion side.
    /// </summary>
    public class FiscalPrinterExceptionCommandMessage : CompanionErrorCommandMessage
    {
        public FiscalPrinterExceptionCommandMessage()
        {
        }

        /// <summary>
        /// exception must not be null; its message and ErrorCode are copied.
        /// </summary>
        public FiscalPrinterExceptionCommandMessage(FiscalPrinterException exception) : base(exception.Message)
        {
            ErrorCode = exception.ErrorCode;
        }

        public FiscalPrinterErrorCodes ErrorCode { get; set; }

        /// <summary>
        /// Always throws, and passes only ErrorCode, so Message does not reach the rebuilt
        /// exception.
        /// </summary>
        public override void TryThrow() => throw new FiscalPrinterException(ErrorCode);
    }
}
