namespace ServerService.Reporting
{
    /// <summary>
    /// TotalTime and AverageDailyExecutionTime are preformatted text. TotalSeconds holds the raw
    /// total.
    /// </summary>
    public class ExecutableExecutionSummaryDTO
    {
        public int ExecutableId { get; set; }
        public string ExecutableName { get; set; }
        public string TotalTime { get; set; }
        public string AverageDailyExecutionTime { get; set; }
        public int UniqueUsers { get; set; }
        public decimal TotalExecutions { get; set; }
        public double TotalSeconds { get; set; }
    }
}
