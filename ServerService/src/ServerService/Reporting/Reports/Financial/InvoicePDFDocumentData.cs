namespace ServerService.Reporting.Reports.Financial
{
    public class InvoicePDFDocumentData
    {
        /// <summary>
        /// The single string Print is the only data held here.
        /// </summary>
        public string Print { get; set; }
    }
}
