using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Adds only the output switches; a null Pdf or Partial means unset.
    /// </summary>
    public class InvoiceReportFilterViewModel : InvoiceReportFilterDTO
    {
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
