using Gizmo.PointOfService;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reply carrying a FiscalPrinterDriverException raised on the companion side.
    /// </summary>
    public class FiscalPrinterDriverExceptionResponseCommandMessage : CompanionErrorCommandMessage
    {
        public FiscalPrinterDriverExceptionResponseCommandMessage()
        {
        }

        /// <summary>
        /// exception must not be null; its message and NativeErrorCode are copied.
        /// </summary>
        public FiscalPrinterDriverExceptionResponseCommandMessage(FiscalPrinterDriverException exception) : base(exception.Message)
        {
            NativeErrorCode = exception.NativeErrorCode;
        }

        public int NativeErrorCode { get; set; }

        /// <summary>
        /// Always throws, rebuilding the driver exception from the copied code and message.
        /// </summary>
        public override void TryThrow() => throw new FiscalPrinterDriverException(NativeErrorCode, Message);
    }
}
