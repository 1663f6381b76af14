namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// A driver's last result code and its text.
    /// </summary>
    public class FiscalPrinterErrorMessage
    {
        public FiscalPrinterErrorMessage(int errorCode, string errorDescription)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }

        public int ErrorCode { get; }

        public string ErrorDescription { get; }
    }
}
