namespace ServerService.Reporting.Reports.Users
{
    public class UserReportTemplate
    {
        /// <summary>
        /// UserReport has no initialiser and is null until assigned.
        /// </summary>
        public UserReportDTO UserReport { get; set; }
    }
}
