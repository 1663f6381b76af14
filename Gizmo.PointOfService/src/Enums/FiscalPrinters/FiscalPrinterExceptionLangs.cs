namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Language of fiscal-printer error texts.
    /// </summary>
    public enum FiscalPrinterExceptionLangs
    {
        English = 0,
        Ru = 1,
        Russian = Ru,
    }
}
