using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// A named time span. Nothing here keeps From earlier than To.
    /// </summary>
    public class ChartRecordPeriodDTO
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Name { get; set; }
    }
}
