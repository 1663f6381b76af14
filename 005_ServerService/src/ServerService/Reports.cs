using iTextSharp.text;
using iTextSharp.text.pdf;
using Serilog;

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
