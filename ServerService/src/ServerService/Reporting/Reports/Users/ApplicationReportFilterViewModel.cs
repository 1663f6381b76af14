namespace ServerService.Reporting.Reports.Users
{
    public class ApplicationReportFilterViewModel : ApplicationReportFilterDTO
    {
        /// <summary>
        /// Nullable, so an unset value differs from false.
        /// </summary>
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
