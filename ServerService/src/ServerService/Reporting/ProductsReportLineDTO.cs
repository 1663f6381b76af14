namespace ServerService.Reporting
{
    /// <summary>
    /// Carries only a display name; no quantities or totals live here.
    /// </summary>
    public class ProductsReportLineDTO
    {
        public string Name { get; set; }
    }
}
