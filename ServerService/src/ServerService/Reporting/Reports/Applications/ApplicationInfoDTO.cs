namespace ServerService.Reporting.Reports.Applications
{
    public class ApplicationInfoDTO
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public int UniqueUsers { get; set; }
        public int UniqueSessions { get; set; }
        public int TotalExecutions { get; set; }
        /// <summary>
        /// TotalSeconds is the numeric duration; TotalTime and AverageDailyExecutionTime are
        /// preformatted strings set separately.
        /// </summary>
        public double TotalSeconds { get; set; }
        public string TotalTime { get; set; }
        public string AverageDailyExecutionTime { get; set; }
        public decimal TotalExecutionsPercentage { get; set; }
    }
}
