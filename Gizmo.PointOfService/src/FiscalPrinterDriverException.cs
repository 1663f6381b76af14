namespace Gizmo.PointOfService
{
    /// <summary>
    /// The printer's driver returned an error code; NativeErrorCode is that code and Message its
    /// text.
    /// </summary>
    public class FiscalPrinterDriverException : Exception
    {
        public FiscalPrinterDriverException(int nativeErrorCode, string message) : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public int NativeErrorCode { get; }
    }
}
