namespace ServerService.Reporting.Reports.Users
{
    public class UserReportFilterViewModel : UserReportFilterDTO
    {
        public string UserName { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
