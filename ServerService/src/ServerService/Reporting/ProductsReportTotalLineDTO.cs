namespace ServerService.Reporting
{
    /// <summary>
    /// Has no members; any instance of it holds nothing.
    /// </summary>
    public class ProductsReportTotalLineDTO
    {
    }
}
