namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Basis of a correction receipt (0 self-made, 1 by instruction).
    /// </summary>
    public enum FiscalPrinterCorrectionReasons
    {
        SelfMade = 0,
        Instruction = 1,
    }
}
