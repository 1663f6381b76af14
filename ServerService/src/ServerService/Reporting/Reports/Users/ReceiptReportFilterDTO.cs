namespace ServerService.Reporting.Reports.Users
{
    public class ReceiptReportFilterDTO
    {
        /// <summary>
        /// Range is a free string; its format is not checked here.
        /// </summary>
        public string Range { get; set; }
    }
}
