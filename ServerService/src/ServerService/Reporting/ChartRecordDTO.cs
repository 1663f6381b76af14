namespace ServerService.Reporting
{
    /// <summary>
    /// One labelled decimal point of a chart.
    /// </summary>
    public class ChartRecordDTO
    {
        public string Name { get; set; }
        public decimal Value { get; set; }
    }
}
