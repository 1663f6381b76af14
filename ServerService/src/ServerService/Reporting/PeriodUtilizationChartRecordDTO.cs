namespace ServerService.Reporting
{
    public class PeriodUtilizationChartRecordDTO
    {
        public string Name { get; set; }
        public int TotalSeconds { get; set; }
        public int UsedSeconds { get; set; }
        public decimal Value { get; set; }
        /// <summary>
        /// Maximum and Total only mirror TotalSeconds and UsedSeconds, widened to long.
        /// </summary>
        public long Maximum => TotalSeconds;
        public long Total => UsedSeconds;
    }
}
