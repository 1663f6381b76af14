using iTextSharp.text;
using iTextSharp.text.pdf;
using Serilog;
using Syncfusion.HtmlConverter;
using Syncfusion.Pdf;
using ESC_POS_USB_NET.Printer;
using ServerService.Printing;

namespace ServerService
{
    /// <summary>
    /// Holds the logger for report generation.
    /// </summary>
    public class Reports
    {
        private readonly ILogger log;
        public Reports(ILogger log)
        {
            this.log = log;
        }
    }
}
