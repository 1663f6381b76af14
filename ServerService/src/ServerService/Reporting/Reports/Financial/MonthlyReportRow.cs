namespace ServerService.Reporting.Reports.Financial
{
    /// <summary>
    /// An empty class; instances of it carry nothing.
    /// </summary>
    public class MonthlyReportRow
    {
    }
}
