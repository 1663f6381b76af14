namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Adds only the output switches; a null Pdf or Partial means unset.
    /// </summary>
    public class UserReportFilterViewModel : UserReportFilterDTO
    {
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
