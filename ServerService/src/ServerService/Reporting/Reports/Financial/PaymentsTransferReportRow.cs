namespace ServerService.Reporting.Reports.Financial
{
    public class PaymentsTransferReportRow
    {
        /// <summary>
        /// Holds a single string, Init; no amounts are carried here.
        /// </summary>
        public string Init { get; set; }
    }
}
