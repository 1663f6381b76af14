namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reads the printer status.
    /// </summary>
    public class FiscalPrinterStatusCommandMessage : FiscalPrinterCommandMessageBase
    {
    }
}
